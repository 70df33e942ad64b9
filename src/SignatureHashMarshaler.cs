/*
 * Builds the native signature parameters for BCrypt calls, a struct holding only a pointer to the
 * hash algorithm name, and owns the unmanaged memory involved. DoMarshalFrom allocates a Unicode
 * copy of the name and stores its pointer in a NativeSignatureInfo. DoMarshalTo copies that struct
 * into a new unmanaged block. GetManagedInfo, GetNativePointer and the implicit conversions all
 * check for disposal and reach the work through FuncUtils.Memoize delegates. Dispose frees both
 * handles.
 */
using System;
using System.Runtime.InteropServices;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

internal class SignatureHashMarshaler : IDisposable {
	private readonly SignatureHashAlgorithm _hashingAlgorithm;

	private readonly Func<BCryptNative.NativeSignatureInfo> _marshalFromInfo;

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

	public SignatureHashMarshaler(SignatureHashAlgorithm hashingAlgorithm) {
		_hashingAlgorithm = hashingAlgorithm;
		_marshalFromInfo = FuncUtils.Memoize(new Func<BCryptNative.NativeSignatureInfo>(DoMarshalFrom));
		_marshalToInfo = FuncUtils.Memoize(new Func<IntPtr>(DoMarshalTo));
	}

	public void Dispose() {
		if (_isDisposed)
			return;
		_hashingAlgorithmIdStrHandle?.Dispose();
		_parametersHandle?.Dispose();
		_isDisposed = true;
	}

	public static implicit operator BCryptNative.NativeSignatureInfo(SignatureHashMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		return managedInfo.GetManagedInfo();
	}

	public static implicit operator IntPtr(SignatureHashMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		return managedInfo.GetNativePointer();
	}

	public static implicit operator BCryptNative.SafeNativeHandle(SignatureHashMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		// This call is made only so that _parametersHandle gets created. The returned handle stays
		// owned by this object and is freed by its Dispose.
		managedInfo.GetNativePointer();
		return managedInfo._parametersHandle;
	}

	public BCryptNative.NativeSignatureInfo GetManagedInfo() {
		ThrowIfDisposed();
		return _marshalFromInfo();
	}

	public IntPtr GetNativePointer() {
		ThrowIfDisposed();
		return _marshalToInfo();
	}

	private BCryptNative.NativeSignatureInfo DoMarshalFrom() {
		MarshalHashingAlgorithmIdStr();
		BCryptNative.NativeSignatureInfo result = default(BCryptNative.NativeSignatureInfo);
		result.HashingAlgorithmIdStr = _hashingAlgorithmIdStrHandle.DangerousGetHandle();
		return result;
	}

	private IntPtr DoMarshalTo() {
		BCryptNative.NativeSignatureInfo info = _marshalFromInfo();
		_parametersHandle = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(Marshal.SizeOf(info)));
		// The struct is copied by value into the new block, but its HashingAlgorithmIdStr field
		// still points at the string buffer. Both handles must therefore outlive any native use of
		// the returned address.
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
