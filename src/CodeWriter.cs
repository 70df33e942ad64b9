/*
 * Builds indented text dumps of named values, byte buffers, lists and nested blocks in one
 * StringBuilder. Indentation is a shared string that grows by two spaces per Indent and shrinks
 * per Outdent, never below the constructor's level, so OpenElement/CloseElement and Indent/Outdent
 * calls must pair up. Null values print as {NULL}, empty byte data and empty blocks as {EMPTY},
 * and ToString drops one trailing newline.
 */
using System;
using System.Text;

// ReSharper disable once CheckNamespace
internal class CodeWriter
{
    public CodeWriter()
        : this(1)
    {
    }

    public CodeWriter(int initialIndent)
    {
        // Negative levels are rejected; level n starts at 2n spaces, so the default level of 1
        // gives two spaces.
        if ((initialIndent < 0)) throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException("initialIdent", initialIndent, "Argument must not be negative number.");
        builder = new StringBuilder(128);
        baseIndentLength = (initialIndent * 2);
        this.indent = initialIndent == 0
                       ? string.Empty
                       : new string(' ', baseIndentLength);
    }

    public void AppendIndent()
    {
        builder.Append(indent);
    }

    public void AppendNewLine()
    {
        builder.Append('\n');
    }

    public void AppendValue(object value)
    {
        // Null is written as the {NULL} marker rather than passed on to the extension method.
        if ((value != null ? 1 : 0) == 0)
        {
            builder.Append(NullText);
            return;
        }

        StringBuilderExtensions.AppendValue(builder, value);
    }

    public void AppendIndentedValue(object value)
    {
        AppendIndent();
        AppendValue(value);
    }

    public void WriteLine(object value)
    {
        AppendIndentedValue(value);
        AppendNewLine();
    }

    public void AppendField(string name, object value)
    {
        AppendIndent();
        builder.Append(name);
        builder.Append('=');

        // A null value is swapped for the {NULL} marker; no newline is added here, so
        // AppendFieldLine supplies it.
        StringBuilderExtensions.AppendValue(builder, value ?? NullText);
    }

    public void AppendFieldLine(string name, object value)
    {
        AppendField(name, value);
        AppendNewLine();
    }

    public void AppendBytes(string name, ByteSegment<byte> data, BinaryFormat mode)
    {
        AppendBytesMode(name, data, mode, true);
    }

    public void AppendBytesMode(string name, ByteSegment<byte> data, BinaryFormat mode, bool indentFirst)
    {
        if (indentFirst) AppendIndent();

        builder.Append(name);
        builder.Append('=');

        // Every format writes empty data as {EMPTY} except Summary, which writes byte[0]; None and
        // unknown modes throw ArgumentException.
        switch (mode)
        {
            case BinaryFormat.Summary:
                builder.Append("byte[");
                StringBuilderExtensions.AppendValue(builder, data.Count);
                builder.Append(']');
                return;

            case BinaryFormat.Hex:
                // BitConverter joins bytes with dashes, so bytes 0x01 and 0xAB print as 01-AB.
                builder.Append((!data.IsEmpty ? 0 : 1) != 0
                                   ? "{EMPTY}"
                                   : BitConverter.ToString(data.Array, data.Offset, data.Count));
                return;

            case BinaryFormat.Base64:
                builder.Append((!data.IsEmpty ? 0 : 1) != 0
                                   ? "{EMPTY}"
                                   : Convert.ToBase64String(data.Array, data.Offset, data.Count));
                return;

            case BinaryFormat.Utf8:
                builder.Append((!data.IsEmpty ? 0 : 1) != 0
                                   ? "{EMPTY}"
                                   : Encoding.UTF8.GetString(data.Array, data.Offset, data.Count));
                return;

            default:
                throw new ArgumentException("mode");
        }
    }

    public void AppendBytesLine(string name, ByteSegment<byte> data, BinaryFormat mode)
    {
        AppendBytesLineMode(name, data, mode, true);
    }

    public void AppendBytesLineMode(string name, ByteSegment<byte> data, BinaryFormat mode, bool indentFirst)
    {
        AppendBytesMode(name, data, mode, indentFirst);
        AppendNewLine();
    }

    public void AppendList<T>(string name, System.Collections.Generic.IEnumerable<T> items) => AppendListWith(name, items, item => item.ToString());

    /// <summary>
    /// Items are joined with a comma and space inside angle brackets and the line ends in a
    /// newline, e.g. name=&lt;1, 2, 3&gt;.
    /// </summary>
    public void AppendListWith<T>(string name, System.Collections.Generic.IEnumerable<T> items, Func<T, string> toText)
    {
        AppendIndent();
        builder.Append(name);
        builder.Append("=<");

        var isFirst = true;
        foreach (var item in items)
        {
            if (isFirst) isFirst = false;
            else builder.Append(", ");

            builder.Append(toText(item));
        }

        builder.Append(">\n");
    }

    public void AppendBlock<T>(string name, System.Collections.Generic.IEnumerable<T> items, Action<T> writeItem)
    {
        AppendIndent();
        builder.Append(name);
        builder.Append('=');

        // A fresh enumerator checks for emptiness, then the foreach enumerates items again from
        // the start; an empty sequence prints name={EMPTY}.
        if (!items.GetEnumerator().MoveNext())
        {
            builder.Append(EmptyText);
            builder.Append('\n');
            return;
        }

        builder.Append("<\n");
        Indent();

        // Each item gets the inner indent, but no newline is added after writeItem, so the
        // callback must end its own line.
        foreach (var item in items)
        {
            AppendIndent();
            writeItem(item);
        }

        Outdent();
        AppendIndent();
        builder.Append(">\n");
    }

    public void OpenTag(string name)
    {
        builder.Append(name);
        builder.Append('<');
    }

    /// <summary>
    /// Returns this so calls can chain; it does not change the indent, pairing with OpenTag, which
    /// writes name&lt; on the current line.
    /// </summary>
    public CodeWriter CloseOpenTag()
    {
        builder.Append(">\n");
        return this;
    }

    public void OpenElement(string name)
    {
        builder.Append(name);
        builder.Append("<\n");
        Indent();
    }

    /// <summary>
    /// Outdents before writing the bracket so it lines up with the indent in force before
    /// OpenElement was called.
    /// </summary>
    public CodeWriter CloseElement()
    {
        Outdent();
        AppendIndent();
        builder.Append(">\n");
        return this;
    }

    public void Indent()
    {
        indent += IndentUnit;
    }

    public void Outdent()
    {
        // Stops at the constructor's level: with initialIndent 1, an indent of 2 spaces stays 2 on
        // Outdent, while 6 spaces drops to 4.
        if (indent.Length <= baseIndentLength) return;
        indent = indent.Substring(0, indent.Length - IndentUnit.Length);
    }

    public override string ToString()
    {
        int length = builder.Length;

        // Runs at most once: if the text ends in a newline, only that final newline is cut off.
        while (length > 0)
        {
            if (builder[builder.Length - 1] == '\n')
                return builder.ToString(0, builder.Length - 1);
            break;
        }

        return builder.ToString();
    }

    private readonly StringBuilder builder;
    private readonly int baseIndentLength;
    private string indent;

    private static readonly string IndentUnit = new string(' ', 2);

    private const string NullText = "{NULL}";
    private const string EmptyText = "{EMPTY}";

    public enum BinaryFormat
    {
        None,
        Summary,
        Hex,
        Base64,
        Utf8,
    }
}
