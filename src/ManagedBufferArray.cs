/*
 * Packs a span of ManagedBuffers into one unmanaged array of NativeStructs and returns a
 * BCryptBufferSet header holding the count and a pointer to that array. The array is built once
 * and then cached. Disposing frees the array and every contained buffer, so the array takes
 * ownership of them.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
internal sealed class ManagedBufferArray : IDisposable
{
  /// <summary>
  /// This shared header with zero count and a null pointer is reused for every empty array.
  /// </summary>
  private static BCryptNative.BCryptBufferSet emptyBufferSet = new BCryptNative.BCryptBufferSet()
  {
    pia = 0,
    pib = IntPtr.Zero
  };
  private bool built;
  private BCryptNative.BCryptBufferSet bufferSet;
  [SensitiveData]
  private Memory<ManagedBuffer> buffers;
  private BCryptNative.SafeNativeHandle handle;
  private bool disposed;

  public ManagedBufferArray(Memory<ManagedBuffer> buffers)
  {
    this.buffers = buffers;
    this.disposed = false;
  }

  public ManagedBufferArray()
    : this(Memory<ManagedBuffer>.Empty)
  {
  }

  public static BCryptNative.BCryptBufferSet DefaultStruct => ManagedBufferArray.emptyBufferSet;

  public BCryptNative.BCryptBufferSet BuildNativeArray()
  {
    if (this.disposed)
      throw new ObjectDisposedException(typeof (ManagedBuffer).FullName);
    if (this.built)
      return this.bufferSet;
    this.bufferSet.phz = 0U;
    Span<ManagedBuffer> span = this.buffers.Span;
    int length = span.Length;
    // An empty array allocates nothing and leaves handle null, which Dispose checks for.
    if (length == 0)
    {
      this.built = true;
      return ManagedBufferArray.emptyBufferSet;
    }
    this.bufferSet.pia = length;
    // If each struct took 16 bytes, three buffers would need 48 bytes, with elements at offsets 0,
    // 16 and 32.
    int num = Marshal.SizeOf<BCryptNative.NativeStruct>();
    this.handle = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(num * length));
    IntPtr dangerousGetHandle = this.handle.DangerousGetHandle();
    this.bufferSet.pib = dangerousGetHandle;
    IntPtr ptr = dangerousGetHandle;
    for (int Index = 0; Index < span.Length; ++Index)
    {
      // Each buffer is built here; fDeleteOld is false because the target memory is freshly
      // allocated.
      Marshal.StructureToPtr<BCryptNative.NativeStruct>(span[Index].BuildNativeStruct(), ptr, false);
      ptr = new IntPtr(ptr.ToInt64() + (long) num);
    }
    this.built = true;
    return this.bufferSet;
  }

  public void Dispose()
  {
    if (this.disposed)
      return;
    // Buffers are disposed only if the array was built; otherwise they stay with the caller.
    if (this.built)
    {
      Span<ManagedBuffer> span = this.buffers.Span;
      for (int Index = 0; Index < span.Length; ++Index)
        span[Index].Dispose();
      if (this.handle != null)
        this.handle.Dispose();
    }
    this.disposed = true;
  }
}
