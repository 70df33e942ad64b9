/*
 * Converts CertValidationOptions between its enum value and a YAML scalar string. EnumUtil.Parse
 * is used when reading and EnumUtil.ToString when writing.
 */
using Rebex.TlsProxy.Util;
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.TlsProxy.Config
{
    /// <summary>
    /// CertValidationOptions type converter for YAML deserialization
    /// </summary>
    internal class ValidationOptionsYamlTypeConverter : IYamlTypeConverter
    {
        /// <summary>
        /// This is an exact type match, so the converter is never offered for other enum types.
        /// </summary>
        public bool Accepts(Type type) => type == typeof(CertValidationOptions);

        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Expect<Scalar>();
            return EnumUtil.Parse<CertValidationOptions>(scalar.Value);
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            emitter.Emit(new Scalar(EnumUtil.ToString((CertValidationOptions)value)));
            return;
        }
    }
}
