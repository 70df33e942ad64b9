/*
 * Turns Markdown help text into man-page-style console output. Render reads the text line by line
 * and gathers paragraph or list-item lines into a buffer. The local Flush writes that buffer as a
 * plain paragraph, an option-term item or a list item. The local Separate puts one blank line
 * between blocks, but never before the first output. Inline markup is stripped by FormatInline,
 * and all wrapping goes through WriteWrapped at a width taken from the console or fixed at 80.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Rebex.MarkMan
{
    /// <summary>
    /// Renders a Markdown help page as plain console text, laid out like a man page: headings at the
    /// left margin (top-level ones in capitals), paragraphs and lists indented and wrapped, code kept
    /// verbatim.
    /// </summary>
    public static class MarkdownRenderer
    {
        /// <summary>
        /// Paragraphs sit at 4 columns, fenced code at 8 and headings of level 3 or deeper at 2.
        /// </summary>
        private const int Indent = 4;
        private const int DefaultWidth = 80;

        /// <summary>
        /// Group 1 holds the hashes, which give the level; group 2 holds the title without any
        /// closing hashes.
        /// </summary>
        private static readonly Regex HeadingLine = new Regex(@"^(#{1,6})\s+(.*?)\s*#*\s*$");
        private static readonly Regex ListLine = new Regex(@"^(\s*)([-*+]|[0-9]+[.)])\s+(.*)$");
        /// <summary>
        /// Group 1 is one or more comma-separated code spans with an optional parenthesized note,
        /// such as "`-x`, `--xyz &lt;value&gt;`"; group 2 is the text after " - ".
        /// </summary>
        private static readonly Regex TermItem = new Regex(@"^((?:`[^`]+`(?:,\s*)?)+(?:\s*\([^)]*\))?)\s+-\s+(.*)$");
        private static readonly Regex InlineCode = new Regex(@"`([^`]*)`");
        private static readonly Regex Link = new Regex(@"\[([^\]]+)\]\(([^)]+)\)");
        /// <summary>
        /// The backreference makes the closing marker match the opening one, and both inner ends
        /// must be non-space.
        /// </summary>
        private static readonly Regex Strong = new Regex(@"(\*\*|__)(?=\S)(.+?)(?<=\S)\1");
        /// <summary>
        /// A single asterisk next to a word character or another asterisk does not start or end
        /// emphasis, so "a*b" stays as it is.
        /// </summary>
        private static readonly Regex Emphasis = new Regex(@"(?<![\w*])\*(?=\S)([^*]+?)(?<=\S)\*(?![\w*])");
        private static readonly Regex Escape = new Regex(@"\\([\\`*_{}\[\]()#+\-.!<>|])");

        /// <summary>
        /// Renders the Markdown text to the writer (the console when null).
        /// </summary>
        public static void Render(string markdown, TextWriter? output)
        {
            var writer = output ?? Console.Out;
            // Only console output takes the window width; an explicit writer always gets 80
            // columns.
            int width = output == null ? GetConsoleWidth() : DefaultWidth;

            var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var paragraph = new List<string>();
            string? listMarker = null;
            int listIndent = 0;

            void Flush()
            {
                if (paragraph.Count == 0)
                    return;

                var raw = string.Join(" ", paragraph);
                // The term match runs on the raw text because it needs the backticks that
                // FormatInline removes.
                var term = listMarker == "-" ? TermItem.Match(raw) : Match.Empty;
                var text = FormatInline(raw);
                if (listMarker == null)
                {
                    WriteWrapped(writer, text, Indent, Indent, width);
                }
                else if (term.Success)
                {
                    // "- `-x`, `--xyz <value>` - description": the option on its own line, the
                    // description indented below it, as man pages list options
                    WriteWrapped(writer, FormatInline(term.Groups[1].Value), Indent + listIndent, Indent * 2 + listIndent, width);
                    WriteWrapped(writer, FormatInline(term.Groups[2].Value), Indent * 2 + listIndent, Indent * 2 + listIndent, width);
                }
                else
                {
                    int first = Indent + listIndent;
                    // Continuation lines line up after the marker: a marker "1." with no list
                    // indent starts at 4 and continues at 7.
                    int hanging = first + listMarker.Length + 1;
                    WriteWrapped(writer, listMarker + " " + text, first, hanging, width);
                }

                paragraph.Clear();
                // Resetting the marker means the next paragraph is not taken as part of the list.
                listMarker = null;
            }

            bool inCode = false;
            bool pendingBlank = false;
            bool wroteAny = false;

            void Separate()
            {
                if (pendingBlank && wroteAny)
                    writer.WriteLine();
                pendingBlank = false;
                wroteAny = true;
            }

            foreach (var rawLine in lines)
            {
                var line = rawLine.TrimEnd();

                // A fence line toggles code mode and is not printed; any text after the backticks
                // is ignored.
                if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    Flush();
                    // An opening fence separates the code from the block before it, and a closing
                    // fence leaves a blank pending for the next block.
                    if (!inCode)
                        Separate();
                    else
                        pendingBlank = true;
                    inCode = !inCode;
                    continue;
                }

                if (inCode)
                {
                    writer.WriteLine(new string(' ', Indent * 2) + line);
                    continue;
                }

                if (line.Length == 0)
                {
                    // A blank line ends the current paragraph or list item.
                    Flush();
                    pendingBlank = true;
                    continue;
                }

                var heading = HeadingLine.Match(line);
                if (heading.Success)
                {
                    Flush();
                    // Forcing a pending blank puts a blank line before every heading except the
                    // first output; clearing it afterwards lets the body follow the heading
                    // directly.
                    pendingBlank = true;
                    Separate();
                    var title = FormatInline(heading.Groups[2].Value);
                    int level = heading.Groups[1].Value.Length;
                    writer.WriteLine(level <= 2 ? title.ToUpperInvariant() : new string(' ', Indent / 2) + title);
                    pendingBlank = false;
                    continue;
                }

                var item = ListLine.Match(line);
                if (item.Success)
                {
                    Flush();
                    Separate();
                    var marker = item.Groups[2].Value;
                    // Bullet markers become "-", while numbered markers such as "3)" are kept.
                    listMarker = char.IsDigit(marker[0]) ? marker : "-";
                    listIndent = item.Groups[1].Value.Length;
                    paragraph.Add(item.Groups[3].Value);
                    continue;
                }

                // A line arriving while a paragraph is open is a continuation of it, even when it
                // is indented four spaces.
                if (paragraph.Count == 0)
                {
                    if (line.StartsWith("    ", StringComparison.Ordinal))
                    {
                        // indented code block
                        Separate();
                        // The line keeps its own four spaces, so it ends up at column 8.
                        writer.WriteLine(new string(' ', Indent) + line);
                        continue;
                    }

                    Separate();
                }

                paragraph.Add(line.Trim());
            }

            Flush();
            writer.Flush();
        }

        /// <summary>
        /// Removes inline markup: code spans, emphasis, links and escapes.
        /// </summary>
        private static string FormatInline(string text)
        {
            var codes = new List<string>();
            text = InlineCode.Replace(text, m =>
            {
                codes.Add(m.Groups[1].Value);
                return "\u0001" + (codes.Count - 1) + "\u0002";
            });

            // A link whose text equals its target is shown once; otherwise it becomes "text
            // (target)".
            text = Link.Replace(text, m => m.Groups[1].Value == m.Groups[2].Value ? m.Groups[1].Value : m.Groups[1].Value + " (" + m.Groups[2].Value + ")");
            text = Strong.Replace(text, "$2");
            text = Emphasis.Replace(text, "$1");
            text = Escape.Replace(text, "$1");

            return Regex.Replace(text, "\u0001([0-9]+)\u0002", m => codes[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// Writes the text word-wrapped to the width; the first line and the following ones may be
        /// indented differently. A word longer than a line is written on a line of its own.
        /// </summary>
        private static void WriteWrapped(TextWriter writer, string text, int firstIndent, int indent, int width)
        {
            var line = new StringBuilder(new string(' ', firstIndent));
            int lineStart = firstIndent;
            bool empty = true;

            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The !empty check lets a word longer than the width sit alone on a line rather
                // than forcing an empty line.
                if (!empty && line.Length + 1 + word.Length > width)
                {
                    writer.WriteLine(line.ToString());
                    line.Clear().Append(' ', indent);
                    lineStart = indent;
                    empty = true;
                }

                if (!empty)
                    line.Append(' ');
                line.Append(word);
                empty = false;
            }

            // Text with no words writes nothing at all.
            if (!empty || line.Length > lineStart)
                writer.WriteLine(line.ToString());
        }

        private static int GetConsoleWidth()
        {
            try
            {
                // Redirected output or a window of 20 columns or fewer falls back to 80; otherwise
                // the width is one less than the window, capped at 120, so a 100-column window
                // gives 99.
                if (!Console.IsOutputRedirected && Console.WindowWidth > 20)
                    return Math.Min(Console.WindowWidth - 1, 120);
            }
            catch (IOException)
            {
            }

            return DefaultWidth;
        }
    }
}
