/*
 * Deserializes a YAML mapping into a fresh object of the expected type. Each key is first offered
 * to an optional NodeOverrideBase, and only keys it declines are matched to properties. The object
 * factory, type inspector and unmatched-key flag are read by reflection from an existing
 * ObjectNodeDeserializer, so key lookup and skipping follow that deserializer's settings.
 */
using System;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeDeserializers;
using YamlDotNet.Serialization.Utilities;

/// <summary>
/// Object node deserializer that lets a <see cref="NodeOverrideBase{T}"/> handle keys before the default handling.
/// </summary>
internal class OverridableNodeDeserializer<T> : INodeDeserializer
{
    private readonly IObjectFactory objectFactory;
    private readonly ITypeInspector typeDescriptor;
    private readonly bool ignoreUnmatched;
    private readonly NodeOverrideBase<T> nodeOverride;

    public OverridableNodeDeserializer(ObjectNodeDeserializer objectNodeDeserializer, NodeOverrideBase<T> nodeOverride = null)
    {
        // The fields are private, so they are read by name; if a name is absent, GetField returns
        // null and GetValue then throws.
        TField GetPrivateField<TField>(string fieldName)
        {
            return (TField)typeof(ObjectNodeDeserializer)
                .GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(objectNodeDeserializer);
        }

        objectFactory = GetPrivateField<IObjectFactory>("objectFactory");
        typeDescriptor = GetPrivateField<ITypeInspector>("typeDescriptor");
        ignoreUnmatched = GetPrivateField<bool>("ignoreUnmatched");
        this.nodeOverride = nodeOverride;
    }

    public bool Deserialize(IParser parser, Type expectedType, Func<IParser, Type, object> nestedObjectDeserializer, out object value)
    {
        // Allow consumes the MappingStart only when it is present, so returning false leaves the
        // parser untouched for other node deserializers.
        if (parser.Allow<MappingStart>() == null)
        {
            value = null;
            return false;
        }

        value = objectFactory.Create(expectedType);
        while (!parser.Accept<MappingEnd>())
        {
            Scalar propertyName = parser.Expect<Scalar>();

            // An override that returns true must have consumed the key's value itself; otherwise
            // the next Expect<Scalar> would treat that value as a key.
            if (nodeOverride != null && nodeOverride.Override(value, propertyName.Value, parser, nestedObjectDeserializer))
            {
                continue;
            }

            // GetProperty returns null for an unknown key only when unmatched keys are ignored;
            // those value events are then skipped.
            IPropertyDescriptor property = typeDescriptor.GetProperty(expectedType, null, propertyName.Value, ignoreUnmatched);
            if (property == null)
            {
                parser.SkipThisAndNestedEvents();
                continue;
            }

            object propertyValue = nestedObjectDeserializer(parser, property.Type);
            IValuePromise promise = propertyValue as IValuePromise;
            if (promise == null)
            {
                // A null conversion result is not written, so the property keeps whatever the
                // factory set.
                object convertedValue = TypeConverter.ChangeType(propertyValue, property.Type, NullNamingConvention.Instance);
                if (convertedValue != null)
                {
                    property.Write(value, convertedValue);
                }
            }
            else
            {
                // A lambda cannot capture the out parameter value, so it is copied into a local
                // for the deferred write.
                object target = value;
                promise.ValueAvailable += v => property.Write(target, TypeConverter.ChangeType(v, property.Type, NullNamingConvention.Instance));
            }
        }

        // Accept above only peeks, so the closing MappingEnd is consumed here.
        parser.Expect<MappingEnd>();
        return true;
    }
}
