/*
 * Two event-argument types: one carries an old and a new value for change notifications, the other
 * a single payload. Both are fixed at construction and expose only getters.
 */
using System;

namespace Rendario
{
    public class ChangedEventArgs<T> : EventArgs
    {
        public T OldValue
        {
            get { return oldValue; }
        }

        public T NewValue
        {
            get { return newValue; }
        }

        public ChangedEventArgs(T oldValue, T newValue)
        {
            this.oldValue = oldValue;
            this.newValue = newValue;
        }

        private T oldValue;
        private T newValue;
    }

    public class EventArgs<T> : EventArgs
    {
        public T Data
        {
            get { return data; }
        }

        public EventArgs(T data)
        {
            this.data = data;
        }

        private T data;
    }
}
