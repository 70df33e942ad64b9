/*
 * Builds the native PSS signature parameters for BCrypt calls, an algorithm-name pointer and a
 * salt size, and owns the unmanaged memory they use. DoMarshalFrom allocates a Unicode copy of the
 * hash algorithm name and places its pointer and _saltSize in a NativePssInfo. DoMarshalTo copies
 * that struct into a fresh unmanaged block and returns its address. Both are reached through
 * delegates wrapped by FuncUtils.Memoize. Dispose frees the name and the block, after which the
 * pointers handed out must not be used.
 */
using System;
using System.Runtime.InteropServices;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

internal class PssSignatureMarshaler : IDisposable {
	private readonly SignatureHashAlgorithm _hashingAlgorithm;

	private readonly int _saltSize;

	private readonly Func<BCryptNative.NativePssInfo> _marshalFromInfo;

	private readonly Func<IntPtr> _marshalToInfo;

	private bool _isDisposed;

	private BCryptNative.SafeNativeHandle _hashingAlgorithmIdStrHandle;

	private BCryptNative.SafeNativeHandle _parametersHandle;

	public SignatureHashAlgorithm HashingAlgorithm {
		get {
			ThrowIfDisposed();
			return _hashingAlgorithm;
		}
	}

	/// <summary>
	/// Unlike HashingAlgorithm, this getter does not call ThrowIfDisposed, so it still answers
	/// after Dispose.
	/// </summary>
	public int SaltSize => _saltSize;

	public PssSignatureMarshaler(SignatureHashAlgorithm hashingAlgorithm, int saltSize) {
		_hashingAlgorithm = hashingAlgorithm;
		_saltSize = saltSize;
		_marshalFromInfo = FuncUtils.Memoize(new Func<BCryptNative.NativePssInfo>(DoMarshalFrom));
		_marshalToInfo = FuncUtils.Memoize(new Func<IntPtr>(DoMarshalTo));
	}

	public void Dispose() {
		if (_isDisposed)
			return;
		_hashingAlgorithmIdStrHandle?.Dispose();
		_parametersHandle?.Dispose();
		_isDisposed = true;
	}

	public static implicit operator BCryptNative.NativePssInfo(PssSignatureMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		return managedInfo.GetManagedInfo();
	}

	public static implicit operator IntPtr(PssSignatureMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		return managedInfo.GetNativePointer();
	}

	public static implicit operator BCryptNative.SafeNativeHandle(PssSignatureMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		// This call forces the struct block to exist, so the returned handle is not null. The
		// caller gets the same handle that this object frees in Dispose.
		managedInfo.GetNativePointer();
		return managedInfo._parametersHandle;
	}

	public BCryptNative.NativePssInfo GetManagedInfo() {
		ThrowIfDisposed();
		return _marshalFromInfo();
	}

	public IntPtr GetNativePointer() {
		ThrowIfDisposed();
		return _marshalToInfo();
	}

	private BCryptNative.NativePssInfo DoMarshalFrom() {
		MarshalHashingAlgorithmIdStr();
		BCryptNative.NativePssInfo result = default(BCryptNative.NativePssInfo);
		result.HashingAlgorithmIdStr = _hashingAlgorithmIdStrHandle.DangerousGetHandle();
		result.SaltSize = _saltSize;
		return result;
	}

	private IntPtr DoMarshalTo() {
		BCryptNative.NativePssInfo info = _marshalFromInfo();
		_parametersHandle = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(Marshal.SizeOf(info)));
		// fDeleteOld is false because the block is freshly allocated and holds no earlier struct
		// to release.
		Marshal.StructureToPtr(info, _parametersHandle.DangerousGetHandle(), fDeleteOld: false);
		return _parametersHandle.DangerousGetHandle();
	}

	private void ThrowIfDisposed() {
		if (_isDisposed) {
			throw new ObjectDisposedException(GetType().FullName);
		}
	}

	private void MarshalHashingAlgorithmIdStr() {
		_hashingAlgorithmIdStrHandle = new BCryptNative.SafeNativeHandle(StringMarshal.AllocUnicode(HashingAlgorithm.ToString()));
	}
}
