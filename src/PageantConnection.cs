/*
 * Connects to an SSH agent over a named pipe and passes raw bytes through it. Connect must run
 * before Read or Write, since both use the pipe it stores. For OpenSSH the pipe name is fixed;
 * otherwise PageantNative builds the name once per process from the Windows account name and a
 * SHA-256 hex digest of a memory-protected salt, and returns its pooled buffers cleared.
 */
using System;
using System.Buffers;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Rebex.Net;
using Rebex.Security.Cryptography;

// pageant client
internal struct PageantConnection : IAgentTransport, IDisposable
{
	/// <summary>
	/// Null until Connect succeeds and null again after Close.
	/// </summary>
	private PipeStream _pipe;
	public const string AgentPipeName = "openssh-ssh-agent";
	private const string GetUserNameExErrorFormat = "Cannot connect to Pageant pipe. Method GetUserNameExW failed with error: '{0:x8}'.";
	private const string GetUserNameErrorFormat = "Cannot connect to Pageant pipe. Method GetUserName failed with error: '{0:x8}'.";

	public void Connect(ConnectionInfo clientType, int timeout)
	{
		string pipeName;
		if (clientType == ConnectionInfo.OpenSsh)
			pipeName = AgentPipeName;
		else
			pipeName = PageantNative.PipeName.Value;
		var pipe = new NamedPipeClientStream(pipeName);
		pipe.Connect(timeout);
		_pipe = pipe;
	}

	internal static class PageantNative
	{
		private const int CRYPTPROTECTMEMORY_BLOCK_SIZE = 16;
		private const uint CRYPTPROTECTMEMORY_CROSS_PROCESS = 1;
		private const int ERROR_INSUFFICIENT_BUFFER = 122;
		private const int ERROR_MORE_DATA = 234;

		[DllImport("secur32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern byte GetUserNameExW(int nameFormat, [Out] char[] buffer, ref uint bufferSize);

		[DllImport("crypt32.dll", ExactSpelling = true, SetLastError = true)]
		public static extern int CryptProtectMemory(IntPtr pDataIn, uint cbDataIn, uint dwFlags);

		[DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern int GetUserNameW([Out] char[] lpBuffer, ref uint nSize);

		public const string PipeNamePrefix = "pageant";
		public const string PipeNameFormat = "pageant.{0}.{1}";

		[SensitiveData]
		public static ByteSegment<byte> MagicBytes = (ByteSegment<byte>)Encoding.ASCII.GetBytes("Pageant");
		/// <summary>
		/// Rounds the magic bytes plus one extra zero byte up to a whole CryptProtectMemory block:
		/// with 7 magic bytes, (7 + 1 + 15) &amp; ~15 = 23 &amp; ~15 = 16.
		/// </summary>
		public static readonly int BufferSize = (MagicBytes.Count + 1 + CRYPTPROTECTMEMORY_BLOCK_SIZE - 1) & ~(CRYPTPROTECTMEMORY_BLOCK_SIZE - 1);

		/// <summary>
		/// Computed on first use under a lock, so concurrent callers share one result; on
		/// non-Windows systems the value is an empty string.
		/// </summary>
		public static Lazy<string> PipeName = new Lazy<string>(GetDefaultPipeName, LazyThreadSafetyMode.ExecutionAndPublication);

		private static string GetDefaultPipeName()
		{
			if (!ArgumentValidator.IsWindows)
				return string.Empty;

			string accountIdentifier = GetAccountIdentifier();
			string installationHash = GetInstallationHash();
			return string.Format(PipeNameFormat, accountIdentifier, installationHash);
		}

		private static string GetInstallationHash()
		{
			var hash = ByteSegment<byte>.Empty;
			var protectedSalt = ByteSegment<byte>.Empty;
			try
			{
				// A rented array may be longer than asked for, so the segment is cut to BufferSize
				// and cleared, which leaves zero padding after the magic bytes.
				protectedSalt = ArrayExtensions.AsSpan(ArrayPool<byte>.Shared.Rent(BufferSize), 0, BufferSize);
				ArrayFactory.Clear(protectedSalt);
				MagicBytes.CopyTo(protectedSalt);

				// Pinned so the garbage collector cannot move the buffer while native code
				// encrypts it in place; the pin is freed even if the call throws.
				var pinned = (PinnedBuffer)protectedSalt;
				try
				{
					CryptProtectMemory(pinned.GetPointer(), (uint)pinned.Length, CRYPTPROTECTMEMORY_CROSS_PROCESS);
				}
				finally
				{
					pinned.Free();
				}

				using (var algorithm = new HashingAlgorithm(HashingAlgorithmId.SHA256))
				using (var transform = algorithm.CreateTransform())
				{
					// The 4-byte length prefix is hashed first; with a 16-byte salt it holds 16,
					// and the 16 protected bytes follow.
					hash = ArrayExtensions.AsSpan(ArrayPool<byte>.Shared.Rent(4), 0, 4);

					// hash the length of the protected salt
					ByteArrayHelper.WriteUInt32(hash.Array, 0, protectedSalt.Count);
					transform.Process(hash.Array, 0, hash.Count);

					// continue hashing with the protected salt
					transform.Process(protectedSalt.Array, protectedSalt.Offset, protectedSalt.Count);

					// finish the transform
					return StringFormatter.ToHex(transform.GetHash());
				}
			}
			finally
			{
				// Arrays go back to the pool with clearing requested; the IsEmpty checks skip the
				// return when renting never happened.
				if (!protectedSalt.IsEmpty)
					ArrayPool<byte>.Shared.Return(protectedSalt.Array, true);
				if (!hash.IsEmpty)
					ArrayPool<byte>.Shared.Return(hash.Array, true);
			}
		}

		private static string GetAccountIdentifier()
		{
			string name;
			var bytes = ByteSegment<char>.Empty;
			try
			{
				uint len = 0;
				// The first call passes no buffer and only learns the required length.
				// ERROR_MORE_DATA means a second call with that many characters will work, and any
				// other error falls back to GetUserNameW.
				GetUserNameExW(8, null, ref len); // NameSamCompatible
				int err = Marshal.GetLastWin32Error();

				if (err == ERROR_MORE_DATA)
				{
					bytes = ArrayExtensions.AsSpan(ArrayPool<char>.Shared.Rent((int)len), 0, (int)len);
					byte succeeded = GetUserNameExW(8, bytes.Array, ref len);
					err = Marshal.GetLastWin32Error();
					if (succeeded == 0)
						throw new SshException(StringFormatter.Format(GetUserNameExErrorFormat, err));
					int pos = Array.IndexOf(bytes.Array, '@');
					// The name is cut at the first '@'; if there is none, the last counted
					// character, the terminating null, is dropped.
					var buffer = pos > -1 ? bytes.Slice(0, pos) : bytes.Slice(0, bytes.Count - 1);
					name = new string(buffer.Array, buffer.Offset, buffer.Count);
					return name;
				}

				name = GetPlainUserName();
				return name;
			}
			finally
			{
				if (!bytes.IsEmpty)
					ArrayPool<char>.Shared.Return(bytes.Array, true);
			}
		}

		[SecuritySafeCritical]
		private static string GetPlainUserName()
		{
			var bytes = ByteSegment<char>.Empty;
			try
			{
				uint len = 0;
				// This uses the same size-probe pattern, but here ERROR_INSUFFICIENT_BUFFER is the
				// expected code. The reported length counts the terminating null, which the
				// returned string leaves out.
				GetUserNameW(null, ref len);
				int err = Marshal.GetLastWin32Error();
				if (err == ERROR_INSUFFICIENT_BUFFER)
				{
					bytes = ArrayExtensions.AsSpan(ArrayPool<char>.Shared.Rent((int)len), 0, (int)len);
					if (GetUserNameW(bytes.Array, ref len) == 0)
					{
						err = Marshal.GetLastWin32Error();
						throw new SshException(StringFormatter.Format(GetUserNameErrorFormat, err));
					}

					return new string(bytes.Array, bytes.Offset, bytes.Count - 1);
				}

				throw new SshException(StringFormatter.Format(GetUserNameErrorFormat, err));
			}
			finally
			{
				if (!bytes.IsEmpty)
					ArrayPool<char>.Shared.Return(bytes.Array, true);
			}
		}
	}

	public void Close()
	{
		// The field is cleared before closing, so a repeated Close on this instance does nothing.
		var pipe = _pipe;
		_pipe = null;
		pipe?.Close();
	}

	public int Write(ByteSegment<byte> bytes)
	{
		// Stream.Write writes every byte or throws, so the full count is returned.
		_pipe.Write(bytes.Array, bytes.Offset, bytes.Count);
		return bytes.Count;
	}

	public int Read(ByteSegment<byte> bytes)
	{
		// This may return fewer bytes than requested, and zero once the pipe has ended.
		return _pipe.Read(bytes.Array, bytes.Offset, bytes.Count);
	}

	public void Dispose() => Close();
}
