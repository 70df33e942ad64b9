/*
 * Wraps another YAML node deserializer and applies data-annotation validation to each value it
 * successfully produces, so invalid objects throw instead of being returned.
 */
using System;
using System.ComponentModel.DataAnnotations;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

internal class ValidatingNodeDeserializer : YamlDotNet.Serialization.INodeDeserializer
{
    private readonly YamlDotNet.Serialization.INodeDeserializer _innerDeserializer;

    public ValidatingNodeDeserializer(YamlDotNet.Serialization.INodeDeserializer innerDeserializer)
    {
        _innerDeserializer = innerDeserializer;
    }

    public bool Deserialize(
        IParser reader,
        Type expectedType,
        Func<IParser, Type, object?> nestedObjectDeserializer,
        out object? value)
    {
        var ok = _innerDeserializer.Deserialize(reader, expectedType, nestedObjectDeserializer, out value);
        // A declined node is passed on unvalidated, with value left as the inner deserializer set
        // it.
        if (!ok)
            return false;

        // Validate the deserialized value
        {
            var vc = new ValidationContext(value);
            // Checks every annotated property, not only Required ones; any failure throws
            // ValidationException out of Deserialize.
            Validator.ValidateObject(value, vc, validateAllProperties: true);
        }

        return true;
    }
}
