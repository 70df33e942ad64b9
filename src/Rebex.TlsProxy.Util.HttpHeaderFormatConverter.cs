/*
 * Maps HttpHeaderFormat and nullable HttpHeaderFormat to YAML scalars.
 * TlsFormatHelpers.ParseHeaderFormat turns scalar text into the enum, and HeaderFormatToString
 * turns the enum back into text.
 */
using Rebex.TlsProxy.Util;
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

/// <summary>
/// Enum Converter for string and Rebex.TlsProxy.Util.HttpHeaderFormat enums
/// </summary>
internal class HttpHeaderFormatConverter : IYamlTypeConverter
{
    public bool Accepts(Type type)
    {
        return type == typeof(HttpHeaderFormat) || type == typeof(HttpHeaderFormat?);
    }

    public object ReadYaml(IParser parser, Type type)
    {
        // Only a scalar node is accepted here; any other node makes Expect throw.
        Scalar scalar = parser.Expect<Scalar>();
        return TlsFormatHelpers.ParseHeaderFormat(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, Type type)
    {
        emitter.Emit(new Scalar(TlsFormatHelpers.HeaderFormatToString((HttpHeaderFormat)value)));
    }
}
