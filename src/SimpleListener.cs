/*
 * A per-type listener holds a chain of handlers and runs them for received transfer objects;
 * SubscriberNetMQ looks listeners up by TypeInterestedIn.
 */
using System;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Common.MessagingExtensions.NetMQ
{
    public delegate void Handler<in T>(T transferObject);

    public interface ISimpleListener
    {
        Type TypeInterestedIn { get; }
        void RunHandler(ITransferObject dto);
        void RemoveAllHandlers();
    }

    public class SimpleListener<T> : ISimpleListener where T : class, ITransferObject
    {
        public SimpleListener()
        {
            TypeInterestedIn = typeof(T);
        }

        public Type TypeInterestedIn { get; private set; }
        public Handler<T> Handler { get; set; }

        public void RunHandler(ITransferObject transferObject)
        {
            if (transferObject == null)
                return;
            // The cast yields null when the object is not a T, and the handlers are still called
            // with that null.
            Handler?.Invoke(transferObject as T);
        }

        public void RemoveAllHandlers()
        {
            Handler = null;
        }

        public SimpleListener<T> Bind(Handler<T> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            // Adds to the existing delegate chain, so every bound handler runs in binding order;
            // returning this allows chained Bind calls.
            Handler = (Handler<T>)Delegate.Combine(Handler, handler);
            return this;
        }
    }
}
