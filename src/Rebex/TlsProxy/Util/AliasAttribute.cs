/*
 * Marks a field with a single-character alias, fixed when the attribute is created.
 */
using System;

namespace Rebex.TlsProxy.Util
{
    [AttributeUsage(AttributeTargets.Field)]
    class AliasAttribute : Attribute
    {
        public AliasAttribute(char alias)
        {
            this.Alias = alias;
        }

        public char Alias { get; private set; }
    }
}
