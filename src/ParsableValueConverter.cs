/*
 * Reads and writes IpAddressRange values, and types assignable to it, as YAML scalars. Reading
 * passes the scalar text to IpAddressRange.Parse; writing emits the range's ToString result.
 */
using System;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

/// <summary>
/// Converter for string and IpAddressRange values
/// </summary>
internal class ParsableValueConverter : IYamlTypeConverter
{
    public bool Accepts(Type type)
    {
        return typeof(IpAddressRange).GetTypeInfo().IsAssignableFrom(type);
    }

    public object ReadYaml(IParser parser, Type type)
    {
        // Expect throws if the current event is not a scalar.
        Scalar scalar = parser.Expect<Scalar>();
        return IpAddressRange.Parse(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, Type type)
    {
        string text = ((IpAddressRange)value).ToString();
        emitter.Emit(new Scalar(text));
    }
}
