// Stand-in for UnityEngine.Pool.IObjectPool<T> / ObjectPool<T> (Unity engine): a stack-based object pool.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public interface IObjectPool<T> where T : class
    {
        T Get();
        void Release(T element);
    }

    public class ObjectPool<T> : IObjectPool<T> where T : class
    {
        readonly Stack<T> _inactive;
        readonly Func<T> _create;
        readonly Action<T> _onGet, _onRelease, _onDestroy;
        readonly bool _collectionCheck;
        readonly int _maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null) throw new ArgumentNullException(nameof(createFunc));
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            _inactive = new Stack<T>(Math.Max(defaultCapacity, 0));
            _create = createFunc;
            _onGet = actionOnGet;
            _onRelease = actionOnRelease;
            _onDestroy = actionOnDestroy;
            _collectionCheck = collectionCheck;
            _maxSize = maxSize;
        }

        public T Get()
        {
            T element = _inactive.Count > 0 ? _inactive.Pop() : _create();
            _onGet?.Invoke(element);
            return element;
        }

        // Elements beyond maxSize are handed to actionOnDestroy instead of being kept.
        public void Release(T element)
        {
            // This check runs in every build here, while Unity performs collection checks only in
            // the Editor.
            if (_collectionCheck && _inactive.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            _onRelease?.Invoke(element);
            if (_inactive.Count < _maxSize) _inactive.Push(element);
            else _onDestroy?.Invoke(element);
        }
    }
}
