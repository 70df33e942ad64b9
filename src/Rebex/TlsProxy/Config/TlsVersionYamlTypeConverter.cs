/*
 * Converts TlsVersion values to and from YAML scalars. EnumUtil does both the parsing of the
 * scalar text and the formatting on output.
 */
using Rebex.Net;
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.TlsProxy.Config
{
    /// <summary>
    /// TLS version type converter for YAML deserialization
    /// </summary>
    internal class TlsVersionYamlTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type) => type == typeof(TlsVersion);

        public object ReadYaml(IParser parser, Type type)
        {
            // Expect consumes the next parser event and throws if it is not a scalar, so mappings
            // or sequences are rejected.
            var scalar = parser.Expect<Scalar>();
            return TlsProxy.Util.EnumUtil.Parse<TlsVersion>(scalar.Value);
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            emitter.Emit(new Scalar(TlsProxy.Util.EnumUtil.ToString((TlsVersion)value)));
            return;
        }
    }
}
