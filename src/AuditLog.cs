using System;
using System.Net;
using Serilog.Events;

/// <summary>
/// The audit log of one tunnel: entries go to the access log tagged with the tunnel's id, its
/// label and the client's address.
/// </summary>
internal class AuditLog
{
	private readonly AccessLogger _accessLog;
	private readonly string _label;
	private readonly int _id;
	private readonly IPAddress _address;

	public AuditLog(AccessLogger accessLog, string label, int id, IPAddress address)
	{
		_accessLog = accessLog ?? throw new ArgumentNullException(nameof(accessLog));
		_label = label;
		_id = id;
		_address = address;
	}

	public bool IsEnabled(LogEventLevel level) => _accessLog.IsLevelEnabled(level);

	/// <summary>
	/// An entry of the Information level.
	/// </summary>
	public void Log(string message) => _accessLog.LogInformation(_id, _address, message, _label);

	/// <summary>
	/// An entry of the Verbose level.
	/// </summary>
	public void LogVerbose(string message) => _accessLog.LogVerbose(_id, _address, message, _label);

	/// <summary>
	/// An entry of the Debug level (protocol details).
	/// </summary>
	public void Write(string message) => _accessLog.LogDebug(_id, _address, message, _label);
}
