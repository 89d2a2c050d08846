// Stand-in for DnsServer and its event types of the maker's private fork of the ARSoft.Tools.Net
// DNS library (the served ARSoft.Tools.Net 3.6.1 is net6.0-only). Written from the callers' use.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ARSoft.Tools.Net.Dns
{
    public delegate Task AsyncEventHandler<T>(object sender, T eventArgs);

    public class QueryReceivedEventArgs : EventArgs
    {
        public QueryReceivedEventArgs(DnsMessageBase query, ProtocolType protocolType, IPEndPoint remoteEndpoint)
        {
            Query = query;
            ProtocolType = protocolType;
            RemoteEndpoint = remoteEndpoint;
        }

        public DnsMessageBase Query { get; }

        /// <summary>
        /// The answer sent back; when left null the server answers ServerFailure.
        /// </summary>
        public DnsMessageBase Response { get; set; }

        public ProtocolType ProtocolType { get; }

        public IPEndPoint RemoteEndpoint { get; }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Answers DNS queries over UDP and TCP on one endpoint. udpListenerCount receive loops and
    /// tcpListenerCount accept loops run at once; each loop handles its query or connection before
    /// taking the next, so the counts bound how many queries (UDP) and connections (TCP) are served
    /// concurrently.
    /// </summary>
    public class DnsServer : IDisposable
    {
        private readonly IPEndPoint _bindEndPoint;
        private readonly int _udpListenerCount;
        private readonly int _tcpListenerCount;
        private readonly ConcurrentDictionary<TcpClient, bool> _tcpClients = new ConcurrentDictionary<TcpClient, bool>();
        private UdpClient _udp;
        private TcpListener _tcp;
        private volatile bool _running;

        public DnsServer(IPEndPoint bindEndPoint, int udpListenerCount, int tcpListenerCount)
        {
            _bindEndPoint = bindEndPoint;
            _udpListenerCount = udpListenerCount;
            _tcpListenerCount = tcpListenerCount;
        }

        public event AsyncEventHandler<QueryReceivedEventArgs> QueryReceived;

        public event AsyncEventHandler<ExceptionEventArgs> ExceptionThrown;

        /// <summary>
        /// Milliseconds a TCP connection may stay idle between queries.
        /// </summary>
        public int Timeout { get; set; } = 120000;

        /// <summary>
        /// Binds UDP and TCP; throws SocketException when the endpoint is taken.
        /// </summary>
        public void Start()
        {
            if (_running)
            {
                return;
            }

            try
            {
                if (_udpListenerCount > 0)
                {
                    _udp = new UdpClient(_bindEndPoint.AddressFamily);
                    _udp.Client.Bind(_bindEndPoint);
                }

                if (_tcpListenerCount > 0)
                {
                    _tcp = new TcpListener(_bindEndPoint);
                    _tcp.Start();
                }
            }
            catch
            {
                Stop();
                throw;
            }

            _running = true;
            for (var i = 0; i < _udpListenerCount; i++)
            {
                Task.Run(UdpLoopAsync);
            }

            for (var i = 0; i < _tcpListenerCount; i++)
            {
                Task.Run(TcpLoopAsync);
            }
        }

        public void Stop()
        {
            _running = false;
            _udp?.Close();
            _udp = null;
            _tcp?.Stop();
            _tcp = null;
            foreach (var client in _tcpClients.Keys.ToList())
            {
                client.Close();
            }
        }

        public void Dispose() => Stop();

        private async Task UdpLoopAsync()
        {
            var udp = _udp;
            while (_running && udp == _udp)
            {
                try
                {
                    var received = await udp.ReceiveAsync().ConfigureAwait(false);
                    var response = await HandleAsync(received.Buffer, ProtocolType.Udp, received.RemoteEndPoint).ConfigureAwait(false);
                    if (response != null)
                    {
                        await udp.SendAsync(response, response.Length, received.RemoteEndPoint).ConfigureAwait(false);
                    }
                }
                catch (Exception e) when (e is ObjectDisposedException || !_running || udp != _udp)
                {
                    return;
                }
                catch (SocketException)
                {
                    // An ICMP error for an earlier answer (client gone) surfaces on the next receive.
                }
                catch (Exception e)
                {
                    await OnExceptionAsync(e).ConfigureAwait(false);
                }
            }
        }

        private async Task TcpLoopAsync()
        {
            var listener = _tcp;
            while (_running && listener == _tcp)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (!_running || listener != _tcp)
                    {
                        return;
                    }

                    continue;
                }

                _tcpClients[client] = true;
                try
                {
                    await ServeTcpClientAsync(client).ConfigureAwait(false);
                }
                catch (Exception e) when (!(e is ObjectDisposedException || e is System.IO.IOException || e is SocketException))
                {
                    await OnExceptionAsync(e).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
                finally
                {
                    _tcpClients.TryRemove(client, out _);
                    client.Close();
                }
            }
        }

        private async Task ServeTcpClientAsync(TcpClient client)
        {
            var stream = client.GetStream();
            var remote = (IPEndPoint)client.Client.RemoteEndPoint;
            while (_running)
            {
                var read = DnsClientBase.ReadFrameAsync(stream);
                if (await Task.WhenAny(read, Task.Delay(Timeout)).ConfigureAwait(false) != read)
                {
                    return;
                }

                var query = await read.ConfigureAwait(false);
                if (query == null)
                {
                    return;
                }

                var response = await HandleAsync(query, ProtocolType.Tcp, remote).ConfigureAwait(false);
                if (response != null)
                {
                    await DnsClientBase.WriteFrameAsync(stream, response).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Raises QueryReceived and returns the encoded response, or null when nothing is sent.
        /// </summary>
        private async Task<byte[]> HandleAsync(byte[] data, ProtocolType protocol, IPEndPoint remote)
        {
            DnsMessage query;
            try
            {
                query = DnsMessage.Parse(data);
            }
            catch (Exception e)
            {
                await OnExceptionAsync(e).ConfigureAwait(false);
                return null;
            }

            if (!query.IsQuery)
            {
                return null;
            }

            var eventArgs = new QueryReceivedEventArgs(query, protocol, remote);
            try
            {
                var handlers = QueryReceived;
                if (handlers != null)
                {
                    foreach (AsyncEventHandler<QueryReceivedEventArgs> handler in handlers.GetInvocationList())
                    {
                        await handler(this, eventArgs).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                await OnExceptionAsync(e).ConfigureAwait(false);
                eventArgs.Response = null;
            }

            var response = eventArgs.Response as DnsMessage;
            if (response == null)
            {
                response = query.CreateResponseInstance();
                response.ReturnCode = ReturnCode.ServerFailure;
            }

            var encoded = response.Encode();
            if (protocol == ProtocolType.Udp)
            {
                var maxSize = Math.Max(512, (int)(query.EDnsOptions?.UdpPayloadSize ?? 0));
                if (encoded.Length > maxSize)
                {
                    encoded = Truncate(response).Encode();
                }
            }

            return encoded;
        }

        /// <summary>
        /// A copy of the response with only its questions and OPT record, flagged truncated, so the
        /// client asks again over TCP.
        /// </summary>
        private static DnsMessage Truncate(DnsMessage response)
        {
            var result = new DnsMessage
            {
                TransactionID = response.TransactionID,
                IsQuery = false,
                OperationCode = response.OperationCode,
                ReturnCode = response.ReturnCode,
                IsAuthoritiveAnswer = response.IsAuthoritiveAnswer,
                IsRecursionDesired = response.IsRecursionDesired,
                IsRecursionAllowed = response.IsRecursionAllowed,
                IsCheckingDisabled = response.IsCheckingDisabled,
                IsTruncated = true,
                Questions = response.Questions,
                AdditionalRecords = new List<DnsRecordBase>(response.AdditionalRecords.OfType<OptRecord>())
            };
            return result;
        }

        private async Task OnExceptionAsync(Exception exception)
        {
            var handlers = ExceptionThrown;
            if (handlers == null)
            {
                return;
            }

            try
            {
                foreach (AsyncEventHandler<ExceptionEventArgs> handler in handlers.GetInvocationList())
                {
                    await handler(this, new ExceptionEventArgs(exception)).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
