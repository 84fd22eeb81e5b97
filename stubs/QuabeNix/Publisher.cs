// Replacement of the maker's QuabeNix framework: change notifications that the data layer
// publishes after a write.
using System;
using System.ComponentModel;
using QuabeNix.Diagnostics;

namespace QuabeNix
{
    public sealed class Publisher<T>
    {
        public event Action<T> Published;

        /// <summary>
        /// Calls every handler in turn; a handler that throws is logged and the others still run.
        /// </summary>
        public void Publish(T value)
        {
            var handlers = Published;
            if (handlers == null)
            {
                return;
            }
            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(value);
                }
                catch (Exception e)
                {
                    Log.Current.Warning(e);
                }
            }
        }
    }

    public sealed class Publisher
    {
        public event Action Published;

        public void Publish()
        {
            var handlers = Published;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Log.Current.Warning(e);
                }
            }
        }
    }

    public sealed class PropertyChangedPublisher
    {
        public event EventHandler<PropertyChangedEventArgs> Published;

        public void Publish(object sender, string propertyName) => Published?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
    }
}
