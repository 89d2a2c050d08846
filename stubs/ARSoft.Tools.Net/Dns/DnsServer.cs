// Stand-in for DnsServer and its event types of the maker's private fork of the ARSoft.Tools.Net
// DNS library (the served ARSoft.Tools.Net 3.6.1 is net6.0-only). Written from the callers' use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
    /// tcpListenerCount accept loops run at once, each on its own thread; each loop handles its
    /// query or connection before taking the next, so the counts bound how many queries (UDP) and
    /// connections (TCP) are served concurrently. The loops wait on their sockets with short
    /// timeouts and Stop closes the sockets only after every loop has ended, so no socket is
    /// closed while an operation on it is pending (Mono does not handle that safely).
    /// </summary>
    public class DnsServer : IDisposable
    {
        private const int PollMilliseconds = 250;

        /// <summary>
        /// Milliseconds to read the rest of a TCP message once it started, or to write an answer;
        /// also how long Stop waits for a loop that is busy with a query.
        /// </summary>
        private const int TransferMilliseconds = 10000;

        private readonly IPEndPoint _bindEndPoint;
        private readonly int _udpListenerCount;
        private readonly int _tcpListenerCount;
        private readonly object _acceptLock = new object();
        private readonly List<Thread> _loops = new List<Thread>();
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
                    _udp.Client.ReceiveTimeout = PollMilliseconds;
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
            var udp = _udp;
            var tcp = _tcp;
            for (var i = 0; i < _udpListenerCount; i++)
            {
                StartLoop(() => UdpLoop(udp));
            }

            for (var i = 0; i < _tcpListenerCount; i++)
            {
                StartLoop(() => TcpLoop(tcp));
            }
        }

        public void Stop()
        {
            _running = false;
            lock (_loops)
            {
                var until = DateTime.UtcNow.AddMilliseconds(TransferMilliseconds);
                foreach (var loop in _loops.Where(o => o != Thread.CurrentThread))
                {
                    loop.Join(TimeSpan.FromMilliseconds(Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds)));
                }

                _loops.Clear();
            }

            _udp?.Close();
            _udp = null;
            _tcp?.Stop();
            _tcp = null;
        }

        public void Dispose() => Stop();

        private void StartLoop(ThreadStart loop)
        {
            var thread = new Thread(loop) { IsBackground = true, Name = "DNS server " + _bindEndPoint };
            lock (_loops)
            {
                _loops.Add(thread);
            }

            thread.Start();
        }

        private void UdpLoop(UdpClient udp)
        {
            while (_running)
            {
                IPEndPoint remote = null;
                byte[] data;
                try
                {
                    data = udp.Receive(ref remote);
                }
                catch (SocketException)
                {
                    // The poll timeout, or an ICMP error for an earlier answer (client gone).
                    continue;
                }

                var response = HandleAsync(data, ProtocolType.Udp, remote).GetAwaiter().GetResult();
                if (response != null)
                {
                    try
                    {
                        udp.Send(response, response.Length, remote);
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }

        private void TcpLoop(TcpListener listener)
        {
            while (_running)
            {
                TcpClient client = null;
                lock (_acceptLock)
                {
                    if (_running && listener.Server.Poll(PollMilliseconds * 1000, SelectMode.SelectRead) && _running)
                    {
                        client = listener.AcceptTcpClient();
                    }
                }

                if (client == null)
                {
                    continue;
                }

                try
                {
                    ServeTcpClient(client);
                }
                catch (Exception e) when (!(e is ObjectDisposedException || e is System.IO.IOException || e is SocketException))
                {
                    _ = OnExceptionAsync(e);
                }
                catch (Exception)
                {
                }
                finally
                {
                    client.Close();
                }
            }
        }

        private void ServeTcpClient(TcpClient client)
        {
            var stream = client.GetStream();
            var remote = (IPEndPoint)client.Client.RemoteEndPoint;
            client.ReceiveTimeout = client.SendTimeout = TransferMilliseconds;
            var idleSince = DateTime.UtcNow;
            while (_running)
            {
                if (!client.Client.Poll(PollMilliseconds * 1000, SelectMode.SelectRead))
                {
                    if ((DateTime.UtcNow - idleSince).TotalMilliseconds > Timeout)
                    {
                        return;
                    }

                    continue;
                }

                var query = DnsClientBase.ReadFrame(stream);
                if (query == null)
                {
                    return;
                }

                var response = HandleAsync(query, ProtocolType.Tcp, remote).GetAwaiter().GetResult();
                if (response != null)
                {
                    DnsClientBase.WriteFrame(stream, response);
                }

                idleSince = DateTime.UtcNow;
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
            return new DnsMessage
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
