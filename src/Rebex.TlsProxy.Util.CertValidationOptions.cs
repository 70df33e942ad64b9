/*
 * Converts CertValidationOptions and its nullable form to and from YAML scalar text. Parsing uses
 * TlsFormatHelpers.ParseCertValidationOptions, and writing uses the matching
 * FormatCertValidationOptions.
 */
using Rebex.TlsProxy.Util;
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

/// <summary>
/// Enum Converter for string and Rebex.TlsProxy.Util.CertValidationOptions
/// </summary>
internal class CertValidationOptionsConverter : IYamlTypeConverter
{
    public bool Accepts(Type type)
    {
        return type == typeof(CertValidationOptions) || type == typeof(CertValidationOptions?);
    }

    public object ReadYaml(IParser parser, Type type)
    {
        // Expect consumes the scalar and throws if the node is a sequence or mapping.
        Scalar scalar = parser.Expect<Scalar>();
        return TlsFormatHelpers.ParseCertValidationOptions(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, Type type)
    {
        emitter.Emit(new Scalar(TlsFormatHelpers.FormatCertValidationOptions((CertValidationOptions)value)));
    }
}
