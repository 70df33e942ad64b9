/*
 * Holds one entry's metadata, where each constructor argument is optional and passing null means
 * the value is absent. For each non-null argument, the constructor sets the matching bit in
 * Presence and stores the value. Time values are converted to UTC. Absent fields keep their
 * defaults (0, null, default DateTime), so readers should check Presence before trusting a value.
 */
using System;
using Rebex.IO;


internal class FileEntry
{
    /// <summary>
    /// Bitflags defining values that are present in this entry.
    /// </summary>
    private CertificateFlags _valueFlags;

    private EntryKind _kind;
    private KeyUsage _flags;
    private string _displayName;
    private long _size;
    private DateTime _creationTime;
    private DateTime _lastWriteTime;
    private DateTime _lastAccessTime;
    private bool _isLoaded;

    /// <summary>
    /// Bits are set only in the constructor, so a zero bit means the matching property returns a
    /// default rather than a real value.
    /// </summary>
    public CertificateFlags Presence
    {
        get { return _valueFlags; }
    }

    public EntryKind Kind
    {
        get { return _kind; }
    }

    public KeyUsage Flags
    {
        get { return _flags; }
    }

    public string DisplayName
    {
        get { return _displayName; }
        // The setter replaces the name but leaves the Path bit in Presence as the constructor set
        // it.
        set { _displayName = value; }
    }

    public long Size
    {
        get
        {
            return _size;
        }
    }

    public DateTime CreatedUtc
    {
        get { return _creationTime; }
    }

    public DateTime ModifiedUtc
    {
        get { return _lastWriteTime; }
        // Unlike the constructor, the setter stores the value without ToUniversalTime and leaves
        // Presence unchanged.
        set { _lastWriteTime = value; }
    }

    public DateTime AccessedUtc
    {
        get { return _lastAccessTime; }
    }

    internal bool IsLoaded
    {
        get { return _isLoaded; }
        set { _isLoaded = value; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileEntry"/> class.
    /// </summary>
    public FileEntry(EntryKind? kind, KeyUsage? flags, string displayName, long? size, DateTime? creationTime, DateTime? lastWriteTime, DateTime? lastAccessTime)
    {
        // Every block below follows the same pattern of marking presence first and then unwrapping
        // the nullable.
        if (kind != null)
        {
            _valueFlags |= CertificateFlags.Kind;
            _kind = (EntryKind)kind;
        }
        if (flags != null)
        {
            _valueFlags |= CertificateFlags.Flags;
            _flags = (KeyUsage)flags;
        }
        if (displayName != null)
        {
            _valueFlags |= CertificateFlags.Path;
            _displayName = displayName;
        }
        if (size != null)
        {
            _valueFlags |= CertificateFlags.Size;
            _size = (long)size;
        }
        if (creationTime != null)
        {
            _valueFlags |= CertificateFlags.CreationTime;
            // ToUniversalTime treats Unspecified kind as local time, while values already of Utc
            // kind stay unchanged.
            _creationTime = ((DateTime)creationTime).ToUniversalTime();
        }
        if (lastWriteTime != null)
        {
            _valueFlags |= CertificateFlags.LastWriteTime;
            _lastWriteTime = ((DateTime)lastWriteTime).ToUniversalTime();
        }
        if (lastAccessTime != null)
        {
            _valueFlags |= CertificateFlags.LastAccessTime;
            _lastAccessTime = ((DateTime)lastAccessTime).ToUniversalTime();
        }
        // Entries always start unloaded, and IsLoaded is only changed later through its internal
        // setter.
        this.IsLoaded = false;
    }
}
