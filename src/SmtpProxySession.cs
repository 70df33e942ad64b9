/*
 * Reads pass straight to Context once it is secure; otherwise a read runs an SMTP STARTTLS
 * exchange in plain text. That exchange waits for a 220 greeting, sends EHLO and expects 250, then
 * sends STARTTLS and expects 220 before calling Context.PrepareAsync. The greeting text is then
 * returned as if it had been read. ReadLineFromAsync splits received bytes into lines and keeps
 * leftovers in bufferedData between calls. ReadLineForAsync checks reply codes and refuses bytes
 * pending after a final reply line. Commands and replies share Buffer.
 */
using Rebex;
using System;
using System.Text;
using System.Threading.Tasks;

internal class SmtpProxySession : TunnelChannel
{
    /// <summary>
    /// Bytes already received beyond the last returned line, as a segment of Buffer.Array; empty
    /// when nothing is pending.
    /// </summary>
    private ArraySegment<byte> bufferedData;

    public SmtpProxySession(string hostname, TlsSocket endpoint, int timeout)
        : base(hostname, endpoint, timeout)
    { }

    public override Task<int> ReadAsync()
    {
        if (Context.IsSecure)
            return Context.ReadAsync(Buffer);
        else
            return StartPlainAsync();
    }

    private async Task<int> StartPlainAsync()
    {
        // Only the greeting reply is collected as text; the later replies are checked and
        // discarded.
        var line = await ReadLineForAsync("220", true).ConfigureAwait(false);
        await SendCommandAsync("EHLO Secure-Mail-Relay").ConfigureAwait(false);
        await ReadLineForAsync("250", false).ConfigureAwait(false);
        await SendCommandAsync("STARTTLS").ConfigureAwait(false);

        // Because ReadLineForAsync throws on pending bytes, no plain-text data is left over when
        // PrepareAsync starts.
        await ReadLineForAsync("220", false).ConfigureAwait(false);
        await Context.PrepareAsync().ConfigureAwait(false);

        // The greeting overwrites the start of Buffer, and its byte count becomes this read's
        // result.
        return Encoding.ASCII.GetBytes(line, 0, line.Length, Buffer.Array, 0);
    }

    /// <summary>
    /// Send command
    /// </summary>
    /// <param name="command">command</param>
    private Task SendCommandAsync(string command)
    {
        // log command
        if (IsLogEventEnabled(LogLevel.Debug))
            EmitLogEvent(LogLevel.Debug, "SMTPE: Sending " + command + " command.");

        int commandLength;

        // send command
        commandLength = Encoding.ASCII.GetBytes(command, 0, command.Length, Buffer.Array, 0);
        Buffer.Array[commandLength++] = (byte)'\r';
        Buffer.Array[commandLength++] = (byte)'\n';
        return WriteAsync(Buffer.Slice(0, commandLength));
    }

    #region read

    /// <summary>
    /// Returns the next line including its '\n', taken from bufferedData first and otherwise from
    /// new reads into Buffer.
    /// </summary>
    private async Task<string> ReadLineFromAsync()
    {
        var newBufferedData = Buffer;

        if (bufferedData.Count > 0)
        {
            var separatorIndex = Array.IndexOf(bufferedData.Array, (byte)'\n', bufferedData.Offset, bufferedData.Count);

            if (separatorIndex >= 0)
            {
                // The count runs from the segment offset through the '\n'; offset 5 with '\n' at 9
                // gives 5 bytes. ASCII yields one char per byte, so line.Length is also the byte
                // count.
                var line = Encoding.ASCII.GetString(bufferedData.Array, bufferedData.Offset, (separatorIndex + 1 - bufferedData.Offset));

                if (line.Length == bufferedData.Count)
                    bufferedData = ArraySegment<byte>.Empty;
                else
                    bufferedData = bufferedData.Slice(line.Length);

                return line;
            }

            // move pending data to the start of the buffer
            int pendingCount = bufferedData.Count;
            // Pending bytes are moved to index 0 because the decode after a read starts at index
            // 0.
            if (bufferedData.Offset > 0)
                Array.Copy(bufferedData.Array, bufferedData.Offset, Buffer.Array, 0, bufferedData.Count);

            bufferedData = ArraySegment<byte>.Empty;

            // The next read appends after the pending bytes.
            newBufferedData = Buffer.Slice(pendingCount);
        }

        while (true)
        {
            // receive more data
            var receivedBytes = await Context.ReadAsync(newBufferedData).ConfigureAwait(false);

            // A zero-byte read means the stream ended before a full line arrived.
            if (receivedBytes == 0)
                throw new InvalidOperationException("Not enough data for SMTPE.");

            // Only the newly received bytes are searched, since the pending ones held no '\n'.
            var separatorIndexAfterReceive = Array.IndexOf(newBufferedData.Array, (byte)'\n', newBufferedData.Offset, receivedBytes);

            if (separatorIndexAfterReceive >= 0)
            {
                // This is the count of valid bytes from index 0. For example, 3 pending plus 10
                // received is 13; an 8-byte line leaves 5 bytes at offset 8.
                int lineOffset = newBufferedData.Offset + receivedBytes;

                var line = Encoding.ASCII.GetString(newBufferedData.Array, 0, separatorIndexAfterReceive + 1);

                if (line.Length < lineOffset)
                    bufferedData = new ArraySegment<byte>(newBufferedData.Array, line.Length, lineOffset - line.Length);

                return line;
            }

            newBufferedData = newBufferedData.Slice(receivedBytes);
            // Buffer filled up without any line terminator.
            if (newBufferedData.Count == 0)
                throw new InvalidOperationException("Too much data for SMTPE.");
        }
    }

    /// <summary>
    /// Read response from server
    /// </summary>
    /// <param name="expectedResponse">expected response</param>
    /// <param name="allowNakedTrailingLine">collect response lines flag</param>
    private async Task<string> ReadLineForAsync(string expectedResponse, bool allowNakedTrailingLine)
    {
        if (IsLogEventEnabled(LogLevel.Debug))
            EmitLogEvent(LogLevel.Debug, "SMTPE: Waiting for " + expectedResponse + " reply.");

        StringBuilder result = allowNakedTrailingLine ? new StringBuilder() : null;

        while (true)
        {
            // wait for response
            string line = await ReadLineFromAsync().ConfigureAwait(false);

            if (allowNakedTrailingLine)
                result.Append(line);

            // check error code
            if (line.Length <= 3 || !line.StartsWith(expectedResponse))
                throw new InvalidOperationException(
                    string.Format("Unexpected server response: {0}", line));

            // check last line of response
            if (line[3] == ' ')
                break;
            if (line[3] != '-')
                throw new InvalidOperationException(
                    string.Format("Unexpected server response: {0}", line));
        }

        // check if there is some additional data
        if (bufferedData.Count > 0)
            throw new InvalidOperationException(
                string.Format(
                    "Unexpected server response - pending data after final line."));

        return allowNakedTrailingLine ? result.ToString() : null;
    }
    #endregion

    #region LOG
    private void EmitLogEvent(
        LogLevel level,
        string message)
    {
        // Log is read once, so the null check and the call use the same instance.
        var tmp = Log;
        if (tmp == null)
            return;

        tmp.Log(level, message);
    }

    private bool IsLogEventEnabled(
        LogLevel level)
    {
        var tmp = Log;
        if (tmp == null)
            return false;

        return tmp.IsEnabledFor(level);
    }
    #endregion
}
