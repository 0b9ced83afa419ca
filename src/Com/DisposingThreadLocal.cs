using System;
using System.Collections.Generic;
using System.Threading;

namespace Com
{
    /// <summary>
    /// A ThreadLocal whose values are handed to onDispose, or disposed when they are
    /// IDisposable and no onDispose was given, when it is disposed.
    /// </summary>
    public class DisposingThreadLocal<T> : IDisposable
    {
        private readonly ThreadLocal<T> _local;
        private readonly Action<T, bool> _onDispose;
        private bool _disposed;

        public DisposingThreadLocal(Func<T> factory, Action<T, bool> onDispose = null, bool trackAllValues = true)
        {
            _local = new ThreadLocal<T>(factory, trackAllValues);
            _onDispose = onDispose;
        }

        public T Value => _local.Value;

        public IList<T> Values => _local.Values;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            foreach (var value in _local.Values)
            {
                if (_onDispose != null)
                    _onDispose(value, true);
                else
                    (value as IDisposable)?.Dispose();
            }
            _local.Dispose();
        }
    }
}
