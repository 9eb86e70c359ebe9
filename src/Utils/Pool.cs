/*
 * Recycles items of T. Acquire pops a released item and calls its Reset before returning it, or
 * calls the factory when the stack is empty. Release pushes the item back unchanged, so an item is
 * reset when it is reused, not when it is returned.
 */
using System;
using System.Collections.Generic;

namespace Princess.Utils
{
    public class Pool<T> where T : IPooledItem
    {
        System.Func<T> factory;
        Stack<T> itemStore = new Stack<T>();

        public Pool(int initialBufferSize, System.Func<T> factory)
        {
            if (factory == null)
            {
                throw new System.ArgumentNullException("factory");
            }

            // The buffer size only presizes the stack; no items are created up front.
            itemStore = new Stack<T>(initialBufferSize);
            this.factory = factory; ;
        }

        public bool IsDisposed { get; private set; }

        public int Count { get { return itemStore.Count; } }

        public T Acquire()
        {
            if(itemStore.Count > 0)
            {
                T item = itemStore.Pop();
                item.Reset();
                return item;
            }

            T newItem = factory();
            return newItem;
        }

        public void Release(T t)
        {
            // Nothing checks for duplicates, so an item released twice can be handed out by two
            // Acquire calls.
            itemStore.Push(t);
        }
    }
}
