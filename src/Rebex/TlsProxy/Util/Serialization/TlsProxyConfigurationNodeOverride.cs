using Rebex.TlsProxy.Config;
using System;
using YamlDotNet.Core;

namespace Rebex.TlsProxy.Util.Serialization
{
    /// <summary>
    /// Node override for the <see cref="TlsProxyConfiguration"/> class. It reads no keys itself.
    /// </summary>
    internal class TlsProxyConfigurationNodeOverride : NodeOverrideBase<TlsProxyConfiguration>
    {
        /// <inheritdoc cref="NodeOverrideBase{TlsProxyConfiguration}"/>
        public override bool Override(object obj, string name, IParser parser, Func<IParser, Type, object> nestedObjectDeserializer)
        {
            // Returning false sends every key on to the default property handling, so this
            // override changes nothing until it reads a key itself.
            bool isNodeRead = false;

            return isNodeRead;
        }
    }
}
