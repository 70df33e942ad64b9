/*
 * Lets YamlDotNet read and write IPAddressRange values as plain YAML scalars. A scalar's text is
 * parsed into a range, and a range is written back as its ToString text.
 */
using IPAddressRange = IpAddressRange;
using System;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.TlsProxy.Config
{
    /// <summary>
    /// IP address type converter for YAML deserialization
    /// </summary>
    internal class IPAddressRangeYamlTypeConverter : IYamlTypeConverter
    {
        /// <summary>
        /// The assignability check means types that derive from IPAddressRange are handled here
        /// too.
        /// </summary>
        public bool Accepts(Type type) => typeof(IPAddressRange).GetTypeInfo().IsAssignableFrom(type);

        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Expect<Scalar>();
            return IPAddressRange.Parse(scalar.Value);
        }

        public void WriteYaml(IEmitter emitter, object value, Type type) => emitter.Emit(new Scalar(((IPAddressRange)value).ToString()));
    }
}
