/*
 * Bundles one publisher and one subscriber around a shared NetMQ poller, so a single object can
 * send protobuf messages and dispatch received ones to listeners. The publisher side binds to
 * local endpoints, and the subscriber side connects to remote ones. RunAsync starts the poller,
 * and incoming messages then reach listener handlers on the poller's own thread. Close tears down
 * the poller and both sockets.
 */
using NetMQ;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Common.MessagingExtensions.NetMQ
{
    public class MessengerNetMQ
    {
        private readonly NetMQPoller _poller;
        private readonly PublisherNetMQ _publisherNetMQ;
        private readonly SubscriberNetMQ _subscriberNetMQ;

        public MessengerNetMQ()
        {
            _poller = new NetMQPoller();
            _publisherNetMQ = new PublisherNetMQ(_poller);
            _subscriberNetMQ = new SubscriberNetMQ(_poller);
        }

        public void Bind(string endpoint)
        {
            _publisherNetMQ.Bind(endpoint);
        }

        public void Unbind(string endpoint)
        {
            _publisherNetMQ.Unbind(endpoint);
        }

        public void Connect(string endpoint)
        {
            _subscriberNetMQ.Connect(endpoint);
        }

        public void Disconnect(string endpoint)
        {
            _subscriberNetMQ.Disconnect(endpoint);
        }

        public void Subscribe(ISimpleListener simpleListener)
        {
            _subscriberNetMQ.Subscribe(simpleListener);
        }

        public void Unsubscribe(ISimpleListener simpleListener)
        {
            _subscriberNetMQ.Unsubscribe(simpleListener);
        }

        public void Publish<T>(T message)
        {
            _publisherNetMQ.Publish(message);
        }

        public void RunAsync()
        {
            _poller.RunAsync();
        }

        /// <summary>
        /// Stops the poller before closing the sockets it was polling.
        /// </summary>
        public void Close()
        {
            _poller?.Dispose();
            _subscriberNetMQ?.Close();
            _publisherNetMQ?.Close();
        }
    }
}
