/*
 * Converts LogEventLevel and its nullable form for YAML. Reading parses the scalar with
 * TlsFormatHelpers.ParseLogLevel.
 */
using Serilog.Events;
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

/// <summary>
/// Enum Converter for string and Serilog.Events.LogEventLevel
/// </summary>
internal class LogEventLevelConverter : IYamlTypeConverter
{
    public bool Accepts(Type type)
    {
        return type == typeof(LogEventLevel) || type == typeof(LogEventLevel?);
    }

    public object ReadYaml(IParser parser, Type type)
    {
        Scalar scalar = parser.Expect<Scalar>();
        return TlsFormatHelpers.ParseLogLevel(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, Type type)
    {
        // Writing uses the enum member name, so LogEventLevel.Warning is emitted as "Warning".
        emitter.Emit(new Scalar(((LogEventLevel)value).ToString()));
    }
}
