/*
 * Converts TlsVersion and nullable TlsVersion to and from YAML scalars. Parsing goes through
 * TlsFormatHelpers.ParseTlsVersion, and writing through FormatTlsVersionFlags.
 */
using System;
using Rebex.Net;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

/// <summary>
/// Enum Converter for string and Rebex.Net.TlsVersion
/// </summary>
internal class TlsVersionConverter : IYamlTypeConverter
{
    public bool Accepts(Type type)
    {
        return type == typeof(TlsVersion) || type == typeof(TlsVersion?);
    }

    public object ReadYaml(IParser parser, Type type)
    {
        Scalar scalar = parser.Expect<Scalar>();
        return TlsFormatHelpers.ParseTlsVersion(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, Type type)
    {
        // A boxed nullable holding a value boxes as the plain enum, so this cast covers both
        // accepted types.
        emitter.Emit(new Scalar(TlsFormatHelpers.FormatTlsVersionFlags((TlsVersion)value)));
    }
}
