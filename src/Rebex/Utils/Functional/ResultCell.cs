using System;

namespace Rebex.Utils.Functional
{
    /// <summary>
    /// A thread-safe cell holding one value, replaced only when a condition on the current value holds.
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
                lock (sync) return value;
            }
        }

        public void Set(T newValue)
        {
            lock (sync) value = newValue;
        }

        /// <summary>
        /// Stores <paramref name="newValue"/> when <paramref name="condition"/>, given the current
        /// and the new value, returns true; tells whether it was stored.
        /// </summary>
        public bool TrySet(T newValue, Func<T, T, bool> condition)
        {
            lock (sync)
            {
                if (!condition(value, newValue)) return false;
                value = newValue;
                return true;
            }
        }

        public static explicit operator T(ResultCell<T> cell) => cell.Value;
    }
}
