/*
 * Sends typed objects over a NetMQ publisher socket as two-frame messages: a topic frame naming
 * the type, then the protobuf-encoded body, which SubscriberNetMQ filters and decodes.
 */
using System;
using NetMQ;
using NetMQ.Sockets;

namespace Pegasus.Common.MessagingExtensions.NetMQ
{
    public class PublisherNetMQ
    {
        private readonly PublisherSocket _publisherSocket;

        public PublisherNetMQ(NetMQPoller poller)
        {
            _publisherSocket = new PublisherSocket();
            // Keepalive probes start after five seconds of silence and then repeat every second.
            _publisherSocket.Options.TcpKeepalive = true;
            _publisherSocket.Options.TcpKeepaliveIdle = TimeSpan.FromSeconds(5);
            _publisherSocket.Options.TcpKeepaliveInterval = TimeSpan.FromSeconds(1);
            poller?.Add(_publisherSocket);
        }

        public void Publish<T>(T message)
        {
            // Uses the compile-time type T, not the runtime type, so an object sent through a
            // base-typed variable is published under the base type's name.
            var qualifiedName = typeof (T).AssemblyQualifiedName;
            var bytes = message.SerializeToBytesByProtoBuf();
            _publisherSocket
                .SendMoreFrame(qualifiedName)
                .SendFrame(bytes);
        }

        public void Bind(string endpoint)
        {
            _publisherSocket.Bind(endpoint);
        }

        public void Unbind(string endpoint)
        {
            _publisherSocket.Unbind(endpoint);
        }

        public void Close()
        {
            if (_publisherSocket != null && !_publisherSocket.IsDisposed)
            {
                _publisherSocket.Close();
            }
        }
    }
}
