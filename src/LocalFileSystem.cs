using Rebex;
using Rebex.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

/// <summary>
/// Provides access to the local filesystem.
/// </summary>
internal class LocalFileSystem : FileSystemBase
{
	private readonly FileShare _fileShare;
	private readonly FileShare _fileDirectoryShare;

	/// <summary>
	/// Creates the instance for accessing local filesystem.
	/// </summary>
	public LocalFileSystem() : this(FileShare.Read, FileShare.Write)
	{
	}

	/// <summary>
	/// Creates the instance for accessing local filesystem, using application specific
	/// file sharing options instead of system defaults.
	/// </summary>
	/// <param name="fileShare">The sharing policy for files. Only <see cref="FileShare.Read"/>, <see cref="FileShare.Write"/>, and
	/// <see cref="FileShare.Delete"/> options are allowed, other bits (if any) are ignored.</param>
	/// <param name="fileDirectoryShare">The additional sharing policy for files opened for reading only. Only <see cref="FileShare.Read"/>, <see cref="FileShare.Write"/>, and
	/// <see cref="FileShare.Delete"/> options are allowed, other bits (if any) are ignored.</param>
	public LocalFileSystem(FileShare fileShare, FileShare fileDirectoryShare)
	{
		// Only the Read, Write and Delete sharing bits are kept; any other bits passed in are
		// dropped here.
		this._fileShare = fileShare & ( FileShare.Read | FileShare.Write | FileShare.Delete );
		this._fileDirectoryShare = fileDirectoryShare & ( FileShare.Read | FileShare.Write | FileShare.Delete );
	}

	/// <summary>
	/// Enumerates all the entities under given path.
	/// </summary>
	/// <param name="path">The location of interest.</param>
	/// <param name="pattern">A filter used to enumerate only matching information. Simple DOS-style wildcards are allowed
	/// ('?' to match one character, '*' to match any number of characters).</param>
	/// <returns>An enumerable object.</returns>
	public override IIdentityMaterial EnumerateEntries(string path, string pattern)
	{
		if (path == null) 
			throw new ArgumentNullException(nameof (path));

		// A null or empty pattern is widened to "*", which lists every entry.
		if (string.IsNullOrEmpty(pattern))
			pattern = "*";

		DirectoryInfo di = GetDirectoryInfo(path);
		if (!di.Exists) 
			throw CreateException(ErrorMessages2.DirectoryNotFound);
		// The "." and ".." entries are both built from the listed directory itself, so they carry
		// its attributes and times, not the parent's.
		FileEntry current = CreateEntry(di, ".");
		FileEntry parent = CreateEntry(di, "..");

		EntryEnumerator items;
		try
		{
			// On Mono the entries are fetched as a full array up front; elsewhere they are
			// enumerated lazily, so errors can also surface later in Next.
			if (!ArgumentValidator.IsMono)
			{
				items = new EntryEnumerator(current, parent, Directory.EnumerateFileSystemEntries(path, pattern));
			}
			else
			{
				items = new EntryEnumerator(current, parent, Directory.GetFileSystemEntries(path, pattern));
			}
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}

		return items;
	}

	/// <summary>
	/// Opens a stream for reading or writing.
	/// </summary>
	/// <param name="path">The path to be opened.</param>
	/// <param name="mode">The open mode.</param>
	/// <param name="access">The requested access.</param>
	/// <returns>An instance of <see cref="IFileStream"/> representing item.</returns>
	public override IFileStream OpenFile(
		string path,
		OpenMode mode,
		OpenOptions access)
	{
		if (path == null) 
			throw new ArgumentNullException(nameof (path));

		CheckMode(mode, access);

		try
		{
			OpenOptions fileAccess = access;
			FileShare fileShare = _fileShare;
			// Sharing is widened with the extra policy only when the caller asked for read access
			// alone.
			if ((access & OpenOptions.ReadWrite) == OpenOptions.Read)
			{
				fileShare |= _fileDirectoryShare;
				// Create, CreateNew and Truncate cannot be opened with read-only access, so the
				// file is opened read-write while the returned stream still reports the caller's
				// read-only access.
				if (mode == OpenMode.CreateNew || mode == OpenMode.Create || mode == OpenMode.Truncate)
					fileAccess = OpenOptions.ReadWrite;
			}

			// The cast relies on OpenMode and OpenOptions having the same numeric values as
			// FileMode and FileAccess.
			return new LocalFileStream(File.Open(path, (FileMode) mode, (FileAccess) fileAccess, fileShare), access);
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}
	}

	/// <summary>
	/// Creates a directory on the underlying system.
	/// </summary>
	/// <param name="path">Full path to the directory to be created.</param>
	public override void CreateDirectory(string path)
	{
		if (path == null) 
			throw new ArgumentNullException(nameof (path));
		// These checks make creation strict: an existing target or a missing parent fails instead
		// of being silently accepted or creating intermediate folders.
		if ( Directory.Exists( path ) )
			throw CreateException( ErrorMessages2.DirectoryAlreadyExists );
		if ( !Directory.Exists( Path.GetDirectoryName( path ) ) )
			throw CreateException( ErrorMessages2.DirectoryNotFound );

		try
		{
			Directory.CreateDirectory(path);
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}
	}

	/// <summary>
	/// Removes the directory from the underlying file system.
	/// </summary>
	/// <param name="path">Full path to the directory to be removed.</param>
	public override void DeleteDirectory(string path)
	{
		if (path == null)
			throw new ArgumentNullException(nameof(path));

		try
		{
			Directory.Delete(path);
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}
	}

	/// <summary>
	/// Removes the file from the underlying file system.
	/// </summary>
	/// <param name="path">Full path to the file to be removed.</param>
	public override void DeleteFile( string path )
	{
		if ( path is null )
			throw new ArgumentNullException( nameof( path ) );

		// File.Delete does not fail on a missing file, so the existence check is what turns that
		// case into FileNotFound.
		if ( !GetFileInfo( path ).Exists )
			throw CreateException( ErrorMessages2.FileNotFound );

		try
		{
			File.Delete(path);
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}
	}

	/// <summary>
	/// Provides information about given item based upon its location on the underlying system.
	/// </summary>
	/// <param name="path">The path to a file or directory on the underlying system.</param>
	/// <returns>An instance of <see cref="FileEntry"/> or <see langword="null"/>
	/// if the specified path does not point to an existing file or directory.</returns>
	public override FileEntry GetEntry( string path ) => GetEntryOrNull( path );

	/// <summary>
	/// A file is tried first, then a directory; null means neither exists.
	/// </summary>
	internal static FileEntry? GetEntryOrNull( string path )
	{
		if ( path is null )
			throw new ArgumentNullException( nameof( path ) );

		FileInfo fi = GetFileInfo(path);
		var fic = ( FileSystemInfo )fi;
		if (fi.Exists == false)
		{
			DirectoryInfo di = GetDirectoryInfo(path);
			if (di.Exists == false)
			{
				return null;
			}

			fic = di;
		}

		return CreateEntry(fic, null);
	}

	private static FileEntry CreateEntry(FileSystemInfo fsi, string? name)
	{
		EntryKind? kind = ( fsi is FileInfo ) ? EntryKind.File : EntryKind.Directory;
		// Only these attribute bits are passed on; the cast relies on their values matching the
		// KeyUsage flags.
		KeyUsage? attributes = (KeyUsage)(fsi.Attributes
								   & (FileAttributes.ReadOnly
									  | FileAttributes.Hidden
									  | FileAttributes.System
									  | FileAttributes.Archive
									  | FileAttributes.SparseFile
									  | FileAttributes.ReparsePoint));
		string? n = name;
		if ( name is null )
			n = fsi.Name;
		// Directories report no size.
		long? size = (fsi is not FileInfo) ? null : ((FileInfo)fsi).Length;
		DateTime? creationUtc = fsi.CreationTimeUtc;
		DateTime? lastWriteUtc = fsi.LastWriteTimeUtc;
		DateTime? lastAccessUtc = fsi.LastAccessTimeUtc;

		return new FileEntry(kind, attributes, n!, size, creationUtc, lastWriteUtc, lastAccessUtc);
	}

	/// <summary>
	/// Attempts to set properties of an item on the underlying filesystem.
	/// </summary>
	/// <param name="path">The location of the item.</param>
	/// <param name="properties">The properties to be set.</param>
	public override void SetEntryInfo( string path, FileEntry properties )
	{
		if ( path is null )
			throw new ArgumentNullException( nameof( path ) );

		FileInfo fi = GetFileInfo(path);
		// Times and size are applied only to files; for an existing directory the request is
		// accepted and does nothing.
		if ( fi.Exists )
		{
			if ((properties.Specified & ( CertificateFlags.CreationTime | CertificateFlags.WriteTime | CertificateFlags.AccessTime)) != 0)
			{
				if ((properties.Specified & CertificateFlags.AccessTime) != 0)
					fi.LastAccessTimeUtc = properties.AccessTimeUtc;

				if ((properties.Specified & CertificateFlags.WriteTime) != 0)
					fi.LastWriteTimeUtc = properties.WriteTimeUtc;

				if ((properties.Specified & CertificateFlags.CreationTime) != 0)
					fi.CreationTimeUtc = properties.CreationTimeUtc;
			}

			if ((properties.Specified & CertificateFlags.Size) != 0)
			{
				try
				{
					// The file is opened separately just to change its length, so this fails if
					// another handle blocks it.
					using var fss = File.Open(path, FileMode.Open);
					fss.SetLength(properties.Size);
				}
				catch ( Exception ex )
				{
					throw ProcessError( ex );
				}
			}
		}
		else
		{
			if ( GetDirectoryInfo( path ).Exists )
				return;

			throw CreateException( ErrorMessages2.DirectoryNotFound );
		}
	}

	/// <summary>
	/// Copies a file via underlying filesystem.
	/// </summary>
	/// <param name="sourcePath">The source path.</param>
	/// <param name="targetPath">The target path.</param>
	public override void CopyFile(string sourcePath, string targetPath)
	{
		if (sourcePath == null)
			throw new ArgumentNullException(nameof(sourcePath));
		if (targetPath == null)
			throw new ArgumentNullException(nameof (targetPath));

		try
		{
			// The directory check sits inside the try so its exception is also mapped by
			// ProcessError.
			if (Directory.Exists(sourcePath))
				throw new NotSupportedException("COPY is not supported for directories.");

			File.Copy(sourcePath, targetPath);
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}
	}

	/// <summary>
	/// Moves a file or directory (via underlying filesystem).
	/// </summary>
	/// <param name="sourcePath">The source path.</param>
	/// <param name="targetPath">The target path.</param>
	public override void MoveEntry(string sourcePath, string targetPath)
	{
		if (sourcePath == null)
			throw new ArgumentNullException(nameof(sourcePath));
		if (targetPath == null) 
			throw new ArgumentNullException(nameof (targetPath));
		try
		{
			// Directory.Move handles both files and directories, which is why one call serves
			// every entry kind.
			Directory.Move(sourcePath, targetPath);
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}
	}

	/// <summary>
	/// Gets the local path syntax properties.
	/// </summary>
	/// <returns>Local path syntax properties.</returns>
	public override PathFormat GetPathFormat()
	{
		bool isLocalPathCaseSensitive = true;
		return new PathFormat(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar, false, isLocalPathCaseSensitive, ArgumentValidator.GetCurrentCulture(), ArgumentValidator.IsUnix);
	}

	private static FileInfo GetFileInfo(string path)
	{
		try
		{
			return new FileInfo(path);
		}
		catch (NotSupportedException)
		{
			throw new FilesystemException(ErrorMessages2.InvalidArgument);
		}
		catch (ArgumentException)
		{
			throw new FilesystemException(ErrorMessages2.InvalidArgument);
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}
	}

	private static DirectoryInfo GetDirectoryInfo(string path)
	{
		try
		{
			return new DirectoryInfo(path);
		}
		catch (NotSupportedException)
		{
			throw new FilesystemException(ErrorMessages2.InvalidArgument);
		}
		catch (ArgumentException)
		{
			throw new FilesystemException(ErrorMessages2.InvalidArgument);
		}
		catch (Exception ex)
		{
			throw ProcessError(ex);
		}
	}

	/// <summary>
	/// Maps system exceptions to FilesystemException codes. The ArgumentException case throws
	/// instead of returning, so callers' "throw ProcessError" lines never run for it.
	/// </summary>
	private static Exception ProcessError(Exception error)
	{
		switch (error)
		{
			case ArgumentException argumentException:
				// Only an invalid "path" argument counts as a caller error; other argument
				// failures are reported as unspecified.
				if (argumentException.ParamName == "path")
					throw CreateException(ErrorMessages2.InvalidArgument);

				throw new FilesystemException(ErrorMessages2.UnspecifiedError, 0, "Invalid argument.", error);

			case FileNotFoundException _:
				return CreateException(ErrorMessages2.FileNotFound);

			case DirectoryNotFoundException _:
				return CreateException(ErrorMessages2.DirectoryNotFound);

			case DriveNotFoundException _:
				return CreateException(ErrorMessages2.InvalidArgument);

			case PathTooLongException _:
				return CreateException(ErrorMessages2.InvalidArgument);

			default:
				string message;
				int errorCode = ExceptionHelper.GetHResult(error);
				if (ArgumentValidator.IsWindows)
				{
					// On Windows the low 16 bits of the HRESULT hold the Win32 error code used for
					// lookup.
					errorCode &= ushort.MaxValue;
					message = NativeErrorMessages.Get(errorCode, out ErrorMessages2 code);
					if (code != ErrorMessages2.Ok)
						return new FilesystemException(code, errorCode, message, error);
				}
				else
				{
					// On non-Windows systems this HRESULT is reported as access denied.
					if ( errorCode == -2147024891 )
						return new FilesystemException( ErrorMessages2.AccessDenied, errorCode, "Access denied.", error );

					if (ArgumentValidator.IsMacOS || ArgumentValidator.IsBsd)
					{
						// ENOTEMPTY differs by platform: 66 on macOS and BSD, 39 on Linux, so the
						// BSD family is checked first.
						const int ENOTEMPTY_BSD = 66;
						if (errorCode == ENOTEMPTY_BSD)
							return new FilesystemException(ErrorMessages2.DirectoryNotEmpty, errorCode, "Directory is not empty.", error);
					}
					else if (ArgumentValidator.IsUnix)
					{
						const int ENOTEMPTY_LINUX = 39;
						if (errorCode == ENOTEMPTY_LINUX)
							return new FilesystemException(ErrorMessages2.DirectoryNotEmpty, errorCode, "Directory is not empty.", error);
					}
				}

				if (ArgumentValidator.IsMono)
				{
					switch ((uint) errorCode)
					{
						case 0x80070091:
							return new FilesystemException(ErrorMessages2.DirectoryNotEmpty, errorCode, "Directory is not empty.", error);

						case 0x80131620:
							// Mono reuses this code for several errors, so the message text picks
							// out the missing-directory case.
							if (error.Message.StartsWith("Directory does not exist", StringComparison.Ordinal))
								return new FilesystemException(ErrorMessages2.InvalidArgument, errorCode, "Invalid path.", error);
							break;
					}
				}

				message = error is IOException ? "I/O error." : "Unspecified I/O error.";
				return new FilesystemException(ErrorMessages2.UnspecifiedError, errorCode, message, error);
		}
	}

	/// <summary>
	/// Returns ".", then "..", then one entry per listed path; null marks the end.
	/// </summary>
	private class EntryEnumerator : IIdentityMaterial, IRandomSource
	{
		private IEnumerator<string> m_enumerator;
		private FileEntry? m_current;
		private FileEntry? m_parent;
		private bool m_nextFileExists;

		public EntryEnumerator(
			FileEntry? current,
			FileEntry? parent,
			IEnumerable<string> paths)
		{
			m_current = current;
			m_parent = parent;
			m_enumerator = paths.GetEnumerator();
			// The enumerator is advanced once up front so NextFile always knows whether another
			// item exists.
			m_nextFileExists = m_enumerator.MoveNext();
		}

		private string? NextFile()
		{
			if (m_enumerator == null)
				throw new ObjectDisposedException(GetType().FullName);
			if (m_nextFileExists)
			{
				string current = m_enumerator.Current;
				m_nextFileExists = m_enumerator.MoveNext();
				return current;
			}

			return null;
		}

		public FileEntry? Next()
		{
			FileEntry? current = m_current;
			if (current != null)
			{
				m_current = null;
				return current;
			}

			FileEntry? parent = m_parent;
			if (parent != null)
			{
				m_parent = null;
				return parent;
			}

			string? path = null;
			try
			{
				path = NextFile();
			}
			catch (Exception ex)
			{
				throw ProcessError(ex);
			}

			if (path == null)
				return null;

			// An entry deleted after listing yields null here, which the caller reads as the end
			// of the listing.
			return GetEntryOrNull(path);
		}

		public void ApplyEntryInfo(FileEntry item)
		{
		}

		public void Dispose2(bool disposing)
		{
			if (m_enumerator == null)
				return;
			m_enumerator.Dispose();
			// Clearing the field makes a second dispose a no-op and makes later reads throw
			// ObjectDisposedException.
			m_enumerator = null!;
		}
	}

	private class LocalFileStream : FileStreamBase
	{
		private FileStream? m_stream;

		public LocalFileStream(FileStream stream, OpenOptions access) 
			: base(access)
		{
			m_stream = stream;
		}

		public override void Dispose3(bool disposing)
		{
			if (m_stream == null)
				return;

			// Flush(true) forces the data to disk before the handle is closed.
			m_stream.Flush(true);
			m_stream.Close();

			m_stream = null;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			ArgumentValidator.ValidateBuffer(buffer, offset, count);
			CheckValidity();
			EnsureCanRead();
			try
			{
				return m_stream!.Read(buffer, offset, count);
			}
			catch (Exception ex)
			{
				throw FileSystemBase.CreateException(ErrorMessages2.ReadFailed, ex);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			ArgumentValidator.ValidateBuffer(buffer, offset, count);
			CheckValidity();
			EnsureCanWrite();
			try
			{
				m_stream!.Write(buffer, offset, count);
			}
			catch (Exception ex)
			{
				throw FileSystemBase.CreateException(ErrorMessages2.WriteFailed, ex);
			}
		}

		public override long Seek(FileSeekOrigin origin, long offset)
		{
			CheckValidity();
			try
			{
				return m_stream!.Seek(offset, GetSeekOrigin(origin));
			}
			catch (Exception ex)
			{
				throw FileSystemBase.CreateException(ErrorMessages2.SeekFailed, ex);
			}
		}

		public override void ApplyEntryInfo(FileEntry properties)
		{
			CheckValidity();
			try
			{
				if ((properties.Specified & CertificateFlags.Size) != 0)
					m_stream!.SetLength(properties.Size);
			}
			catch (Exception ex)
			{
				throw ProcessError(ex);
			}
		}

		private SeekOrigin GetSeekOrigin(FileSeekOrigin origin)
		{
			switch (origin)
			{
				case FileSeekOrigin.Begin:
					return SeekOrigin.Begin;

				case FileSeekOrigin.Current:
					return SeekOrigin.Current;

				case FileSeekOrigin.End:
					return SeekOrigin.End;

				default:
					throw new InvalidOperationException(StringFormatter.Format("Unknown FileSeekOrigin: {0}", origin));
			}
		}

		private void CheckValidity()
		{
			if (m_stream == null)
				throw new ObjectDisposedException(GetType().FullName);
		}

		public override void Flush() => m_stream!.Flush(true);
	}
}
