using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>
/// Provides a list structure whose storage is rented from an allocator.
/// </summary>
/// <remarks>The storage grows as items are added, to a minimum capacity of 8.
/// <para>The allocator supplies the storage and takes it back when the list grows or is released.</para></remarks>
internal struct LightList<T, TAllocator>
    : IList<T>
    where TAllocator : struct, IArrayAllocator<T>
{
    private const string UninitializedText = "LightList is uninitialized (default instance of a struct).";
    private const string InvalidRangeText = "Invalid range in LightList.";
    private const string OwnershipErrorText =
        "Cannot grow storage due to the 'shared' ownership of the current storage.";

    private T[] _innerSpan;

    private int _capacity;
    private int _count;

    private ByteKind _spanOwnershipType;
    private bool _isInitialized;

    /// <summary>
    /// Initializes a new instance of the LightList object.
    /// </summary>
    /// <param name="capacity">The capacity of the list.</param>
    public LightList(int capacity)
    {
        if (capacity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        // A capacity of -1 is below any valid request, including 0, so EnsureCapacity always rents
        // storage here. A list built with capacity 0 therefore still holds an array of at least 8.
        _capacity = -1;
        _count = 0;
        _innerSpan = null;
        _spanOwnershipType = ByteKind.Exclusive;
        _isInitialized = true;
        EnsureCapacity(capacity);
    }

    /// <summary>
    /// Initializes a new instance of the LightList object.
    /// </summary>
    /// <param name="sourceData">The source data used to seed the list.</param>
    /// <param name="ownership">The state of the <paramref name="sourceData"/> memory ownership.</param>
    public LightList(
        ByteSegment<T> sourceData,
        ByteKind ownership = ByteKind.Borrowed)
    {
        // The caller's array becomes the storage itself, and no copy is made. The count starts at
        // 0, so the seeded contents are not counted as items until they are overwritten by adds.
        _innerSpan = sourceData.GetArray();
        _capacity = _innerSpan.Length;
        _count = 0;
        _spanOwnershipType = ownership;
        _isInitialized = true;
    }

    /// <summary>
    /// This adopts the array as already full (count equals length) and owned exclusively. Slice
    /// uses it to wrap a freshly copied array.
    /// </summary>
    private LightList(T[] outerMemory)
    {
        _innerSpan = outerMemory;
        _capacity = outerMemory.Length;
        _count = outerMemory.Length;
        _spanOwnershipType = ByteKind.Exclusive;
        _isInitialized = true;
    }

    /// <summary>
    /// Gets the current capacity of the list.
    /// </summary>
    public int Capacity => _capacity;

    /// <summary>
    /// Gets the number of items currently in the list.
    /// </summary>
    public int Count => _count;

    public bool IsInitialized => _isInitialized;

    /// <summary>
    /// Gets the current ownership state of the memory used by this list.
    /// </summary>
    public ByteKind Ownership => _spanOwnershipType;

    /// <summary>
    /// Gets or sets the item at the specified zero-based index.
    /// </summary>
    /// <param name="index">The zero-based index of the item to retrieve or insert.</param>
    public T this[int index]
    {
        get
        {
            ValidateIndexRange(index);
            return _innerSpan[index];
        }

        set
        {
            ValidateIndexRange(index);
            _innerSpan[index] = value;
        }
    }

    /// <summary>
    /// Adds an item to the list.
    /// </summary>
    /// <param name="item">The item.</param>
    public void AddItem(T item)
    {
        EnsureSpace();
        // The post-increment writes at the old count, which is the first free slot.
        _innerSpan[_count++] = item;
    }

    /// <summary>
    /// Adds a range of items to the list.
    /// </summary>
    /// <param name="items">The range of items to add.</param>
    public void AddRange(IEnumerable<T> items)
    {
        if (items == null)
        {
            throw new ArgumentNullException(nameof(items));
        }

        foreach (var item in items)
        {
            AddItem(item);
        }
    }

    /// <summary>
    /// Adds the specified segment items.
    /// </summary>
    /// <param name="span">The segment.</param>
    public void AddSegment(ByteSegment<T> span)
    {
        // A null-array segment is rejected. The reported parameter name is "items", not the name
        // of this parameter.
        if (span == (ByteSegment<T>)(T[])null)
        {
            throw new ArgumentNullException("items");
        }

        // All of the needed space is reserved at once, so the segment is copied with a single call
        // rather than item by item.
        int newCount = _count + span.Length;
        EnsureCapacity(newCount);
        span.CopyTo(ArrayExtensions.AsSpan(_innerSpan, _count));
        _count += span.Length;
    }

    /// <summary>
    /// Performs a binary search in the list and return the index of the item if found.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>The zero-based index of the item if found, else a negative number.</returns>
    public int BinarySearch(T item)
    {
        return BinarySearchRange(0, _count, item, null);
    }

    /// <summary>
    /// Performs a binary search in the list and return the index of the item if found.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="comparer">The comparer used to compare items with.</param>
    /// <returns>The zero-based index of the item if found, else a negative number.</returns>
    public int BinarySearch(T item, IComparer<T> comparer)
    {
        return BinarySearchRange(0, _count, item, comparer);
    }

    /// <summary>
    /// Performs a binary search in the list and return the index of the item if found.
    /// </summary>
    /// <param name="index">The index of the start of the range.</param>
    /// <param name="count">The count of items to search in.</param>
    /// <param name="item">The item.</param>
    /// <param name="comparer">The comparer used to compare items with.</param>
    /// <returns>The zero-based index of the item if found, else a negative number.</returns>
    public int BinarySearchRange(int index, int count, T item, IComparer<T> comparer)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (index + count > _count)
        {
            throw new ArgumentException(InvalidRangeText);
        }

        // A null comparer falls back to the default ordering. The range must already be sorted
        // under that same ordering, or the result is undefined.
        var cptr = comparer ?? Comparer<T>.Default;
        // A negative result is the bitwise complement of the index where the item would be
        // inserted, following Array.BinarySearch.
        return Array.BinarySearch(_innerSpan, index, count, item, cptr);
    }

    /// <summary>
    /// Clears all the items in the list, and resets the count to zero.
    /// </summary>
    /// <remarks>The capacity is left intact.</remarks>
    public void Clear()
    {
        // The whole array is cleared, not just the counted items, so no references linger in
        // unused slots. The array itself is kept.
        Array.Clear(_innerSpan, 0, _innerSpan.Length);
        _count = 0;
    }

    /// <summary>
    /// Determines whether the specified item is in the list.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>
    ///   <c>true</c> if the specified item is found; otherwise, <c>false</c>.
    /// </returns>
    public bool Contains(T item)
    {
        return Array.IndexOf(_innerSpan, item, 0, _count) > -1;
    }

    /// <summary>
    /// Copies the items of the LightList to the destination array.
    /// </summary>
    /// <param name="array">The destination array.</param>
    public void CopyTo(T[] array)
    {
        CopyTo(array, 0);
    }

    /// <summary>
    /// Copies the items of the LightList to the destination array.
    /// </summary>
    /// <param name="array">The destination array.</param>
    /// <param name="arrayIndex">The zero-based starting index to place the destination items at.</param>
    public void CopyTo(T[] array, int arrayIndex)
    {
        CopyRange(0, array, arrayIndex, _count);
    }

    /// <summary>
    /// Copies a range of items of the LightList to the destination array.
    /// </summary>
    /// <param name="index">The zero-based index of the start of the range.</param>
    /// <param name="array">The destination array.</param>
    /// <param name="arrayIndex">The zero-based starting index to place the destination items at.</param>
    /// <param name="count">The amount of items to copy.</param>
    public void CopyRange(int index, T[] array, int arrayIndex, int count)
    {
        if (array == null)
        {
            throw new ArgumentNullException(nameof(array));
        }

        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (arrayIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(arrayIndex));
        }

        // On an empty list any index passes this check; the index + count check below then allows
        // only a count of 0.
        if (index > _count - 1 && _count != 0)
        {
            throw new ArgumentException(nameof(index));
        }

        if (index + count > _count)
        {
            throw new ArgumentException("index + count");
        }

        Array.Copy(_innerSpan, index, array, arrayIndex, count);
    }

    /// <summary>
    /// Increase the capacity of this list if its capacity is less than the <paramref name="capacity"/>
    /// </summary>
    /// <param name="capacity">The new capacity to grow to.</param>
    /// <returns>The new capacity after calling this method.</returns>
    public int EnsureCapacity(int capacity)
    {
        // The storage never shrinks. A request at or below the current capacity leaves the storage
        // unchanged.
        if (_capacity < capacity)
        {
            GrowInternalSpan(capacity);
        }

        return _capacity;
    }

    /// <summary>
    /// Gets an enumerator for iterating the LightList items.
    /// </summary>
    /// <returns>The enumerator.</returns>
    public Enumerator2 GetStructEnumerator() => new Enumerator2(_innerSpan, _count);

    /// <summary>
    /// Returns a new instance of a LightList object based on the source LightList's items.
    /// </summary>
    /// <param name="index">The zero-based starting index of the starting source item to copy.</param>
    /// <param name="count">The amount of items to copy.</param>
    /// <returns>A new list holding copies of the items.</returns>
    public LightList<T, TAllocator> Slice(int index, int count)
    {
        // Only the requested items are copied into a new array. The new list owns that copy
        // exclusively, so changes to it never reach this list.
        var mem = ArrayExtensions.AsSpan(_innerSpan, index, count);
        return new LightList<T, TAllocator>(mem.ToArray());
    }

    /// <summary>
    /// Gets the index of the supplied item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>The zero-based index of the found item; otherwise, -1.</returns>
    public int IndexOf(T item)
    {
        return IndexOf(item, 0);
    }

    /// <summary>
    /// Gets the index of the supplied item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="index">The zero-based index of the item to start the search from.</param>
    /// <returns>The zero-based index of the found item; otherwise, -1.</returns>
    public int IndexOf(T item, int index)
    {
        // The search runs from the index to the end of the items; a negative index gives a count
        // larger than the list.
        return IndexOfRange(item, index, _count - index);
    }

    /// <summary>
    /// Gets the index of the supplied item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="index">The zero-based index of the item to start the search from.</param>
    /// <param name="count">The amount of items to search through; starting at the zero-based <paramref name="index"/>.</param>
    /// <returns>The zero-based index of the found item; otherwise, -1.</returns>
    public int IndexOfRange(T item, int index, int count)
    {
        if (index + count > _count)
        {
            throw new ArgumentOutOfRangeException("index + count");
        }

        return Array.IndexOf(_innerSpan, item, index, count);
    }

    /// <summary>
    /// Inserts an item at the desired index.
    /// </summary>
    /// <param name="index">The zero-based index to insert the item at.</param>
    /// <param name="item">The item to insert.</param>
    /// <remarks>All subsequent items are pushed up.</remarks>
    public void Insert(int index, T item)
    {
        if (index < 0 || index > _count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (index == _count)
        {
            AddItem(item);
            return;
        }

        // Growth must happen before the shift, so the copy one slot to the right has room for the
        // last item.
        EnsureSpace();
        // Array.Copy handles overlapping source and destination within one array, so the shift to
        // the right is done in place.
        Array.Copy(_innerSpan, index, _innerSpan, index + 1, _count - index);
        _innerSpan[index] = item;
        _count++;
    }

    /// <summary>
    /// Inserts a range of items into the list.
    /// </summary>
    /// <param name="index">The zero-based index to start inserting the items at.</param>
    /// <param name="items">The items to insert.</param>
    public void InsertRange(int index, IEnumerable<T> items)
    {
        if (index < 0 || index > _count)
        {
            throw new ArgumentOutOfRangeException("index");
        }

        if (items == null)
        {
            throw new ArgumentNullException("collection");
        }

        // Counting the items first lets one capacity check and one shift cover the whole range.
        // The sequence is enumerated twice, once here and once in the loop below, so it must yield
        // the same items both times.
        var collectionCount = items.Count();
        if (collectionCount == 0)
        {
            return;
        }

        // Capacity is reserved before the shift so the moved tail fits. For example, with a count
        // of 5, 3 new items and an index of 2, items 2 to 4 move to 5 to 7.
        EnsureCapacity(_count + collectionCount);

        // This opens a gap of collectionCount slots at the index; the enumerator loop below fills
        // it.
        Array.Copy(_innerSpan, index, _innerSpan, index + collectionCount, _count - index);

        int i = index;
        using (var items1 = items.GetEnumerator())
        {
            while (items1.MoveNext())
            {
                var item = items1.Current;
                _innerSpan[i++] = item;
            }
        }

        _count += collectionCount;
    }

    /// <summary>
    /// Gets the last index position of the supplied item, starting from the end of the list.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>The zero-based index of the item found; otherwise, -1.</returns>
    /// <remarks>This scans in reverse, starting from the end of the list going back to the beginning.</remarks>
    public int LastIndexOf(T item)
    {
        // The scan starts at the last item and covers all of them. The Count check in
        // LastIndexOfRange handles the empty case before a -1 index could be rejected.
        return LastIndexOfRange(item, _count - 1, _count);
    }

    /// <summary>
    /// Gets the last index position of the supplied item, starting from the zero-based <paramref name="index"/>.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="index">The zero-based index to start the scan from.</param>
    /// <returns>The zero-based index of the item found; otherwise, -1.</returns>
    /// <remarks>This scans in reverse, starting from <paramref name="index"/> to the beginning of the list.</remarks>
    public int LastIndexOf(T item, int index)
    {
        // count is index + 1, so the scan runs from the index back to item 0.
        return LastIndexOfRange(item, index, index + 1);
    }

    /// <summary>
    /// Gets the last index position of the supplied item, starting from the zero-based <paramref name="index"/>,
    /// and continuing for <paramref name="count"/> items, as a range in the list.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="index">The zero-based index to start the scan from.</param>
    /// <param name="count">The amount of items to scan.</param>
    /// <returns>The zero-based index of the item found; otherwise, -1.</returns>
    /// <remarks>This scans in reverse, starting from <paramref name="index"/> to the beginning of the list.</remarks>
    public int LastIndexOfRange(T item, int index, int count)
    {
        // An empty list returns -1 before any argument is checked.
        if (Count == 0)
        {
            return -1;
        }

        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // A reverse scan of count items from index reaches index - count + 1, which must not drop
        // below 0.
        if (count > index + 1)
        {
            throw new ArgumentOutOfRangeException("count, index");
        }

        return Array.LastIndexOf(_innerSpan, item, index, count);
    }

    /// <summary>
    /// Removes an item from the list based on the item itself, and not the item's index.
    /// </summary>
    /// <param name="item">The item to remove.</param>
    /// <returns>
    ///   <c>true</c> if the item was removed; otherwise, <c>false</c>.
    /// </returns>
    public bool Remove(T item)
    {
        int index = IndexOf(item);
        if (index == -1)
        {
            return false;
        }

        RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Removes an item from the list at the specified zero-based index.
    /// </summary>
    /// <param name="index">The zero-based index to remove the item from.</param>
    public void RemoveAt(int index)
    {
        if (index < 0 || index > _count - 1)
        {
            throw new ArgumentOutOfRangeException("index");
        }

        // Removing the last item needs no shift; only the count drops.
        if (index == _count - 1)
        {
            _count--;
            return;
        }

        // Later items shift one slot left over the removed one. The old last slot keeps a stale
        // copy beyond the count.
        Array.Copy(_innerSpan, index + 1, _innerSpan, index, _count - index - 1);
        _count--;
    }

    /// <summary>
    /// Removes items from the list, from the beginning zero-based <paramref name="index"/>,
    /// and the specified <paramref name="count"/> of items.
    /// </summary>
    /// <param name="index">The zero-based starting index of the first item to remove.</param>
    /// <param name="count">The amount of items to remove.</param>
    public void RemoveRange(int index, int count)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException("index");
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException("count");
        }

        if (index + count > _count)
        {
            throw new ArgumentException(InvalidRangeText);
        }

        Array.Clear(_innerSpan, index, count);
        Array.Copy(_innerSpan, index + count, _innerSpan, index, _count - index - count);
        _count -= count;
    }

    /// <summary>
    /// Reverses the entire list.
    /// </summary>
    public void Reverse() => Array.Reverse(_innerSpan, 0, _count);

    /// <summary>
    /// Reverses a sub-range of items from the list.
    /// </summary>
    /// <param name="index">The zero-based index of the item to start the range at.</param>
    /// <param name="count">The amount of items to include in the range.</param>
    public void ReverseRange(int index, int count)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (index + count > _count)
        {
            throw new ArgumentException("index + count");
        }

        Array.Reverse(_innerSpan, index, count);
    }

    /// <summary>
    /// Sorts a range of the list using the supplied comparer.
    /// </summary>
    /// <param name="index">The zero-based index of the first item of the range.</param>
    /// <param name="count">The total amount of items to use for the sorting.</param>
    /// <param name="comparer">The comparer used when sorting.</param>
    public void SortRange(int index, int count, IComparer<T> comparer)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (index + count > _count)
        {
            throw new ArgumentException("index + count");
        }

        Array.Sort(_innerSpan, index, count, comparer);
    }

    /// <summary>
    /// Sorts the entire list using the supplied comparer.
    /// </summary>
    /// <param name="comparer">The comparer used when sorting.</param>
    public void Sort(IComparer<T> comparer) => Array.Sort(_innerSpan, 0, _count, comparer);

    /// <summary>
    /// Sorts the entire list based on IComparable.
    /// </summary>
    public void Sort() => Array.Sort(_innerSpan, 0, _count);

    public void TrimExcess()
    {
    }

    /// <summary>
    /// Returns the whole internal storage of the list as a segment.
    /// </summary>
    /// <returns>The storage contents.</returns>
    public ByteSegment<T> AsSpan() => (ByteSegment<T>)_innerSpan;

    /// <summary>
    /// Returns the whole internal storage of the list as a segment.
    /// </summary>
    /// <returns>The storage contents.</returns>
    public ByteSegment<T> AsReadOnlySpan() => (ByteSegment<T>)_innerSpan;

    /// <summary>
    /// Returns the items of the list as a segment, or an empty segment when there is no storage.
    /// </summary>
    /// <returns>The items of the list.</returns>
    public ByteSegment<T> GetSpan()
    {
        // A released or detached list has no array, so it returns an empty segment instead of
        // slicing null.
        if (_innerSpan != null)
        {
            return SpanRange(0, _count);
        }

        return ByteSegment<T>.Empty;
    }

    /// <summary>
    /// Returns the items of the list as a segment, or an empty segment when there is no storage.
    /// </summary>
    /// <returns>The items of the list.</returns>
    public ByteSegment<T> GetReadOnlySpan() => GetSpan();

    /// <summary>
    /// Hands the storage over to the caller and resets the list.
    /// </summary>
    /// <returns>The former storage of the list.</returns>
    public ByteSegment<T> DetachStorage()
    {
        // The caller takes over the array. The list is reset to empty with exclusive ownership, so
        // a later add rents fresh storage instead of touching the handed-over array.
        var storage = _innerSpan;
        _innerSpan = null;
        _capacity = 0;
        _count = 0;
        _spanOwnershipType = ByteKind.Exclusive;
        return (ByteSegment<T>)storage;
    }

    /// <summary>
    /// Returns the storage held by the list to its allocator.
    /// </summary>
    /// <returns><c>true</c> if the storage was released; <c>false</c> if it is shared.</returns>
    public bool Release()
    {
        // The array is captured before the fields are reset so it can still be returned to the
        // allocator afterwards. Shared storage is left untouched and the list keeps its items.
        var storage = _innerSpan;
        if (_spanOwnershipType == ByteKind.Shared)
        {
            return false;
        }

        _innerSpan = null;
        _count = 0;
        _capacity = 0;
        FreeInternalMemory(storage);
        return true;
    }

    /// <summary>
    /// Returns the items from <paramref name="start"/> to the end of the list, without copying them.
    /// </summary>
    /// <param name="start">The zero-based index of the first item.</param>
    /// <returns>The segment of items.</returns>
    public ByteSegment<T> SpanFrom(int start) =>
        ArrayExtensions.AsSpan(_innerSpan, start, _count - start);

    /// <summary>
    /// Returns a sub-range of the items between <paramref name="start"/> and <paramref name="length"/>,
    /// without copying them.
    /// </summary>
    /// <param name="start">The zero-based starting index of the first item of the range.</param>
    /// <param name="length">The amount of items in the range.</param>
    /// <returns>The segment of items.</returns>
    public ByteSegment<T> SpanRange(int start, int length)
    {
        // The check is against the count rather than the capacity, so the slots past the last item
        // are never exposed.
        if (start + length > _count)
        {
            throw new ArgumentException("offset + count");
        }

        return ArrayExtensions.AsSpan(_innerSpan, start, length);
    }

    /// <summary>
    /// Returns a copy of the complete internal items as a new array.
    /// </summary>
    /// <returns>The array of items.</returns>
    public T[] ToArray() => SpanRange(0, _count).ToArray();

    /// <summary>
    /// Returns a copy of the complete internal items as a new array,
    /// and releases the internal storage.
    /// </summary>
    /// <returns>The array of items.</returns>
    public T[] ToArrayAndRelease()
    {
        // The copy must be taken before Release, because Release nulls the storage and resets the
        // count.
        var items = ToArray();
        Release();
        return items;
    }

    /// <summary>
    /// Converts the internal contents of the list to a new list.
    /// </summary>
    /// <returns>The list of items.</returns>
    public List<T> ToList() => new List<T>(SpanRange(0, _count));

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string ToString() =>
        StringFormatter.Format("LightList<T, TAllocator> - Capacity: {0}, Count: {1}, InnerSpanOwnerShipType: {2}",
        Capacity, Count, Ownership);

    private void EnsureSpace()
    {
        if (_count == _capacity)
        {
            // Doubling keeps appends cheap over many adds. A capacity of 0 doubles to 0, which
            // GrowInternalSpan raises to 8; for example, a count of 8 grows to at least 16.
            GrowInternalSpan(_capacity << 1);
        }
    }

    /// <summary>
    /// Every growth path ends here, so shared storage is never replaced or handed to the allocator.
    /// The requested size is raised to at least 8, and the capacity becomes the length of the
    /// rented array, which may be larger than the request. Only the first _count items are carried
    /// over; the tail of the new array keeps whatever the allocator supplied.
    /// </summary>
    private void GrowInternalSpan(int capacity)
    {
        if (_spanOwnershipType == ByteKind.Shared)
        {
            throw new InvalidOperationException(OwnershipErrorText);
        }

        int newSize = Math.Max(capacity, 8);
        // Allocators are stateless structs, so a default instance stands for the allocator type
        // itself. The same holds in FreeInternalMemory.
        var allocator = default(TAllocator);
        T[] newArray = allocator.Rent(newSize).Array;
        if (_innerSpan != null && _count > 0)
        {
            Array.Copy(_innerSpan, newArray, _count);
            FreeInternalMemory(_innerSpan);
        }

        _innerSpan = newArray;
        _capacity = _innerSpan.Length;
    }

    private static void FreeInternalMemory(T[] innerSpan)
    {
        var allocator = default(TAllocator);
        allocator.Return(new BlockHandle<T>((ByteSegment<T>)innerSpan, innerSpan));
    }

    private void ValidateIndexRange(int index)
    {
        // Valid indices run from 0 to _count - 1. Slots beyond the count but inside the capacity
        // are rejected.
        if (index < 0 || index > _count - 1)
        {
            throw new IndexOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// The check exists only in DEBUG builds; release builds contain no call to it.
    /// </summary>
    [Conditional("DEBUG")]
    private void DebugIsInitialized()
    {
        if (_isInitialized != true)
        {
            throw new InvalidOperationException(UninitializedText);
        }
    }

    /// <summary>
    /// Provides the structure for enumerating through a <see cref="LightList{T, TAllocator}"/>.
    /// </summary>
    public struct Enumerator2 : IEnumerator<T>
    {
        [SensitiveData]
        private readonly T[] _items;
        [SensitiveData]
        private readonly int _count;

        private int _index;

        /// <summary>
        /// Initializes a new instance of the enumerator.
        /// </summary>
        /// <param name="items">The internal items.</param>
        /// <param name="count">The total count of items specified by the <paramref name="items"/> parameter.</param>
        public Enumerator2(T[] items, int count)
        {
            _items = items;
            _count = count;
            _index = -1;
        }

        /// <summary>
        /// Advances the enumerator to the next element of the collection.
        /// </summary>
        /// <returns>
        /// true if the enumerator was successfully advanced to the next element; false if the enumerator has passed the end of the collection.
        /// </returns>
        public bool MoveNext()
        {
            // The index starts at -1, so the first MoveNext lands on item 0. The array and count
            // are captured when the enumerator is created, so later adds are not seen.
            _index++;
            return _index < _count;
        }

        /// <summary>
        /// An enumerator cannot be rewound; a new one has to be taken from the list instead.
        /// </summary>
        public void Reset() => throw new NotSupportedException();

        /// <summary>
        /// Gets the element at the current position of the enumerator.
        /// </summary>
        public T Current => _items[_index];

        object IEnumerator.Current => Current;

        /// <summary>
        /// Empty method.
        /// </summary>
        public void Dispose()
        {
        }
    }

    int IList<T>.IndexOf(T item) => IndexOf(item);

    void IList<T>.Insert(int index, T item) => Insert(index, item);

    void IList<T>.RemoveAt(int index) => RemoveAt(index);

    T IList<T>.this[int index]
    {
        get => this[index];
        set => this[index] = value;
    }

    void ICollection<T>.Add(T item) => AddItem(item);

    void ICollection<T>.Clear() => Clear();

    bool ICollection<T>.Contains(T item) => Contains(item);

    void ICollection<T>.CopyTo(T[] array, int arrayIndex) => CopyTo(array, arrayIndex);

    bool ICollection<T>.Remove(T item) => Remove(item);

    int ICollection<T>.Count => Count;

    bool ICollection<T>.IsReadOnly => false;

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetStructEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetStructEnumerator();
}
