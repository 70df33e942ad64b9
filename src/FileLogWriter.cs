/*
 * Writes log text to a file and lets several writers with the same path share one open stream. A
 * static dictionary, guarded by its own monitor, maps a normalized path to a reference-counted
 * SharedLogFile. Constructors add or reuse an entry, and Dispose releases it, closing the file
 * when the count reaches zero. Each message goes through the shared file's own lock and is
 * flushed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

internal class FileLogWriter : LogWriterBase
{
	private static readonly Dictionary<string, SharedLogFile> SharedFiles = new Dictionary<string, SharedLogFile>();

	private readonly string path;

	private SharedLogFile sharedFile;

	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("The Filename property has been deprecated. Please use the Path property instead.", false)]
	public string FileName => path;

	public string Path => path;

	protected override bool IsClosed => sharedFile == null;

	public FileLogWriter(string path)
		: this(path, Rebex.LogLevel.Info)
	{
	}

	public FileLogWriter(string path, Rebex.LogLevel level)
	{
		if (path == null)
		{
			throw new ArgumentNullException("path");
		}
		if (path.Length == 0)
		{
			throw new ArgumentException("Path cannot be empty.", "path");
		}
		this.path = path;
		wph = level;
		// Normalizes the path into the dictionary key. When ArgumentValidator.uvn is false the key
		// is lowercased with the invariant culture, so paths that differ only by case share one
		// entry.
		string text = FileHelper.faf(this.path);
		if (!ArgumentValidator.uvn)
		{
			text = text.ToLower(CultureInfo.InvariantCulture);
		}
		Dictionary<string, SharedLogFile> dictionary = SharedFiles;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(dictionary, ref lockTaken);
			if (!SharedFiles.TryGetValue(text, out sharedFile))
			{
				sharedFile = new SharedLogFile(text, path);
				SharedFiles.Add(text, sharedFile);
				// Only the writer that creates the shared file writes the opening line, and that
				// line is not flushed.
				if (wph != Rebex.LogLevel.Off)
				{
					sharedFile.Write(StringFormatter.xhh("{0:yyyy-MM-dd HH:mm:ss.fff} Opening log file.{1}", DateTime.Now, Environment.NewLine), flush: false);
					rpu();
				}
			}
			else
			{
				sharedFile.AddReference();
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(dictionary);
			}
		}
	}

	~FileLogWriter()
	{
		Dispose(disposing: false);
	}

	protected override void Dispose(bool disposing)
	{
		Dictionary<string, SharedLogFile> dictionary = SharedFiles;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(dictionary, ref lockTaken);
			SharedLogFile file = sharedFile;
			if (file != null)
			{
				// Clearing the field before releasing makes a second Dispose or the finalizer do
				// nothing, so each writer drops its reference once.
				sharedFile = null;
				// Release takes no lock of its own; the count stays consistent because every
				// change happens under the dictionary lock.
				if (file.Release() == 0)
				{
					SharedFiles.Remove(file.Key);
					file.Close();
				}
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(dictionary);
			}
		}
	}

	protected override void WriteInternal(string message)
	{
		// Reads the field once, so the null check and the write use the same reference.
		SharedLogFile file = sharedFile;
		if (file == null)
		{
			throw new ObjectDisposedException(GetType().Name);
		}
		file.Write(message, flush: true);
	}

	private class SharedLogFile
	{
		private readonly object syncRoot;

		private readonly string key;

		private readonly Stream stream;

		private readonly TextWriter writer;

		private int referenceCount;

		public string Key => key;

		public SharedLogFile(string key, string path)
		{
			syncRoot = new object();
			this.key = key;
			referenceCount = 1;
			// Append mode keeps earlier content, and FileShare.ReadWrite lets other handles open
			// the file meanwhile. The writer encodes UTF-8 without a byte order mark.
			stream = FileHelper.fan(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			writer = new StreamWriter(stream, new UTF8Encoding(false));
		}

		public int AddReference()
		{
			referenceCount++;
			return referenceCount;
		}

		public int Release()
		{
			referenceCount--;
			return referenceCount;
		}

		public void Write(string text, bool flush)
		{
			lock (syncRoot)
			{
				writer.Write(text);
				if (flush)
				{
					writer.Flush();
				}
			}
		}

		public void Close()
		{
			if (stream.CanWrite)
			{
				writer.Close();
			}
		}
	}
}
