/*
 * Hands out reusable PacketWriter objects from a delegate-backed pool and takes them back, also
 * acting as a BigEndianReaderPool whose readers are those same writers. Rent(data) loads a rented
 * writer with the given bytes, and a writer built here returns itself to its owning pool on
 * Dispose after Reset clears it. The shared instance is picked once by the static constructor from
 * FeatureFlags2.AllowLegacyVersions.
 */
using System;

// ReSharper disable once CheckNamespace
internal class BufferPool2 : BigEndianReaderPool, IDisposable
{
    private readonly Continuation<PacketWriter> pool;
    private static readonly BufferPool2 shared;

    public static BigEndianReaderPool Shared => BufferPool2.shared;

    public static BufferPool2 SharedPool => BufferPool2.shared;

    public virtual void Return(PacketWriter writer)
    {
        // A null writer is ignored instead of being handed to the pool.
        if ((writer == null ? 0 : 1) == 0) return;
        pool.Return(writer);
    }

    public virtual PacketWriter Rent() => pool.Rent();

    public virtual PacketWriter Rent(ByteSegment<byte> data)
    {
        var writer = pool.Rent();
        writer.SetContent(data);
        return writer;
    }

    /// <summary>
    /// The cast means only PacketWriter instances can come back through the reader interface; any
    /// other reader type throws InvalidCastException.
    /// </summary>
    void BigEndianReaderPool.Return(IBinaryReader reader) => Return((PacketWriter)reader);

    IBinaryReader BigEndianReaderPool.Rent(ByteSegment<byte> data) => Rent(data);

    public void Dispose()
    {
        if (pool == null) return;
        pool.Dispose();
    }

    static BufferPool2()
    {
        if (!FeatureFlags2.AllowLegacyVersions)
            shared = new DefaultMessageFactory();
        else
            shared = new BufferPool2();
    }

    public BufferPool2()
    {
        pool = new DelegatePool<PacketWriter>(100, new Func<PacketWriter>(CreateWriter));
    }

    private PacketWriter CreateWriter() => new BufferPool2.PooledBuffer(this);

    private class PooledBuffer : PacketWriter
    {
        private readonly BufferPool2 owner;

        public PooledBuffer(BufferPool2 pool) : base(ByteSegment<byte>.Empty)
        {
            owner = pool;
        }

        public override void Dispose()
        {
            Reset();
            owner.Return(this);
        }
    }
}
