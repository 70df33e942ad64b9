using System;

namespace Rebex.Utils.Functional
{
    /// <summary>
    /// A value shared between threads: read with Value, replaced with Set, or replaced only when a
    /// condition on the current value holds (TrySet).
    /// </summary>
    internal sealed class ResultCell<T>
    {
        private readonly object sync = new object();
        private T value;

        public ResultCell()
        {
        }

        public ResultCell(T value)
        {
            this.value = value;
        }

        public T Value
        {
            get
            {
                lock (sync)
                    return value;
            }
        }

        public void Set(T newValue)
        {
            lock (sync)
                value = newValue;
        }

        /// <summary>
        /// Stores newValue when condition(current, newValue) is true; tells whether it did.
        /// </summary>
        public bool TrySet(T newValue, Func<T, T, bool> condition)
        {
            lock (sync)
            {
                if (!condition(value, newValue))
                    return false;

                value = newValue;
                return true;
            }
        }

        public static explicit operator T(ResultCell<T> cell) => cell.Value;
    }
}
