using System;
using System.Text;

/// <summary>
/// Cleans log text that carries an exception: stack trace lines are dropped, so what remains is
/// the message and the exception names.
/// </summary>
internal static class MessageScrubber
{
    public static string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        var result = new StringBuilder(text.Length);
        foreach (string line in lines)
        {
            string trimmed = line.TrimStart();
            if (trimmed.StartsWith("at ", StringComparison.Ordinal) || trimmed.StartsWith("--- End of", StringComparison.Ordinal))
                continue;
            if (result.Length > 0) result.Append(Environment.NewLine);
            result.Append(line.TrimEnd());
        }
        return result.ToString().TrimEnd();
    }
}
