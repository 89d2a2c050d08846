// Stand-in for the DNS clients of the maker's private fork of the ARSoft.Tools.Net DNS library
// (IDnsClientBase, IDnsClient, DnsClientBase, DnsClient, DnsOverTlsClient, TlsUpstreamServer,
// DnsQueryOptions; the served ARSoft.Tools.Net 3.6.1 is net6.0-only). Written from the callers' use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace ARSoft.Tools.Net.Dns
{
    public class DnsQueryOptions
    {
        public bool IsRecursionDesired { get; set; } = true;
        public bool IsCheckingDisabled { get; set; }

        public OptRecord EDnsOptions { get; set; }
    }

    public interface IDnsClientBase
    {
        Task<DnsMessage> ResolveAsync(DomainName name, RecordType recordType = RecordType.A, RecordClass recordClass = RecordClass.INet, DnsQueryOptions options = null, CancellationToken token = default);

        DnsMessage Resolve(DomainName name, RecordType recordType = RecordType.A, RecordClass recordClass = RecordClass.INet, DnsQueryOptions options = null);

        /// <summary>
        /// Sends a prepared query under a fresh transaction id; the answer carries the query's id.
        /// </summary>
        Task<DnsMessage> SendMessageAsync(DnsMessage message, CancellationToken token = default);
    }

    public interface IDnsClient : IDnsClientBase
    {
    }

    /// <summary>
    /// Tries each server in order; each transport attempt gets QueryTimeout milliseconds. Over UDP
    /// a truncated answer is asked again over TCP when TCP is enabled; with UDP disabled, TCP alone
    /// is used. Network errors and timeouts on every server give null, not an exception (only the
    /// caller's own cancellation throws).
    /// ignoreInconclusiveDNSResolution: an inconclusive answer is ServerFailure or Refused. With
    /// false it counts as a failure: the next server is asked and, when no server answers
    /// conclusively, null is returned. With true it is returned as it is.
    /// </summary>
    public abstract class DnsClientBase : IDnsClientBase
    {
        private static readonly Random _random = new Random();
        private readonly SemaphoreSlim _reuseLock = new SemaphoreSlim(1, 1);
        private Connection _reused;

        protected DnsClientBase(IEnumerable<IPAddress> servers, int queryTimeout, int port, ILog logger, bool ignoreInconclusiveDNSResolution)
        {
            Servers = servers.ToList();
            QueryTimeout = queryTimeout;
            Port = port;
            Logger = logger;
            IgnoreInconclusiveDNSResolution = ignoreInconclusiveDNSResolution;
        }

        protected IReadOnlyList<IPAddress> Servers { get; }
        protected int Port { get; }
        protected ILog Logger { get; }
        public bool IgnoreInconclusiveDNSResolution { get; }

        /// <summary>
        /// Milliseconds per transport attempt.
        /// </summary>
        public int QueryTimeout { get; set; }
        public bool IsUdpEnabled { get; set; } = true;
        public bool IsTcpEnabled { get; set; } = true;

        /// <summary>
        /// Keeps one TCP (or TLS) connection open for the next query. A query that finds it busy
        /// uses a connection of its own.
        /// </summary>
        public bool IsReuseTcpEnabled { get; set; }

        public Task<DnsMessage> ResolveAsync(DomainName name, RecordType recordType = RecordType.A, RecordClass recordClass = RecordClass.INet, DnsQueryOptions options = null, CancellationToken token = default)
        {
            options = options ?? new DnsQueryOptions();
            var query = new DnsMessage
            {
                IsQuery = true,
                OperationCode = OperationCode.Query,
                IsRecursionDesired = options.IsRecursionDesired,
                IsCheckingDisabled = options.IsCheckingDisabled,
                Questions = { new DnsQuestion(name, recordType, recordClass) }
            };
            query.EDnsOptions = options.EDnsOptions;

            return SendMessageAsync(query, token);
        }

        public DnsMessage Resolve(DomainName name, RecordType recordType = RecordType.A, RecordClass recordClass = RecordClass.INet, DnsQueryOptions options = null) =>
            ResolveAsync(name, recordType, recordClass, options).GetAwaiter().GetResult();

        public async Task<DnsMessage> SendMessageAsync(DnsMessage message, CancellationToken token = default)
        {
            ushort id;
            lock (_random)
            {
                id = (ushort)_random.Next(0x10000);
            }

            // The id is written into the encoded copy, so the caller's message is left untouched.
            var data = message.Encode();
            data[0] = (byte)(id >> 8);
            data[1] = (byte)id;

            var answer = await SendAsync(data, id, token).ConfigureAwait(false);
            if (answer != null)
            {
                answer.TransactionID = message.TransactionID;
            }

            return answer;
        }

        /// <summary>
        /// Wraps a connected TCP stream; DNS over TLS puts an SslStream around it.
        /// </summary>
        protected virtual Stream CreateStream(NetworkStream stream) => stream;

        /// <summary>
        /// The exchange runs on a thread of its own with blocking socket calls and socket timeouts
        /// instead of awaited socket operations: a socket is then never closed while an operation on
        /// it is still pending, which Mono does not handle safely (a later socket that reuses the
        /// descriptor can receive the pending operation's data).
        /// </summary>
        private Task<DnsMessage> SendAsync(byte[] query, ushort id, CancellationToken token) =>
            Task.Factory.StartNew(() => Send(query, id, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        private DnsMessage Send(byte[] query, ushort id, CancellationToken token)
        {
            foreach (var server in Servers)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    DnsMessage answer = null;
                    if (IsUdpEnabled)
                    {
                        answer = QueryUdp(server, query, id);
                    }

                    if (IsTcpEnabled && (!IsUdpEnabled || answer.IsTruncated))
                    {
                        answer = QueryTcp(server, query, id);
                    }

                    if (answer == null)
                    {
                        continue;
                    }

                    if (!IgnoreInconclusiveDNSResolution && (answer.ReturnCode == ReturnCode.ServerFailure || answer.ReturnCode == ReturnCode.Refused))
                    {
                        Logger?.Debug($"DNS server {server}:{Port} gave an inconclusive answer ({answer.ReturnCode}), trying the next server");
                        continue;
                    }

                    return answer;
                }
                catch (Exception e) when (!token.IsCancellationRequested)
                {
                    Logger?.Debug($"DNS query to {server}:{Port} failed: {e.Message}");
                }
            }

            return null;
        }

        private DnsMessage QueryUdp(IPAddress server, byte[] query, ushort id)
        {
            using (var udp = new UdpClient(server.AddressFamily))
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(QueryTimeout);
                udp.Connect(server, Port);
                udp.Send(query, query.Length);
                while (true)
                {
                    // Datagrams that are not the answer to this query are skipped.
                    udp.Client.ReceiveTimeout = RemainingMilliseconds(deadline);
                    IPEndPoint remote = null;
                    var data = udp.Receive(ref remote);
                    try
                    {
                        var answer = DnsMessage.Parse(data);
                        if (!answer.IsQuery && answer.TransactionID == id)
                        {
                            return answer;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private DnsMessage QueryTcp(IPAddress server, byte[] query, ushort id)
        {
            if (!IsReuseTcpEnabled || !_reuseLock.Wait(0))
            {
                using (var connection = new Connection(server))
                {
                    return OpenAndExchange(connection);
                }
            }

            try
            {
                var reused = _reused != null && _reused.Server.Equals(server);
                if (!reused)
                {
                    _reused?.Dispose();
                    _reused = new Connection(server);
                }

                try
                {
                    return reused ? Exchange(_reused, query, id, DateTime.UtcNow.AddMilliseconds(QueryTimeout)) : OpenAndExchange(_reused);
                }
                catch (IOException) when (reused)
                {
                    // The kept connection was closed by the server meanwhile: one fresh attempt.
                    _reused.Dispose();
                    _reused = new Connection(server);
                    return OpenAndExchange(_reused);
                }
            }
            catch
            {
                _reused?.Dispose();
                _reused = null;
                throw;
            }
            finally
            {
                _reuseLock.Release();
            }

            DnsMessage OpenAndExchange(Connection connection)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(QueryTimeout);
                // The send timeout also bounds the connect.
                connection.Tcp.SendTimeout = RemainingMilliseconds(deadline);
                connection.Tcp.Connect(connection.Server, Port);
                connection.Tcp.ReceiveTimeout = connection.Tcp.SendTimeout = RemainingMilliseconds(deadline);
                connection.Stream = CreateStream(connection.Tcp.GetStream());
                return Exchange(connection, query, id, deadline);
            }
        }

        private static DnsMessage Exchange(Connection connection, byte[] query, ushort id, DateTime deadline)
        {
            connection.Tcp.ReceiveTimeout = connection.Tcp.SendTimeout = RemainingMilliseconds(deadline);
            WriteFrame(connection.Stream, query);
            var data = ReadFrame(connection.Stream) ?? throw new IOException("Connection closed by the DNS server");
            var answer = DnsMessage.Parse(data);
            if (answer.IsQuery || answer.TransactionID != id)
            {
                throw new IOException("The DNS server sent an answer to another query");
            }

            return answer;
        }

        /// <summary>
        /// Milliseconds left until the deadline, for socket timeouts (0 would mean no timeout).
        /// </summary>
        private static int RemainingMilliseconds(DateTime deadline)
        {
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0)
            {
                throw new TimeoutException("No answer in time");
            }

            return left;
        }

        internal static void WriteFrame(Stream stream, byte[] message)
        {
            var frame = new byte[message.Length + 2];
            frame[0] = (byte)(message.Length >> 8);
            frame[1] = (byte)message.Length;
            Array.Copy(message, 0, frame, 2, message.Length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads one length-prefixed message; null when the peer closed before a new message.
        /// </summary>
        internal static byte[] ReadFrame(Stream stream)
        {
            var prefix = ReadExact(stream, 2);
            if (prefix == null)
            {
                return null;
            }

            return ReadExact(stream, (prefix[0] << 8) | prefix[1]) ?? throw new IOException("Connection closed inside a message");
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return read == 0 ? null : throw new IOException("Connection closed inside a message");
                }

                read += n;
            }

            return buffer;
        }

        private sealed class Connection : IDisposable
        {
            public Connection(IPAddress server)
            {
                Server = server;
                Tcp = new TcpClient(server.AddressFamily);
            }

            public IPAddress Server { get; }
            public TcpClient Tcp { get; }
            public Stream Stream { get; set; }

            public void Dispose()
            {
                Stream?.Dispose();
                Tcp.Close();
            }
        }
    }

    public class DnsClient : DnsClientBase, IDnsClient
    {
        public DnsClient(IPAddress address, int queryTimeout, int port, ILog logger, bool ignoreInconclusiveDNSResolution)
            : this(new[] { address }, queryTimeout, port, logger, ignoreInconclusiveDNSResolution)
        {
        }

        public DnsClient(IEnumerable<IPAddress> addresses, int queryTimeout, int port, ILog logger, bool ignoreInconclusiveDNSResolution)
            : base(addresses, queryTimeout, port, logger, ignoreInconclusiveDNSResolution)
        {
        }
    }

    /// <summary>
    /// DNS over TLS (RFC 7858): TCP framing inside TLS 1.2, SNI = AuthName. The certificate chain
    /// is not required to be trusted; the certificate must name AuthName as its subject CN or as a
    /// DNS subject alternative name (no name check when AuthName is empty).
    /// </summary>
    public class DnsOverTlsClient : DnsClientBase, IDnsClient
    {
        private readonly TlsUpstreamServer _server;

        public DnsOverTlsClient(TlsUpstreamServer server, int queryTimeout, int port, ILog logger, bool ignoreInconclusiveDNSResolution)
            : base(new[] { server.IPAddress }, queryTimeout, port, logger, ignoreInconclusiveDNSResolution)
        {
            _server = server;
            IsUdpEnabled = false;
            IsTcpEnabled = true;
        }

        protected override Stream CreateStream(NetworkStream stream)
        {
            var ssl = new SslStream(stream, false, ValidateServerCertificate);
            ssl.AuthenticateAsClient(_server.AuthName ?? _server.IPAddress.ToString(), null, SslProtocols.Tls12, false);
            return ssl;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (certificate == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(_server.AuthName))
            {
                return true;
            }

            var cert = new X509Certificate2(certificate);
            var names = new List<string> { cert.GetNameInfo(X509NameType.SimpleName, false), cert.GetNameInfo(X509NameType.DnsName, false) };
            var alternativeNames = cert.Extensions["2.5.29.17"];
            if (alternativeNames != null)
            {
                // Formatted as "DNS Name=x, ..." on .NET Framework and "DNS:x, ..." elsewhere.
                names.AddRange(alternativeNames.Format(false).Split(',', '\r', '\n').Select(o => o.Trim())
                    .Where(o => o.StartsWith("DNS Name=") || o.StartsWith("DNS:")).Select(o => o.Substring(o.IndexOfAny(new[] { '=', ':' }) + 1)));
            }

            if (names.Any(o => string.Equals(o, _server.AuthName, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            Logger?.Debug($"TLS certificate of {_server.IPAddress} ({cert.Subject}) does not name {_server.AuthName}");
            return false;
        }
    }

    /// <summary>
    /// A DNS over TLS server as the settings JSON names it.
    /// </summary>
    public class TlsUpstreamServer
    {
        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// The TLS server name (SNI) the certificate must carry.
        /// </summary>
        public string AuthName { get; set; }

        public override string ToString() => $"{IPAddress} ({AuthName})";
    }
}
