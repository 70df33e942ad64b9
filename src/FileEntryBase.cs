using System;
using Rebex.IO;

/// <summary>
/// Base for file-system entries. Derived classes supply every value, including the timestamps
/// through the protected getters.
/// </summary>
internal abstract class FileEntryBase
{
    #region public properties

    /// <summary>
    /// Gets the size of the entry.
    /// </summary>
    /// <value>The size of the entry.</value>
    public abstract long Size { get; }

    /// <summary>
    /// Gets a value indicating whether the entry is a directory.
    /// </summary>
    public abstract bool IsDirectory { get; }

    /// <summary>
    /// Gets a value indicating whether the entry is read-only.
    /// </summary>
    public abstract bool IsReadOnly { get; }

    /// <summary>
    /// Gets a value indicating whether the entry is hidden.
    /// </summary>
    public abstract bool IsHidden { get; }

    /// <summary>
    /// Gets the name of the entry.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Gets the full path of the entry.
    /// </summary>
    public abstract string FullPath { get; }

    /// <summary>
    /// These properties only forward to the protected getters below, which subclasses override.
    /// Null is allowed for any timestamp.
    /// </summary>
    public System.Nullable<System.DateTime> CreationTime { get => GetCreationTime(); }
    public System.Nullable<System.DateTime> LastWriteTime { get => GetModificationTime(); }
    public System.Nullable<System.DateTime> LastAccessTime { get => GetAccessTime(); }

    #endregion // public properties

    protected abstract System.Nullable<System.DateTime> GetCreationTime();
    protected abstract System.Nullable<System.DateTime> GetModificationTime();
    protected abstract System.Nullable<System.DateTime> GetAccessTime();

    protected FileEntryBase()
    {
    }
}
