/*
 * Lets a subclass claim configuration keys of T during mapping deserialization and pass values to
 * handlers that only the subclass can register. Override reports whether it consumed the key, and
 * Notify calls every subscribed handler in the order Subscribe added them.
 */
using Serilog;
using System;
using System.Collections.Generic;
using YamlDotNet.Core;

/// <summary>
/// Base class for hooks that can read configuration keys of <typeparamref name="T"/> themselves.
/// </summary>
internal abstract class NodeOverrideBase<T>
{
    private readonly IList<Action<T>> handlers = new List<Action<T>>();

    public abstract bool Override(object obj, string name, IParser parser, Func<IParser, Type, object> nestedObjectDeserializer);

    public void Notify(T value)
    {
        foreach (Action<T> handler in handlers)
        {
            handler(value);
        }
    }

    /// <summary>
    /// The {Version:L} format writes the version as a literal, so a string version is logged
    /// without quotes.
    /// </summary>
    protected void LogDeprecatedKey(string key, string newKey, string version)
    {
        Log.Warning("Configuration key {Key} is deprecated since version {Version:L} and will be removed in future versions. Please use {NewKey} instead.", key, version, newKey);
    }

    protected void Subscribe(Action<T> handler)
    {
        handlers.Add(handler);
    }

    protected TValue DeserializeNested<TValue>(IParser parser, Func<IParser, Type, object> nestedObjectDeserializer)
    {
        // The cast throws if the nested deserializer returns an object of another type.
        return (TValue)nestedObjectDeserializer(parser, typeof(TValue));
    }
}
