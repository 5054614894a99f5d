/*
 * Wraps a single COM object so that every access to it and its release go through one lock.
 * Callers reach the object only through callbacks. Dispose runs an optional callback, releases the
 * runtime wrapper once and clears the reference. After that, Call and GetHashCode throw, and
 * TryCall does nothing. Equality compares the wrapped objects.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.ComAdapters
{
    public sealed class ComAdapter<T> : IEquatable<ComAdapter<T>>, IDisposable
        where T : class
    {
        private T _data;
        private readonly Action<T> _disposingCallback;
        private readonly object _mutex = new object();
        private bool _disposed;

        public ComAdapter(T comObject)
            : this(comObject, null)
        {
        }

        public ComAdapter(T comObject, Action<T> disposingCallback)
        {
            if (comObject == null)
            {
                throw new ArgumentNullException(nameof(comObject));
            }

            // Plain managed objects are rejected here, because Dispose later hands the reference
            // to Marshal.ReleaseComObject, which accepts only COM objects.
            if (!Marshal.IsComObject(comObject))
            {
                throw new ArgumentException("Argument is not a COM object.", nameof(comObject));
            }

            this._data = comObject;
            this._disposingCallback = disposingCallback;
        }

        public void Dispose()
        {
            lock (_mutex)
            {
                if (_disposed)
                {
                    return;
                }
                // The callback runs before the release so it can still use the object. If it
                // throws, the release is skipped and _disposed stays false, so a later Dispose
                // tries again.
                _disposingCallback?.Invoke(_data);
                Marshal.ReleaseComObject(_data);

                this._data = default(T);
                _disposed = true;
            }
        }

        /// <summary>
        /// The lock is held for the whole callback, so Dispose cannot release the object partway
        /// through a call.
        /// </summary>
        public void Call(Action<T> callback)
        {
            lock (_mutex)
            {
                EnsureValidUnsafe();
                callback.Invoke(_data);
            }
        }

        /// <summary>
        /// Unlike Call, this does nothing on a disposed adapter instead of throwing.
        /// </summary>
        public void TryCall(Action<T> callback)
        {
            lock (_mutex)
            {
                if (_disposed)
                {
                    return;
                }

                callback.Invoke(_data);
            }
        }

        public TOut Call<TOut>(Func<T, TOut> callback)
        {
            lock (_mutex)
            {
                EnsureValidUnsafe();
                return callback.Invoke(_data);
            }
        }

        public bool Equals(ComAdapter<T> other)
        {
            if (other == null)
            {
                return false;
            }

            lock (this._mutex)
            {
                // A disposed adapter equals nothing, not even itself.
                return !this._disposed && object.Equals(this._data, other._data);
            }
        }

        public override bool Equals(object other)
        {
            return Equals(other as ComAdapter<T>);
        }

        public override int GetHashCode()
        {
            lock (_mutex)
            {
                EnsureValidUnsafe();
                return _data.GetHashCode();
            }
        }

        public static bool operator ==(ComAdapter<T> left, ComAdapter<T> right)
        {
            // This resolves to the static object.Equals, which handles null and same-reference
            // operands before calling the Equals override above.
            return Equals(left, right);
        }

        public static bool operator !=(ComAdapter<T> left, ComAdapter<T> right)
        {
            return !Equals(left, right);
        }

        private void EnsureValidUnsafe()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("_data",
                    "Underlying COM object was already released.");
            }
        }
    }
}
