using System;
using System.Net;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

/// <summary>
/// Converter for string and System.Net.IPEndPoint values, written as "address:port" ("[address]:port"
/// for IPv6)
/// </summary>
internal class IPEndPointConverter : IYamlTypeConverter
{
    public bool Accepts(Type type)
    {
        return type == typeof(IPEndPoint);
    }

    public object ReadYaml(IParser parser, Type type)
    {
        Scalar scalar = parser.Expect<Scalar>();
        // Text that is not an address with a port fails here during reading.
        return IPEndPoint.Parse(scalar.Value);
    }

    public void WriteYaml(IEmitter emitter, object value, Type type)
    {
        emitter.Emit(new Scalar(((IPEndPoint)value).ToString()));
    }
}
