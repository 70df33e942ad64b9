namespace Rebex.Net.Tls13.CryptoServices.KeySchedule
{
	/// <summary>
	/// Stage of the TLS 1.3 key schedule (RFC 8446, 7.1) a set of traffic keys belongs to.
	/// </summary>
	internal enum KeyScheduleType
	{
		Unknown = 0,
		EarlyData,
		HandshakeLimited,
		Handshake,
		Application,
		FinalApplication,
	}
}
