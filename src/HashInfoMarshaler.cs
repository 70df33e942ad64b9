/*
 * Builds the native form of a hash-algorithm-plus-label parameter block for BCrypt calls and owns
 * the unmanaged memory behind it. DoMarshalFrom allocates a Unicode copy of the algorithm name and
 * a copy of the label, then fills a NativeHashInfo with their raw pointers. DoMarshalTo copies
 * that struct into its own unmanaged block. Both steps are reached only through delegates wrapped
 * by FuncUtils.Memoize. The pointers handed out stay valid only until Dispose frees all three
 * handles.
 */
using System;
using System.Runtime.InteropServices;
using Rebex.Security.Cryptography;
using Rebex.Utils.Functional;

internal sealed class HashInfoMarshaler : IDisposable {
	private readonly HashingAlgorithmId _hashingAlgorithm;

	private readonly byte[] _label;

	private readonly Func<BCryptNative.NativeHashInfo> _marshalFromDelegate;

	private readonly Func<IntPtr> _marshalToDelegate;

	private bool _isDisposed;

	private BCryptNative.SafeNativeHandle _hashingAlgorithmIdStrHandle;

	private BCryptNative.SafeNativeHandle _labelHandle;

	private BCryptNative.SafeNativeHandle _parametersHandle;

	public HashingAlgorithmId HashingAlgorithm {
		get {
			ThrowIfDisposed();
			return _hashingAlgorithm;
		}
	}

	public byte[] Label {
		get {
			ThrowIfDisposed();
			return _label;
		}
	}

	public HashInfoMarshaler(HashingAlgorithmId hashingAlgorithm, byte[] label) {
		_hashingAlgorithm = hashingAlgorithm;
		// A null label is stored as an empty array, so every later read of Label.Length works
		// without a null check.
		_label = ((label != null) ? label : new byte[0]);
		_marshalFromDelegate = FuncUtils.Memoize(new Func<BCryptNative.NativeHashInfo>(DoMarshalFrom));
		_marshalToDelegate = FuncUtils.Memoize(new Func<IntPtr>(DoMarshalTo));
	}

	public HashInfoMarshaler(HashingAlgorithmId hashingAlgorithm)
		: this(hashingAlgorithm, new byte[0]) {
	}

	public void Dispose() {
		if (_isDisposed)
			return;
		_hashingAlgorithmIdStrHandle?.Dispose();
		_labelHandle?.Dispose();
		_parametersHandle?.Dispose();
		_isDisposed = true;
	}

	public BCryptNative.NativeHashInfo GetManagedInfo() {
		ThrowIfDisposed();
		return _marshalFromDelegate();
	}

	public static implicit operator BCryptNative.NativeHashInfo(HashInfoMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		return managedInfo.GetManagedInfo();
	}

	public static implicit operator IntPtr(HashInfoMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		return managedInfo.GetNativePointer();
	}

	public static implicit operator BCryptNative.SafeNativeHandle(HashInfoMarshaler managedInfo) {
		if (managedInfo == null) {
			throw new ArgumentNullException("managedInfo");
		}
		// This call is made for its side effect: it makes sure _parametersHandle has been created
		// before that handle is returned.
		managedInfo.GetNativePointer();
		return managedInfo._parametersHandle;
	}

	public IntPtr GetNativePointer() {
		ThrowIfDisposed();
		return _marshalToDelegate();
	}

	private BCryptNative.NativeHashInfo DoMarshalFrom() {
		BCryptNative.NativeHashInfo result = default(BCryptNative.NativeHashInfo);
		MarshalHashingAlgorithmIdStr();
		MarshalLabel();
		result.hashName = _hashingAlgorithmIdStrHandle.DangerousGetHandle();
		result.Label = _labelHandle.DangerousGetHandle();
		result.LabelByteCount = Label.Length;
		return result;
	}

	private IntPtr DoMarshalTo() {
		BCryptNative.NativeHashInfo info = _marshalFromDelegate();
		_parametersHandle = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(Marshal.SizeOf(info)));
		// The block was just allocated and holds no earlier struct, so fDeleteOld has nothing to
		// free. The copied struct carries raw pointers into the name and label handles, so the
		// block is only meaningful while those handles live.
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

	private void MarshalLabel() {
		// An empty label becomes a zero pointer with LabelByteCount 0. A 3-byte label gets a
		// 3-byte unmanaged buffer holding a copy of the bytes, and LabelByteCount 3.
		if (Label.Length == 0) {
			_labelHandle = new BCryptNative.SafeNativeHandle(IntPtr.Zero);
			return;
		}
		_labelHandle = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(Label.Length));
		Marshal.Copy(Label, 0, _labelHandle.DangerousGetHandle(), Label.Length);
	}
}
