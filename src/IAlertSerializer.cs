using System;

/// <summary>
/// Writes the two bytes of an alert message: the level and the description (RFC 8446, 6).
/// </summary>
internal class IAlertSerializer
{
	public void bee(Alert alert, PacketWriter writer) => Write(alert, writer);

	public void Write(Alert alert, PacketWriter writer)
	{
		if (alert == null) throw new ArgumentNullException(nameof(alert));
		if (writer == null) throw new ArgumentNullException(nameof(writer));

		writer.WriteByte((byte)alert.Level);
		writer.WriteByte((byte)alert.Description);
	}
}
