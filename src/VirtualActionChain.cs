using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Represents class to store user-defined data of file system node.
/// </summary>
internal class ExtendedProperties : System.Collections.IEnumerable, INodeProperties
{
	/// <summary>
	/// Name of the extended node property for storing node attributes and permissions.
	/// </summary>
	public const string AttributesKey = "___Rebex.Vfs_Attributes___";

	/// <summary>
	/// Name of the extended node property for storing node date and time informations.
	/// </summary>
	public const string DateTimeInfoKey = "___Rebex.Vfs____DateTimeInfo";

	/// <summary>
	/// Name of the extended node property for storing flag "Is root directory?".
	/// </summary>
	public const string IsRootDirectoryKey = "___Rebex.Vfs___IsRootDirectory";

	/// <summary>
	/// Name of the extended node property for storing the mount context information.
	/// </summary>
	public const string MountContextKey = "___Rebex.MountContext";

	/// <summary>
	/// Name of the extended node property for storing CanLinkHideExistingNode flag.
	/// </summary>
	public const string CanLinkHideExistingNodeKey = "___Rebex.CanLinkHideExistingNode";

	/// <summary>
	/// Name of the extended node property for storing item information.
	/// </summary>
	public const string ItemInfoKey = "___Rebex.OriginaFsToVfsAdapter_ItemInfoKey__";

	/// <summary>
	/// Custom name to be used for extended node property collection.
	/// </summary>
	private const string CollectionName = "VFS - Extended properties";

	/// <summary>
	/// The collection with properties itself.
	/// </summary>
	private readonly ConcurrentDictionary<string, object?> properties;

	/// <summary>
	/// Creates a new instance of the <see cref="ExtendedProperties"/> class.
	/// </summary>
	public ExtendedProperties()
	{
		properties = new ConcurrentDictionary<string, object?>();
	}

	/// <summary>
	/// Gets number of properties in the collection.
	/// </summary>
	public int Count => properties.Count;

	/// <summary>
	/// Gets collection of all properties in arbitrary order.
	/// </summary>
	public ICollection<string> Keys => properties.Keys;

	/// <summary>
	/// Gets collection of all values in arbitrary order.
	/// </summary>
	public ICollection<object?> Values => properties.Values;

	/// <summary>
	/// Gets or sets value of the specific property.
	/// If a property is not defined, an exception is thrown.
	/// </summary>
	/// <param name="key">The key of the property to get or set.</param>
	[IndexerName("Item")]
	public object? this[string key]
	{
		get => properties[key];
		// The setter adds a missing key. The getter throws KeyNotFoundException for a missing key.
		// A null key throws in both.
		set => properties[key] = value;
	}

	/// <summary>
	/// Gets value of the property or false, if there is no such a property.
	/// </summary>
	/// <param name="propertyName">Name of the (maybe undefined) property.</param>
	/// <param name="propertyValue">Stores value of the property.</param>
	public bool TryGet(string propertyName, out object? propertyValue)
	{
		return properties.TryGetValue(propertyName, out propertyValue);
	}

	/// <inheritdoc />
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		// Enumerating does not take a snapshot. Items added or removed during enumeration may or
		// may not appear.
		return ((System.Collections.IEnumerable) properties).GetEnumerator();
	}

	/// <summary>
	/// Gets an enumerator that iterates through the collection.
	/// </summary>
	public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
	{
		return properties.GetEnumerator();
	}

	/// <summary>
	/// Adds a new property to the collection.
	/// If the property already exists, its value is replaced by
	/// a new one.
	/// </summary>
	/// <param name="propertyName">Name of the property.</param>
	/// <param name="value">Value associated with the property. The value can be also null.</param>
	public void Set(string propertyName, object? value)
	{
		// The stored value replaces any existing one. The update delegate ignores the old value,
		// so racing writers end with the last one.
		properties.AddOrUpdate(
			propertyName,
			value,
			(_, _) => value);
	}

	/// <summary>
	/// Determines whether property with specified name is stored in current collection.
	/// </summary>
	/// <param name="propertyName">The name of the property to search for.</param>
	/// <returns>Returns true if the property exists. If not, returns false.</returns>
	public bool Contains(string propertyName)
	{
		return properties.ContainsKey(propertyName);
	}

	/// <summary>
	/// Removes the custom property with the specified name from the collection.
	/// If the specified property is not defined, no action is taken and the value false is returned.
	/// </summary>
	/// <param name="propertyName">Name of the property to remove.</param>
	public bool Remove(string propertyName)
	{
		return properties.TryRemove(propertyName, out _);
	}

	/// <summary>
	/// Gets a flag whether the property exists together with its value.
	/// </summary>
	public Tuple<bool, object?> GetValue(string propertyName)
	{
		// The found flag tells a missing key apart from one stored with a null value.
		bool found = properties.TryGetValue(propertyName, out object? content);
		return Tuple.Create(found, content);
	}

	/// <summary>
	/// Gets textual representation of the instance.
	/// </summary>
	public override string ToString()
	{
		return CollectionName;
	}
}

/// <summary>
/// Represents a result of a node operation.
/// </summary>
internal class NodeResult
{
	/// <summary>
	/// Defines if the result refers to a target node.
	/// </summary>
	public bool HasTarget => Target != null;

	/// <summary>
	/// Gets a target node of the result.
	/// </summary>
	public Node? Target { get; private set; }

	/// <summary>
	/// Gets an error message of the result.
	/// </summary>
	public string ErrorMessage { get; private set; }

	/// <summary>
	/// The private constructor forces callers to use Failure or Success. A failure has no target,
	/// and a success has an empty message.
	/// </summary>
	private NodeResult()
	{
		Target = null;
		ErrorMessage = string.Empty;
	}

	/// <summary>
	/// Creates a failed result with given error message.
	/// </summary>
	public static NodeResult Failure(string errorMessage)
	{
		// The message must not be null, but it may be empty. HasTarget alone tells success from
		// failure.
		if (errorMessage == null)
			throw new ArgumentNullException(nameof(errorMessage));
		return new NodeResult { ErrorMessage = errorMessage };
	}

	/// <summary>
	/// Creates a successful result that refers to given node.
	/// </summary>
	/// <param name="targetNode">Node that is a result of the operation.</param>
	public static NodeResult Success(Node targetNode)
	{
		if (targetNode == null)
			throw new ArgumentNullException(nameof(targetNode));
		return new NodeResult { Target = targetNode };
	}
}
