/// <summary>
/// A growable list held as a ref struct whose elements live in a Span&lt;T&gt;, either rented from
/// TAllocator as ArrayStorage or handed in by the caller as a span or segment. Elements occupy the
/// first _count slots. Adds go through EnsureSpace or EnsureCapacity into Grow, which rents a
/// larger block from a fresh default(TAllocator), copies the old span and hands the old storage
/// back. The _ownership field decides whether the memory may be replaced or released, since Shared
/// memory can never grow and TryRelease refuses it. Storage leaves the list either through
/// TryRelease, which returns it to the allocator, or through Detach, which hands the span to the
/// caller instead.
/// </summary>
internal ref struct LightList2<T, TAllocator> where T : System.IEquatable<T> where TAllocator : struct, IAllocator<T> {
private const string InvalidRangeMessage = "Invalid range in LightList.";
private const string SharedOwnershipMessage = "Cannot grow storage due to the 'shared' ownership of the current storage.";
private const string NotArrayBackedInnerMessage = "Cannot create ArrayView. The LightList is not backed by the Array. Consider using GetInnerSpan method.";
private const string NotArrayBackedElementsMessage = "Cannot create ArrayView. The LightList is not backed by the Array. Consider using GetElementsSpan method.";
/// <summary>
/// Stays default when the list wraps a caller's span or segment, so the array-view methods and the
/// allocator's Return are skipped.
/// </summary>
private ArrayStorage<T> _storage;
private System.Span<T> _span;
/// <summary>
/// Mirrors _span.Length after each Grow, which can exceed the requested size.
/// </summary>
private int _capacity;
private int _count;
private ByteKind _ownership;
/// <summary>
/// Only a default-constructed struct leaves this false, which IsDefault reports.
/// </summary>
private bool _isInitialized;
public LightList2(int capacity) {
if (capacity < 0) throw new System.ArgumentOutOfRangeException("capacity");
// Starting at -1 makes EnsureCapacity call Grow even for capacity 0, so every list built this way
// starts with rented storage of at least 8 slots.
_capacity = -1;
_count = 0;
_span = default(System.Span<T>);
_ownership = ByteKind.None;
_isInitialized = true;
_storage = default(ArrayStorage<T>);
this.EnsureCapacity(capacity);
}
/// <summary>
/// Wraps the segment's memory as an empty list whose capacity is the segment length; with the
/// default Shared ownership, an add past that length throws instead of growing.
/// </summary>
public LightList2(ByteSegment<T> segment, ByteKind ownership = ByteKind.Shared) : this((System.Span<T>)segment.GetSegment()) {
_span = (System.Span<T>)segment.GetSegment();
_capacity = _span.Length;
_count = 0;
_ownership = ownership;
_storage = default(ArrayStorage<T>);
_isInitialized = true;
}
public LightList2(System.Span<T> span, ByteKind ownership = ByteKind.Shared) {
_span = span;
_capacity = _span.Length;
_count = 0;
_ownership = ownership;
_storage = default(ArrayStorage<T>);
_isInitialized = true;
}
/// <summary>
/// Adopts an existing array as a full, Owned list; GetRange uses it so the new list holds a private
/// copy.
/// </summary>
private LightList2(T[] array) {
_storage = new ArrayStorage<T>((System.Span<T>)array, array);
_span = (System.Span<T>)array;
_capacity = array.Length;
_count = array.Length;
_ownership = ByteKind.Owned;
_isInitialized = true;
}
public int Capacity => _capacity;

public int Count => _count;

public bool IsDefault => !_isInitialized;

public ByteKind Ownership => _ownership;

public ref T this[int index] {
get {
// Only indexes below Count pass, even though the span may be longer.
this.CheckIndex(index);
return ref _span[index];
}
}

public void Add(T item) {
// When full, capacity doubles; a zero-capacity list grows to 8, because Grow raises any request
// below 8.
this.EnsureSpace();
_span[_count++] = item;
}

public void AddRange(System.Collections.Generic.IEnumerable<T> items) {
if (items == null) throw new System.ArgumentNullException("items");
foreach (T item in items) this.Add(item);
}

public void AddSpan(System.Span<T> items) {
if (items.IsEmpty) return;
int required = _count + items.Length;
// Grows to exactly the needed size rather than doubling, for example count 6 plus 5 items requests
// 11.
this.EnsureCapacity(required);
items.CopyTo(_span.Slice(_count));
_count += items.Length;
}
public int BinarySearch(T item) => this.BinarySearch(0, _count, item, null);
public int BinarySearch(T item, System.Collections.Generic.IComparer<T> comparer) => this.BinarySearch(0, _count, item, comparer);
public int BinarySearch(int index, int count, T item, System.Collections.Generic.IComparer<T> comparer) {
if (index < 0) throw new System.ArgumentOutOfRangeException("index");
if (count < 0) throw new System.ArgumentOutOfRangeException("count");
if (index + count > _count) throw new System.ArgumentException(InvalidRangeMessage);
System.Collections.Generic.IComparer<T> actualComparer = comparer ?? System.Collections.Generic.Comparer<T>.Default;
int found;
// The array path copies the range into a temporary array first.
if (ArgumentValidator.UseArrayBinarySearch) {
System.Span<T> range = _span.Slice(index, count);
found = System.Array.BinarySearch<T>(range.ToArray(), item, actualComparer);
}
else found = System.MemoryExtensions.BinarySearch<T, System.Collections.Generic.IComparer<T>>(_span.Slice(index, count), item, actualComparer);
// Any negative result collapses to -1, so the bitwise-complement insertion point is not passed on;
// a hit is shifted from range-relative to list position, e.g. index 4 and found 2 gives 6.
if (found < 0) return -1;
return found + index;
}
public void Clear() {
// Clears every slot of the span, not only the first Count.
_span.Clear();
_count = 0;
}
public bool Contains(T item) => System.MemoryExtensions.IndexOf<T>(_span.Slice(0, _count), item) > -1;
public void CopyTo(T[] array) => this.CopyTo(array, 0);
public void CopyTo(T[] array, int arrayIndex) => this.CopyRangeTo(0, array, arrayIndex, _count);
public void CopyRangeTo(int index, T[] array, int arrayIndex, int count) {
if (array == null) throw new System.ArgumentNullException("array");
if (index < 0) throw new System.ArgumentOutOfRangeException("index");
if (count < 0) throw new System.ArgumentOutOfRangeException("count");
if (arrayIndex < 0) throw new System.ArgumentOutOfRangeException("arrayIndex");
// An empty list lets index 0 through, so copying zero items from an empty list succeeds.
if (index > _count - 1 && _count != 0) throw new System.ArgumentException("index");
if (index + count > _count) throw new System.ArgumentException("index + count");
System.Span<T> source = _span.Slice(index, count);
source.CopyTo((System.Span<T>)ArrayExtensions.AsSpan<T>(array, arrayIndex, count));
}
public int EnsureCapacity(int capacity) {
if (_capacity < capacity) this.Grow(capacity);
return _capacity;
}
public System.Span<T>.Enumerator GetEnumerator2() => _span.Slice(0, _count).GetEnumerator();

/// <summary>
/// Span.Slice throws for a range outside the span; the bound is capacity, not Count.
/// </summary>
public LightList2<T, TAllocator> GetRange(int index, int count) => new LightList2<T, TAllocator>(_span.Slice(index, count).ToArray());

public int IndexOf(T item) => this.IndexOf(item, 0);
public int IndexOf(T item, int index) => this.IndexOf(item, index, _count - index);
public int IndexOf(T item, int index, int count) {
if (index + count > _count) throw new System.ArgumentOutOfRangeException("index + count");
int found = System.MemoryExtensions.IndexOf<T>(_span.Slice(index, count), item);
if (found < 0) return -1;
return index + found;
}
public void Insert(int index, T item) {
if (index < 0) throw new System.ArgumentOutOfRangeException("index");
if (index > _count) throw new System.ArgumentOutOfRangeException("index");
// Appending needs no shift, so it goes through Add.
if (index == _count) {
this.Add(item);
return;
}
this.EnsureSpace();
int moved = _count - index;
System.Span<T> tail = _span.Slice(index, moved);
// Span.CopyTo copies overlapping ranges correctly, so shifting right by one is valid: with count 5
// and index 2, slots 2..4 move to 3..5.
tail.CopyTo(_span.Slice(index + 1, moved));
_count++;
_span[index] = item;
}
public void InsertRange(int index, System.Collections.Generic.IEnumerable<T> collection) {
if (index < 0) throw new System.ArgumentOutOfRangeException("index");
if (index > _count) throw new System.ArgumentOutOfRangeException("index");
if (collection == null) throw new System.ArgumentNullException("collection");
// The collection is counted first and enumerated again below, so space is reserved before any
// shift; with count 4, three items at index 1 move slots 1..3 to 4..6.
int added = System.Linq.Enumerable.Count<T>(collection);
if (added == 0) return;
this.EnsureCapacity(_count + added);
int moved = _count - index;
System.Span<T> tail = _span.Slice(index, moved);
tail.CopyTo(_span.Slice(index + added, moved));
int position = index;
foreach (T item in collection) _span[position++] = item;
_count += added;
}
public int LastIndexOf(T item) => this.LastIndexOf(item, _count - 1, _count);
public int LastIndexOf(T item, int index) => this.LastIndexOf(item, index, index + 1);
public int LastIndexOf(T item, int index, int count) {
// An empty list returns -1 before any argument check.
if (_count == 0) return -1;
if (index < 0) throw new System.ArgumentOutOfRangeException("index");
if (count < 0) throw new System.ArgumentOutOfRangeException("count");
if (count > index + 1) throw new System.ArgumentOutOfRangeException("index, count");
// The window ends at index and runs backward count slots, e.g. index 5 and count 3 search slots
// 3..5.
int start = index - count + 1;
int found = System.MemoryExtensions.LastIndexOf<T>(_span.Slice(start, count), item);
if (found < 0) return -1;
return start + found;
}
public bool Remove(T item) {
// Removes only the first match, found through IEquatable<T>.
int index = this.IndexOf(item);
if (index == -1) return false;
this.RemoveAt(index);
return true;
}
public void RemoveAt(int index) {
if (index < 0) throw new System.ArgumentOutOfRangeException("index");
if (index >= _count) throw new System.ArgumentOutOfRangeException("index");
// Removing the last element only shrinks Count and leaves the old value in its slot.
if (index == _count - 1) {
_count--;
return;
}
int moved = _count - index - 1;
System.Span<T> tail = _span.Slice(index + 1, moved);
// Shifts the tail left over the gap: with count 5 and index 1, slots 2..4 move to 1..3.
tail.CopyTo(_span.Slice(index, moved));
_count--;
}
public void RemoveRange(int index, int count) {
if (index < 0) throw new System.ArgumentOutOfRangeException("index");
if (count < 0) throw new System.ArgumentOutOfRangeException("count");
int end = index + count;
if (end > _count) throw new System.ArgumentException(InvalidRangeMessage);
System.Span<T> removed = _span.Slice(index, count);
// Removed slots are cleared before the tail moves over them; with count 10, index 2 and count 3,
// slots 5..9 move to 2..6.
removed.Clear();
int moved = _count - end;
System.Span<T> tail = _span.Slice(end, moved);
tail.CopyTo(_span.Slice(index, moved));
_count -= count;
}
public void Reverse() => System.MemoryExtensions.Reverse<T>(_span.Slice(0, _count));
public void Reverse(int index, int count) {
if (index < 0) throw new System.ArgumentOutOfRangeException("index");
if (count < 0) throw new System.ArgumentOutOfRangeException("count");
if (index + count > _count) throw new System.ArgumentException("index + count");
System.MemoryExtensions.Reverse<T>(_span.Slice(index, count));
}
public void Trim() {
}

/// <summary>
/// Covers the whole capacity, including slots past Count.
/// </summary>
public System.ReadOnlySpan<T> GetFullReadOnlySpan() => (System.ReadOnlySpan<T>)_span;

public ByteSegment<T> GetInnerArrayView() {
// The Count check comes first, so an empty span-backed list gets an empty segment instead of an
// exception.
if (_count == 0) return ByteSegment<T>.Empty;
if (_storage.Array == null) throw new System.InvalidOperationException(NotArrayBackedInnerMessage);
// Returns the full rented array, so it can be longer than Count.
return (ByteSegment<T>)_storage.Array;
}

public System.ReadOnlySpan<T> AsReadOnlySpan() => (System.ReadOnlySpan<T>)_span.Slice(0, _count);

public ByteSegment<T> GetElementsArrayView() {
if (_storage.Array == null) throw new System.InvalidOperationException(NotArrayBackedElementsMessage);
return ArrayExtensions.AsSpan<T>(_storage.Array, 0, _count);
}
/// <summary>
/// Gives the span to the caller without returning storage to the allocator; the list is left empty
/// with ownership None, so a later Add rents fresh storage.
/// </summary>
public System.Span<T> Detach()
{
   _storage = default;
   System.Span<T> span = _span;
   _span = System.Span<T>.Empty;
   _capacity = 0;
   _count = 0;
   _ownership = ByteKind.None;
   return span;
}
public bool TryRelease() {
// Shared memory belongs to someone else and is never released; Owned and None lists give back any
// rented array and return true.
if (_ownership == ByteKind.Shared) return false;
_span = System.Span<T>.Empty;
_count = 0;
_capacity = 0;
TAllocator allocator = default(TAllocator);
if (_storage.Array != null) allocator.Return(_storage);
_storage = default(ArrayStorage<T>);
return true;
}

public System.ReadOnlySpan<T> GetReadOnlySpanFrom(int offset) {
// An offset equal to Count yields an empty span.
if (offset > _count) throw new System.ArgumentException("offset + count");
return _span.Slice(offset, _count - offset);
}
public System.ReadOnlySpan<T> GetReadOnlySpanRange(int offset, int count) {
if (offset + count > _count) throw new System.ArgumentException("offset + count");
return _span.Slice(offset, count);
}
public T[] ToArray2() => this.GetReadOnlySpanRange(0, _count).ToArray();
public T[] ToArrayAndRelease() {
// The copy is taken before release so it survives the array going back to the allocator; a Shared
// list keeps its contents because TryRelease refuses it.
T[] result = this.ToArray2();
this.TryRelease();
return result;
}

public System.Collections.Generic.List<T> ToList() {
ByteSegment<T> segment;
T[] array = _storage.Array;
// An array-backed list wraps its first Count elements directly, while a span-backed list is copied
// to a new array first.
if (array == null) segment = (ByteSegment<T>)this.GetReadOnlySpanRange(0, _count).ToArray();
else segment = ArrayExtensions.AsSpan<T>(array, 0, _count);
return new System.Collections.Generic.List<T>((System.Collections.Generic.IEnumerable<T>)segment);
}
public override string ToString() => StringFormatter.Format("LightList<T, TAllocator> - Capacity: {0}, Count: {1}, InnerSpanOwnerShipType: {2}", (object)this.Capacity, (object)this.Count, (object)this.Ownership);
private void CheckIndex(int index) {
if (index >= 0 && index <= _count - 1) return;
throw new System.IndexOutOfRangeException("index");
}
private void EnsureSpace() {
// Called only when Count has reached Capacity, so doubling always asks for more room unless
// capacity is 0.
if (_count == _capacity) this.Grow(_capacity << 1);
}
private void Grow(int capacity) {
if (_ownership == ByteKind.Shared) throw new System.InvalidOperationException(SharedOwnershipMessage);
int newCapacity = System.Math.Max(capacity, 8);
TAllocator allocator = default(TAllocator);
ArrayStorage<T> storage = allocator.Rent(newCapacity);
System.Span<T> span = storage.Span;
if (_count > 0) {
// Copies the whole old span, not only Count slots, and returns the old storage only when the list
// held elements.
_span.CopyTo(span);
allocator.Return(_storage);
}
_storage = storage;
_span = span;
_capacity = _span.Length;
}
}
