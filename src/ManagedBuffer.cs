/*
 * Holds a typed value (string, byte array or int) and copies it into unmanaged memory on demand,
 * producing a NativeStruct with its kind, pointer and byte length. The struct is built once and
 * cached. The buffer owns that memory until Dispose, so returned structs are only usable while it
 * stays undisposed. ManagedBufferArray builds and later disposes a set of these.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
internal sealed class ManagedBuffer : IDisposable, IEquatable<ManagedBuffer>
{
  private BCryptNative.NativeStruct nativeStruct;
  private bool built;
  private bool disposed;
  private BCryptNative.SafeNativeHandle handle;
  private int length;
  private readonly BCryptNative.BufferKind kind;
  private readonly object value;

  public ManagedBuffer(BCryptNative.BufferKind kind, object value)
  {
    this.kind = kind;
    this.disposed = false;
    this.length = 0;
    this.built = false;
    this.handle = null;
    this.value = value;
  }

  public BCryptNative.BufferKind Kind
  {
    get
    {
      this.CheckDisposed();
      return this.kind;
    }
  }

  public object Value
  {
    get
    {
      this.CheckDisposed();
      return this.value;
    }
  }

  public bool Equals(ManagedBuffer other)
  {
    // The class declares no == operator, so this is reference identity, consistent with the
    // inherited GetHashCode.
    return other != null && this == other;
  }

  public override bool Equals(object obj)
  {
    return obj != null && this == obj;
  }

  public override int GetHashCode() => base.GetHashCode();

  internal BCryptNative.NativeStruct BuildNativeStruct()
  {
    this.CheckDisposed();
    // Later calls return the cached struct without allocating again, so every caller sees the same
    // pointer.
    if (this.built)
      return this.nativeStruct;
    this.nativeStruct.rbk = this.Kind;
    switch (this.Kind)
    {
      case BCryptNative.BufferKind.pml:
      case BCryptNative.BufferKind.pnc:
        // A null Value fails here with a NullReferenceException before anything is allocated.
        this.SetString(this.Value.ToString());
        break;
      case BCryptNative.BufferKind.pmm:
      case BCryptNative.BufferKind.pmn:
      case BCryptNative.BufferKind.pmo:
      case BCryptNative.BufferKind.pmp:
      case BCryptNative.BufferKind.pmq:
        // A Value that is not a byte array becomes null here and then fails in SetBytes on
        // data.Length.
        this.SetBytes(this.Value as byte[]);
        break;
      case BCryptNative.BufferKind.pms:
        // This is an unboxing cast, so Value must be a boxed int or an InvalidCastException is
        // thrown.
        this.SetInt((int) this.Value);
        break;
      default:
        // Unknown kinds throw before any memory is allocated, so built stays false and Dispose
        // frees nothing.
        throw new ArgumentOutOfRangeException();
    }
    this.nativeStruct.rbl = this.handle.DangerousGetHandle();
    this.nativeStruct.rbj = this.length;
    this.built = true;
    return this.nativeStruct;
  }

  private void CheckDisposed()
  {
    if (this.disposed)
      throw new ObjectDisposedException(typeof (ManagedBuffer).FullName);
  }

  /// <summary>
  /// BitConverter uses the machine's byte order; on a little-endian machine 1 becomes 01 00 00 00,
  /// length 4.
  /// </summary>
  private void SetInt(int number) => this.SetBytes(BitConverter.GetBytes(number));

  private void SetBytes(byte[] data)
  {
    this.handle = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(data.Length));
    Marshal.Copy(data, 0, this.handle.DangerousGetHandle(), data.Length);
    this.length = data.Length;
  }

  private void SetString(string text)
  {
    this.handle = new BCryptNative.SafeNativeHandle(StringMarshal.AllocUnicode(text));
    // The length is the UTF-16 byte count plus two bytes for one null character: "abc" gives 6 + 2
    // = 8.
    this.length = System.Text.Encoding.Unicode.GetByteCount(text) + 2;
  }

  /// <summary>
  /// Converting builds and caches the struct, so the conversion allocates unmanaged memory on its
  /// first use.
  /// </summary>
  public static implicit operator BCryptNative.NativeStruct(ManagedBuffer managedBuffer)
  {
    return managedBuffer.BuildNativeStruct();
  }

  public void Dispose()
  {
    if (this.disposed)
      return;
    // The handle exists only after a build; freeing it invalidates the pointer in any struct
    // handed out earlier.
    if (this.built)
      this.handle.Dispose();
    this.disposed = true;
  }
}
