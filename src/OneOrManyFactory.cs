using static System.Runtime.CompilerServices.MethodImplOptions;

using System;

/// <summary>
/// These are factory helpers, so the element type can be inferred at the call site.
/// </summary>
internal struct OneOrManyFactory
{
    public static OneOrMany<T> FromArray<T>(T[] items)
    {
        return new OneOrMany<T>(items);
    }

    public static OneOrMany<T> Empty<T>()
    {
        // The default instance has kind fpy, and Count reports 0 for it.
        return default(OneOrMany<T>);
    }

    public static OneOrMany<T> Single<T>(T item)
    {
        return new OneOrMany<T>(item);
    }
}

/// <summary>Represents struct that can be either a single value or an array of values.</summary>
/// <typeparam name="T">Type of single value, or item type for array values.</typeparam>
/// <threadsafety static="true" instance="false"/>
internal struct OneOrMany<T> : IEquatable<OneOrMany<T>>, System.Collections.Generic.IEnumerable<T>
{
    #region inner types

    public struct OneOrManyEnumerator : System.Collections.Generic.IEnumerator<T>
    {
        [SensitiveData]
        private OneOrMany<T> source;
        [SensitiveData]
        private ByteSegment<T>.ReadOnlyViewCursor cursor;
        [SensitiveData]
        private bool finished;

        public OneOrManyEnumerator(OneOrMany<T> value)
        {
            this.source = value;
            // Only the array kind gets a cursor; the single and empty kinds keep a default cursor,
            // which Dispose still disposes.
            this.cursor = value.IsArray ? value.AsView.ogi() : default(ByteSegment<T>.ReadOnlyViewCursor);
            // An empty value, including an array kind with a null or zero-length array, starts as
            // finished, so MoveNext returns false at once.
            this.finished = value.IsEmpty;
        }

        public void Dispose()
        {
            this.cursor.Dispose();
        }

        public bool MoveNext()
        {
            if (finished)
                return false;

            bool singleResult = this.source.IsSingle;
            // The single kind yields exactly one element and then sets finished, so the next
            // MoveNext returns false.
            if (singleResult)
            {
                this.finished = true;
                return true;
            }

            bool arrayResult = this.cursor.MoveNext();
            this.finished = !arrayResult;
            return arrayResult;
        }

        public void Reset()
        {
            // Reset is not supported; to enumerate again, create a new enumerator.
            throw new InvalidOperationException();
        }

        public T Current
        {
            get
            {
                // Current is not checked against position. Before MoveNext or after the end, a
                // single value still returns SingleItem.
                if (source.IsEmpty)
                    throw new InvalidOperationException();

                return source.IsSingle ? source.SingleItem : this.cursor.Current;
            }
        }

        object System.Collections.IEnumerator.Current { get { return this.Current; } }
    }

    #endregion

    #region constructor

    /// <summary>Initializes a new instance of the <see cref="OneOrMany{T}"/> structure with given single value.</summary>
    /// <param name="item">The value to wrap in a new <see cref="OneOrMany{T}"/> instance.</param>
    public OneOrMany(T item)
    {
        // Clearing the whole struct first leaves items null, so a single value never carries a
        // stale array.
        this = default(OneOrMany<T>);
        this.singleItem = item;
        this.kind = ValueKind.fpz;
    }

    /// <summary>Initializes a new instance of the <see cref="OneOrMany{T}"/> structure with given array of values.</summary>
    /// <param name="items">The array-of-values to wrap in a new <see cref="OneOrMany{T}"/> instance.</param>
    public OneOrMany(T[] items)
    {
        // A null array is stored with the array kind, and IsEmpty and Count treat it as empty.
        this = default(OneOrMany<T>);
        this.items = items;
        this.kind = ValueKind.fqa;
    }

    #endregion

    #region properties

    /// <summary>Gets a value indicating whether this <see cref="OneOrMany{T}"/> instance contains one value or the other.</summary>
    /// <value>
    /// <b>true</b> if this <see cref="OneOrMany{T}"/> instance contains one value;
    /// <b>false</b> if it contains array of values
    /// </value>
    public bool IsSingle { get { return kind == ValueKind.fpz; } }

    /// <summary>Gets a value indicating whether this <see cref="OneOrMany{T}"/> instance contains array of values or the other.</summary>
    /// <value>
    /// <b>true</b> if this <see cref="OneOrMany{T}"/> instance contains array of values;
    /// <b>false</b> if it contains one value
    /// </value>
    public bool IsArray { get { return kind == ValueKind.fqa; } }

    /// <summary>Gets a value indicating whether this <see cref="OneOrMany{T}"/> instance contains no value.</summary>
    /// <value>
    /// <b>true</b> if this <see cref="OneOrMany{T}"/> instance holds nothing, or an array of values that is empty or <b>null</b>;
    /// <b>false</b> otherwise
    /// </value>
    public bool IsEmpty { get { return kind == ValueKind.fpy || Count == 0; } }

    /// <summary>Gets a single value wrapped in this <see cref="OneOrMany{T}"/> instance.</summary>
    /// <value>
    /// Stored value if this <see cref="OneOrMany{T}"/> instance contains a single value; 
    /// default <c>T</c>-value if it contains array of values.
    /// </value>
    public T SingleItem { get { return singleItem; } }

    /// <summary>Gets an array of values wrapped in this <see cref="OneOrMany{T}"/> instance.</summary>
    /// <value>
    /// Stored values if this <see cref="OneOrMany{T}"/> instance contains array of values, 
    /// or <b>null</b> if it contains stored value.
    /// </value>
    public T[] Items { get { return items; } }

    /// <summary>Gets the number of values wrapped in this <see cref="OneOrMany{T}"/> instance.</summary>
    /// <value>
    /// <b>0</b> if this <see cref="OneOrMany{T}"/> instance holds nothing, or array of values that is <b>null</b>;
    /// <b>1</b> if it contains single value;
    /// count of items in <see cref="Items">Array</see> otherwise
    /// </value>
    public int Count
    {
        get
        {
            switch (this.kind)
            {
                case ValueKind.fpy:
                    return 0;
                case ValueKind.fpz:
                    return 1;
                case ValueKind.fqa:
                    return items == null ? 0 : items.Length;
                default:
                    // A kind outside the three known values throws, so a corrupted value fails
                    // loudly instead of counting as empty.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Returns a view onto the array of values contained in this <see cref="OneOrMany{T}"/> instance.
    /// </summary>
    /// <value>
    /// A view onto the array of values stored in this <see cref="OneOrMany{T}"/> instance.
    /// </value>
    public ByteSegment<T> AsView
    {
        // The view wraps Items directly, so for a single value it wraps null.
        get { return new ByteSegment<T>(Items); }
    }

    #endregion

    #region indexer

    /// <summary>Returns a single value, which is either a single value, or an array-item on given index.</summary>
    /// <value>A <c>T</c>-value that is stored in this <see cref="OneOrMany{T}"/> instance.</value>
    /// <param name="index">
    /// Zero-based index of the item to obtain.
    /// This value has effect only if this <see cref="OneOrMany{T}"/> instance contains array of values;
    /// otherwise (for single value), it is considered to be just <b>0</b>.
    /// </param>
    /// <exception cref="IndexOutOfRangeException">
    /// Thrown when this <see cref="OneOrMany{T}"/> instance is empty,
    /// or contains single value and <paramref name="index">index</paramref> is something else than <b>0</b>,
    /// or if this <see cref="OneOrMany{T}"/> instance contains array of values
    /// and <paramref name="index">index</paramref> is not a valid index within this array.
    /// </exception>
    public T this[int index]
    {
        get
        {
            if (this.IsEmpty)
                throw new IndexOutOfRangeException("index");

            if (IsSingle)
            {
                if (index != 0)
                    throw new IndexOutOfRangeException("index");
                return singleItem;
            }
            else
            {
                // The array's own bounds check handles a bad index and throws
                // IndexOutOfRangeException.
                return items[index];
            }
        }
    }

    #endregion

    #region operators

    /// <summary>Provides conversion from a single <c>T</c> value to <see cref="OneOrMany{T}"/> object.</summary>
    /// <param name="oneItem">The value to convert.</param>
    /// <returns>
    /// An object of type <see cref="OneOrMany{T}"/> that contains the given value.
    /// </returns>
    public static implicit operator OneOrMany<T>(T oneItem)
    {
        return new OneOrMany<T>(oneItem);
    }

    public static implicit operator OneOrMany<T>(T[] items)
    {
        // A null array converts to the empty kind, while the constructor would keep it as the
        // array kind; both are still equal, because Equals treats all empty values as equal.
        if (items == null)
            return OneOrManyFactory.Empty<T>();
        return new OneOrMany<T>(items);
    }

    public static implicit operator OneOrMany<T>(ByteSegment<T> itemsView)
    {
        return new OneOrMany<T>(itemsView.ogg());
    }

    /// <summary>Provides conversion from <see cref="OneOrMany{T}"/> object to <c>T</c> object.</summary>
    /// <param name="oneItemOrArray">The object to convert.</param>
    /// <returns>
    /// A single value of type <c>T</c> from the object of type <see cref="OneOrMany{T}"/>.
    /// </returns>
    public static explicit operator T(OneOrMany<T> oneItemOrArray)
    {
        // This returns the stored single item as is. For the array kind it returns default(T) and
        // does not throw.
        return oneItemOrArray.SingleItem;
    }

    public static explicit operator T[] (OneOrMany<T> oneItemOrArray)
    {
        return oneItemOrArray.Items;
    }

    public static explicit operator ByteSegment<T>(OneOrMany<T> oneItemOrArray)
    {
        return (ByteSegment<T>)oneItemOrArray.Items;
    }

    #endregion

    #region implements IEquatable<OneOrMany<T>>

    public bool Equals(OneOrMany<T> other)
    {
        // Every empty form compares equal, whether it is the empty kind, a null array or a
        // zero-length array. GetHashCode returns 0 for all of them to match.
        if (IsEmpty && other.IsEmpty)
        {
            return true;
        }
        // Arrays are compared by reference, not by their contents, so two distinct arrays with
        // equal items are unequal.
        return object.Equals(this.items, other.items) &&
               System.Collections.Generic.EqualityComparer<T>.Default.Equals(this.singleItem, other.singleItem) &&
               this.kind == other.kind;
    }

    #endregion

    #region implements IEnumerable

    public OneOrMany<T>.OneOrManyEnumerator CreateEnumerator()
    {
        return new OneOrMany<T>.OneOrManyEnumerator(this);
    }

    #endregion

    #region overrides

    public override bool Equals(object obj)
    {
        return obj is OneOrMany<T> && Equals((OneOrMany<T>)obj);
    }

    public override int GetHashCode()
    {
        if (IsEmpty)
            return 0;

        unchecked
        {
            // This uses the array's identity hash, which agrees with the reference comparison in
            // Equals. The value 397 is an odd multiplier that mixes the fields.
            int result = (items != null ? items.GetHashCode() : 0);
            result = (result * 397) ^ System.Collections.Generic.EqualityComparer<T>.Default.GetHashCode(singleItem);
            result = (result * 397) ^ (int)kind;
            return result;
        }
    }

    #endregion

    #region explicit interface implementations

    System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator()
    {
        return this.CreateEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return this.CreateEnumerator();
    }

    #endregion

    #region data

    [SensitiveData]
    private T[] items;

    [SensitiveData]
    private T singleItem;

    [SensitiveData]
    private ValueKind kind;

    #endregion
}
