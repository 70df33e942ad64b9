using System;

using Rebex.Net.Tls13.AlertProtocol;

/// <summary>
/// A TLS alert (RFC 8446, 6): its level, its description and whether this endpoint or the peer
/// raised it.
/// </summary>
internal class Alert
{
	public Alert(AlertLevel2 level, AlertDescription description)
		: this(level, description, EndpointRole.Local)
	{
	}

	public Alert(AlertLevel2 level, AlertDescription description, EndpointRole origin)
	{
		Level = level;
		Description = description;
		Origin = origin;
	}

	public AlertLevel2 Level { get; }

	public AlertDescription Description { get; }

	/// <summary>
	/// Local for an alert this endpoint sends, Remote for one received from the peer.
	/// </summary>
	public EndpointRole Origin { get; }

	public bool IsRemote() => Origin == EndpointRole.Remote;

	public string GetDescription() => FormattableString.Invariant(
		$"{TlsHelpers.GetAlertLevelName(Level)} {TlsHelpers.GetAlertDescriptionName(Description)} ({TlsHelpers.GetEndpointRoleName(Origin)})");

	public string xsr() => GetDescription();

	public override bool Equals(object obj) =>
		obj is Alert other && other.Level == Level && other.Description == Description && other.Origin == Origin;

	public override int GetHashCode() => ((int)Level * 397) ^ ((int)Description << 2) ^ (int)Origin;

	public override string ToString() => GetDescription();
}
