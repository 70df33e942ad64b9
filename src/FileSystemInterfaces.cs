/*
 * Declares what a virtual file system offers through IFileSystem: directory listings and file
 * streams are opened from a path, and entries are created, deleted, moved, linked and read or
 * written as FileEntry values. Listings and streams both extend IRandomSource, which gives them
 * disposal and applying entry metadata.
 */
using System;
using Rebex.IO.FileSystem;

// The file-system interfaces of the virtual file system (they use FileEntry, PathFormat and Node).

internal interface IRandomSource
{
    void Dispose2(bool disposing);

    void ApplyEntryInfo(FileEntry entry);
}

internal interface IFileStream : IRandomSource
{
    int Read(byte[] buffer, int offset, int count);

    void Write(byte[] buffer, int offset, int count);

    /// <summary>
    /// Unlike Stream.Seek, the origin comes before the offset.
    /// </summary>
    long Seek(FileSeekOrigin origin, long offset);

    void Flush();
}

internal interface IIdentityMaterial : IRandomSource
{
    FileEntry Next();
}

internal interface IFileSystem
{
    IIdentityMaterial OpenDirectory(string path, string pattern);

    IFileStream OpenFile(string path, OpenMode mode, OpenOptions options);

    void CreateDirectory(string path);

    void DeleteFile(string path);

    void DeleteDirectory(string path);

    FileEntry GetEntry(string path);

    void SetEntry(string path, FileEntry entry);

    void Move(string sourcePath, string targetPath);

    void CreateLink(string linkPath, string targetPath);

    PathFormat GetPathFormat();
}

internal interface IConfigurationHost
{
    IFileSystem FileSystem { get; }
}

internal interface IEventBinderExtended : IEventBinder
{
    Node SetValue<T>(Node node, string name, T value);
}
