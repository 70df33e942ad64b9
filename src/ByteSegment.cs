using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A view onto a range of an array; copying the view never copies the items.
/// A null array gives an empty view.
/// </summary>
internal readonly struct ByteSegment<T> : IEquatable<ByteSegment<T>>, IEnumerable<T>
{
    public static readonly ByteSegment<T> Empty = default;

    public static readonly ByteSegment<T> otr = default;

    private readonly T[] _array;
    private readonly int _offset;
    private readonly int _count;

    public ByteSegment(T[] array)
    {
        _array = array;
        _offset = 0;
        _count = array == null ? 0 : array.Length;
    }

    public ByteSegment(T[] array, int offset)
        : this(array, offset, array == null ? 0 : array.Length - offset)
    {
    }

    public ByteSegment(T[] array, int offset, int count)
    {
        if (array == null)
        {
            if (offset != 0 || count != 0) throw new ArgumentNullException(nameof(array));
        }
        else if (offset < 0 || count < 0 || offset > array.Length - count)
        {
            throw new ArgumentOutOfRangeException(offset < 0 || offset > array.Length ? nameof(offset) : nameof(count));
        }

        _array = array;
        _offset = offset;
        _count = count;
    }

    public T[] Array => _array;

    public T[] ots => _array;

    public int Offset => _offset;

    public int ott => _offset;

    public int Count => _count;

    public int Length => _count;

    public int otu => _count;

    public int ylo => _count;

    public bool IsEmpty => _count == 0;

    public bool otz => _count == 0;

    /// <summary>
    /// True when the view stands on no array at all.
    /// </summary>
    public bool IsNull => _array == null;

    /// <summary>
    /// True when the view holds at least one item.
    /// </summary>
    public bool IsValid => _array != null && _count > 0;

    /// <summary>
    /// True when the view stands on one backing array.
    /// </summary>
    public bool IsContiguous => true;

    public bool otw => _array != null;

    /// <summary>
    /// True when the view is made of nested views; a view over one array never is.
    /// </summary>
    public bool otv => false;

    /// <summary>
    /// The contiguous parts of the view, in order; an empty view has none.
    /// </summary>
    public IEnumerable<ByteSegment<T>> Segments
    {
        get
        {
            if (_count != 0) yield return this;
        }
    }

    public IEnumerable<ByteSegment<T>> otx => Segments;

    public T this[int index]
    {
        get
        {
            if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
            return _array[_offset + index];
        }
        set
        {
            if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
            _array[_offset + index] = value;
        }
    }

    /// <summary>
    /// The backing array itself, not a copy; the view's offset is not applied.
    /// </summary>
    public T[] GetArray() => _array;

    public ArraySegment<T> GetSegment() => _array == null ? default : new ArraySegment<T>(_array, _offset, _count);

    /// <summary>
    /// A view of the items from <paramref name="start"/> to the end.
    /// </summary>
    public ByteSegment<T> Slice(int start)
    {
        if ((uint)start > (uint)_count) throw new ArgumentOutOfRangeException(nameof(start));
        return new ByteSegment<T>(_array, _offset + start, _count - start);
    }

    public ByteSegment<T> Slice(int start, int length)
    {
        if ((uint)start > (uint)_count || (uint)length > (uint)(_count - start)) throw new ArgumentOutOfRangeException(nameof(start));
        return new ByteSegment<T>(_array, _offset + start, length);
    }

    public ByteSegment<T> ogc(int start) => Slice(start);

    /// <summary>
    /// A view without the first <paramref name="count"/> items.
    /// </summary>
    public ByteSegment<T> Skip(int count) => Slice(count);

    public ByteSegment<T> ogd(int start, int length) => Slice(start, length);

    /// <summary>
    /// Copies the items into a new array.
    /// </summary>
    public T[] ToArray()
    {
        if (_count == 0) return System.Array.Empty<T>();
        T[] result = new T[_count];
        System.Array.Copy(_array, _offset, result, 0, _count);
        return result;
    }

    public T[] ogf() => ToArray();

    public T[] ogg() => ToArray();

    /// <summary>
    /// The only item of a one-item view.
    /// </summary>
    public T ogp()
    {
        if (_count != 1) throw new InvalidOperationException("The view does not hold exactly one item.");
        return _array[_offset];
    }

    /// <summary>
    /// A view onto a fresh copy of the items, no longer tied to the original array.
    /// </summary>
    public ByteSegment<T> ofz() => new ByteSegment<T>(ToArray());

    public ByteSegment<T> Copy() => new ByteSegment<T>(ToArray());

    /// <summary>
    /// Copies the items to the start of <paramref name="destination"/>, which must be large enough.
    /// </summary>
    public void CopyTo(ByteSegment<T> destination)
    {
        if (destination._count < _count) throw new ArgumentException("The destination is too short.", nameof(destination));
        if (_count == 0) return;
        System.Array.Copy(_array, _offset, destination._array, destination._offset, _count);
    }

    public void ogh(ByteSegment<T> destination) => CopyTo(destination);

    public ReadOnlyViewCursor GetEnumerator() => new ReadOnlyViewCursor(this);

    public ReadOnlyViewCursor ogi() => new ReadOnlyViewCursor(this);

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static implicit operator ByteSegment<T>(T[] array) => new ByteSegment<T>(array);

    public static implicit operator ByteSegment<T>(ArraySegment<T> segment) => segment.Array == null ? default : new ByteSegment<T>(segment.Array, segment.Offset, segment.Count);

    public static implicit operator ArraySegment<T>(ByteSegment<T> segment) => segment.GetSegment();

    public static implicit operator Span<T>(ByteSegment<T> segment) => segment._array == null ? default : new Span<T>(segment._array, segment._offset, segment._count);

    public static implicit operator ReadOnlySpan<T>(ByteSegment<T> segment) => segment._array == null ? default : new ReadOnlySpan<T>(segment._array, segment._offset, segment._count);

    public bool Equals(ByteSegment<T> other) => _array == other._array && _offset == other._offset && _count == other._count;

    public override bool Equals(object obj) => obj is ByteSegment<T> other && Equals(other);

    public override int GetHashCode() => _array == null ? 0 : _array.GetHashCode() ^ (_offset * 31) ^ _count;

    public static bool operator ==(ByteSegment<T> left, ByteSegment<T> right) => left.Equals(right);

    public static bool operator !=(ByteSegment<T> left, ByteSegment<T> right) => !left.Equals(right);

    /// <summary>
    /// Walks the items of a view, first to last.
    /// </summary>
    public struct ReadOnlyViewCursor : IEnumerator<T>
    {
        private readonly ByteSegment<T> _segment;
        private int _index;

        public ReadOnlyViewCursor(ByteSegment<T> segment)
        {
            _segment = segment;
            _index = -1;
        }

        public T Current => _segment._array[_segment._offset + _index];

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            if (_index + 1 >= _segment._count) return false;
            _index++;
            return true;
        }

        public void Reset() => _index = -1;

        public void Dispose()
        {
        }
    }
}
