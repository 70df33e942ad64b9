using System;

using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;

/// <summary>
/// Reads an alert message received from the peer: the level byte and the description byte
/// (RFC 8446, 6).
/// </summary>
internal class IDeserializer2
{
	public Alert Deserialize(IBinaryReader reader)
	{
		if (reader == null) throw new ArgumentNullException(nameof(reader));
		if (reader.Length - reader.Position != 2)
			throw new Tls13SyntaxException("Invalid alert message length.");

		var level = (AlertLevel2)reader.ReadByte();
		var description = (AlertDescription)reader.ReadByte();
		return new Alert(level, description, EndpointRole.Remote);
	}
}
