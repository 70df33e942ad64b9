using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents a collection of extensions used in a Tls13 handshake.
/// Because extensions are represented via a two-byte type identification they are returned and managed via the <see cref="ExtensionType" /> enum. Only one extension of every extension type is allowed in a handshake message.
/// </summary>
internal class ExtensionCollection : KeyedCollection<ExtensionType, HandshakeExtension>, IExtensionCollection, IDisposable
{
    /// <summary>
    /// Null for collections made with the public constructor, which are then never returned to a
    /// pool on dispose.
    /// </summary>
    private readonly DelegatePool<ExtensionCollection> ownerPool;

    /// <summary>
    /// The error message which is used in the <see cref="Tls13SemanticException"/> if an extension with the same type should be added again
    /// </summary>
    public const string DuplicateExtensionMessageFormat = $"HandshakeExtensionsOwner - Extension {{0}} could not be added to extension collection. Check that the handshake message contains only one extension of the same type.";

    private const string MissingExtensionMessage = "Could not find to be replaced extension.";
    private static IExtensionCollection nullManager;
    private static DelegatePool<ExtensionCollection> pool;
    private int? cachedContentLength;
    private int lastCachedCount;
    private AccessGate weakOwner;

    static ExtensionCollection()
    {
        nullManager = new NullExtensionCollection();
        // The pool keeps up to 50 collections, and each one it creates remembers the pool so
        // Dispose can give it back.
        pool = new DelegatePool<ExtensionCollection>(50, () => new ExtensionCollection(pool));
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ExtensionCollection"/> class.
    /// </summary>
    public ExtensionCollection()
    {
        this.weakOwner = new AccessGate();
    }

    private ExtensionCollection(DelegatePool<ExtensionCollection> pool)
    {
        this.ownerPool = pool;
        this.weakOwner = new AccessGate();
    }

    /// <summary>
    /// Enumerates all extension in the collection.
    /// </summary>
    /// <value>enumeration object</value>
    public IEnumerable<HandshakeExtension> Extensions => this.itemList;

    /// <summary>
    /// Get the last extension added.
    /// </summary>
    /// <value>The last extension added</value>
    public Optional<HandshakeExtension> Last
    {
        get
        {
            if (this.itemList.Count == 0)
                return Optional<HandshakeExtension>.None;

            // The item list keeps insertion order, so the last element is the most recently added
            // or a replacement placed at its slot.
            return (Optional<HandshakeExtension>)this.itemList[this.itemList.Count - 1];
        }
    }

    /// <summary>
    /// Gets the amount of extensions added.
    /// </summary>
    public int ExtensionCount => this.Count;

    /// <summary>
    /// Returns an empty collection.
    /// </summary>
    /// <value>null instance</value>
    public static IExtensionCollection Empty => nullManager;

    /// <summary>
    /// Gets a specific extension data by type.
    /// </summary>
    /// <param name="extensionType">Type of the extension.</param>
    /// <returns>extension</returns>
    public Optional<HandshakeExtension> Find(ExtensionType extensionType)
    {
        return CollectionUtil.TryGetValue(this.itemLookup, extensionType);
    }

    /// <summary>
    /// Gets the content length.
    /// </summary>
    /// <returns>length</returns>
    public int GetEncodedLength()
    {
        // The count check catches adds and removes without an explicit invalidation; a replacement
        // keeps the count, so Replace resets the cache itself.
        if (this.cachedContentLength.HasValue && (this.lastCachedCount == this.ExtensionCount))
            return this.cachedContentLength.Value;

        this.lastCachedCount = this.ExtensionCount;
        this.cachedContentLength = this.CalculateCachedContentLength();
        return this.cachedContentLength.Value;
    }

    /// <summary>
    /// Determines whether a extension of a particular <see cref="ExtensionType" /> is contained in this collection.
    /// </summary>
    /// <param name="extensionType">Type of the extension.</param>
    /// <returns>yes if this collection contains a type</returns>
    public bool Contains(ExtensionType extensionType)
    {
        return this.ContainsKey(extensionType);
    }

    /// <summary>
    /// Replaces the extension of the same type.
    /// </summary>
    /// <param name="extension">The new extension.</param>
    /// <exception cref="ArgumentException">Thrown if no extension of this type is contained in this collection.</exception>
    public void Replace(HandshakeExtension extension)
    {
        this.ResetCachedLength();
        var existing = CollectionUtil.TryGetValue(this.itemLookup, extension.ExtensionType);
        if (existing.IsNone)
            throw new ArgumentException(MissingExtensionMessage);

        // The replacement takes the old item's position so the write order of extensions stays the
        // same.
        var index = this.itemList.IndexOf(existing.GetValue());
        this.itemList[index] = extension;
        // The lookup entry is removed first because adding an existing key to the dictionary would
        // throw.
        this.itemLookup.Remove(extension.ExtensionType);
        this.itemLookup.Add(extension.ExtensionType, extension);
    }

    /// <summary>
    /// Invalidates the cached content length.
    /// </summary>
    public void InvalidateLength()
    {
        this.ResetCachedLength();
    }

    /// <summary>
    /// Registers the extension.
    /// </summary>
    /// <param name="extension">The extension data.</param>
    /// <exception cref="ArgumentException">This exception is thrown if a extension with this type is already added.</exception>
    public void Add2(HandshakeExtension extension)
    {
        // Adding a type that is already present throws ArgumentException from the keyed
        // collection.
        this.Add(extension.ExtensionType, extension);
    }

    /// <summary>
    /// Registers the extension and handles any occurring errors.
    /// </summary>
    /// <param name="extension">The extension.</param>
    /// <exception cref="Tls13SemanticException">Thrown if an extension of this type is already added to this collection.</exception>
    public void AddUnique(HandshakeExtension extension)
    {
        try
        {
            this.Add(extension.ExtensionType, extension);
        }
        catch (System.ArgumentException e)
        {
            // A duplicate is turned into a TLS semantic error while keeping the original exception
            // as the inner cause.
            throw new Tls13SemanticException(
                StringFormatter.FormatUi(DuplicateExtensionMessageFormat, extension.ExtensionType),
                e);
        }
    }

    /// <summary>
    /// Resets the cached length and the owner state of this collection.
    /// </summary>
    public void ResetState()
    {
        this.cachedContentLength = null;
        // The gate is reset so a rented collection can be released again by its next Dispose.
        this.weakOwner.Reset();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (this.weakOwner.IsReleased)
            return;

        // Only the caller that wins the release clears and pools the collection, so a repeated or
        // concurrent Dispose cannot pool it twice.
        if (!this.weakOwner.TryRelease())
            return;

        this.Clear();
        if (this.ownerPool == null)
            return;

        // Returning to the pool only happens in extended mode; otherwise the cleared collection is
        // left to the garbage collector.
        if (FeatureFlags2.EnableExtendedMode)
            this.ownerPool.Add(this);
    }

    /// <summary>
    /// Returns a collection from the pool.
    /// </summary>
    /// <returns>new instance of a extensions collection</returns>
    public static ExtensionCollection Rent()
    {
        var collection = pool.Get();
        // A pooled collection may still carry a stale length cache and a released gate from its
        // last use.
        collection.ResetState();
        return collection;
    }

    private int CalculateCachedContentLength()
    {
        var totalLength = 0;
        using (var enumerator = this.Values.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var item = enumerator.Current;
                // Each item adds its full encoded length including its 4-byte header, so excluded
                // extensions are still counted.
                totalLength += item.GetEncodedLength();
            }
        }

        return totalLength;
    }

    private void ResetCachedLength()
    {
        this.cachedContentLength = null;
    }

    private class NullExtensionCollection : IExtensionCollection, IDisposable
    {
        public IEnumerable<HandshakeExtension> Extensions => Enumerable.Empty<HandshakeExtension>();

        public Optional<HandshakeExtension> Last => Optional<HandshakeExtension>.None;

        public int ExtensionCount => 0;

        public Optional<HandshakeExtension> Find(ExtensionType extensionType)
        {
            return Optional<HandshakeExtension>.None;
        }

        public int GetEncodedLength()
        {
            return 0;
        }

        public bool Contains(ExtensionType extensionType)
        {
            return false;
        }

        public void Replace(HandshakeExtension extension)
        {
        }

        public void InvalidateLength()
        {
        }

        public void Dispose()
        {
        }
    }
}
