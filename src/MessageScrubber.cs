using System;

/// <summary>
/// Prepares exception texts for the tunnel log (TunnelLogger).
/// </summary>
internal static class MessageScrubber
{
    /// <summary>
    /// Puts a multi-line text (an exception with its inner exceptions and stack) on one log line.
    /// </summary>
    public static string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
            lines[i] = lines[i].Trim();
        return string.Join(" ", lines);
    }
}
