// Stand-in for the record, question and EDNS0 types of the maker's private fork of the
// ARSoft.Tools.Net DNS library (the served ARSoft.Tools.Net 3.6.1 is net6.0-only). Written from the
// callers' use; the wire format of each record is built with the served DNS 7.0.0 package.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using DnsProto = DNS.Protocol;

namespace ARSoft.Tools.Net.Dns
{
    public enum RecordType : ushort
    {
        Invalid = 0,
        A = 1,
        Ns = 2,
        CName = 5,
        Soa = 6,
        Wks = 11,
        Ptr = 12,
        HInfo = 13,
        Mx = 15,
        Txt = 16,
        Aaaa = 28,
        Srv = 33,
        Naptr = 35,
        Opt = 41,
        Ds = 43,
        RrSig = 46,
        NSec = 47,
        DnsKey = 48,
        Tlsa = 52,
        Svcb = 64,
        Https = 65,
        Axfr = 252,
        Any = 255,
        Caa = 257,
    }

    public enum RecordClass : ushort
    {
        Invalid = 0,
        INet = 1,
        Chaos = 3,
        None = 254,
        Any = 255,
    }

    public enum ReturnCode : ushort
    {
        NoError = 0,
        FormatError = 1,
        ServerFailure = 2,
        NxDomain = 3,
        NotImplemented = 4,
        Refused = 5,
        YXDomain = 6,
        YXRRSet = 7,
        NXRRSet = 8,
        NotAuthoritive = 9,
        NotZone = 10,
    }

    public enum OperationCode : byte
    {
        Query = 0,
        InverseQuery = 1,
        Status = 2,
        Notify = 4,
        Update = 5,
    }

    /// <summary>
    /// EDNS0 option codes. Any ushort casts to it; the named ones are the standard codes, which
    /// decode as <see cref="StandardOption"/>, every other code decodes as <see cref="UnknownOption"/>.
    /// </summary>
    public enum EDnsOptionType : ushort
    {
        NsId = 3,
        Dau = 5,
        Dhu = 6,
        N3U = 7,
        ClientSubnet = 8,
        Expire = 9,
        Cookie = 10,
        TcpKeepAlive = 11,
        Padding = 12,
        Chain = 13,
        KeyTag = 14,
        ExtendedDnsError = 15,
    }

    public class DnsQuestion
    {
        public DnsQuestion(DomainName name, RecordType recordType, RecordClass recordClass)
        {
            Name = name;
            RecordType = recordType;
            RecordClass = recordClass;
        }

        public DomainName Name { get; }
        public RecordType RecordType { get; }
        public RecordClass RecordClass { get; }

        public override string ToString() => $"{Name} {RecordClass} {RecordType}";
    }

    public abstract class DnsRecordBase
    {
        protected DnsRecordBase(DomainName name, RecordType recordType, RecordClass recordClass, int timeToLive)
        {
            Name = name;
            RecordType = recordType;
            RecordClass = recordClass;
            TimeToLive = timeToLive;
        }

        public DomainName Name { get; }
        public RecordType RecordType { get; }
        public RecordClass RecordClass { get; protected internal set; }
        public int TimeToLive { get; set; }

        /// <summary>
        /// The RDATA in wire format, without name compression.
        /// </summary>
        internal abstract byte[] EncodeRData();

        protected virtual string RDataText => BitConverter.ToString(EncodeRData());

        public override string ToString() => $"{Name} {TimeToLive} {RecordClass} {RecordType} {RDataText}";
    }

    public abstract class AddressRecordBase : DnsRecordBase
    {
        protected AddressRecordBase(DomainName name, RecordType recordType, int timeToLive, IPAddress address)
            : base(name, recordType, RecordClass.INet, timeToLive)
        {
            Address = address;
        }

        public IPAddress Address { get; }

        internal override byte[] EncodeRData() => Address.GetAddressBytes();

        protected override string RDataText => Address.ToString();
    }

    public class ARecord : AddressRecordBase
    {
        public ARecord(DomainName name, int timeToLive, IPAddress address) : base(name, RecordType.A, timeToLive, address)
        {
        }
    }

    public class AaaaRecord : AddressRecordBase
    {
        public AaaaRecord(DomainName name, int timeToLive, IPAddress address) : base(name, RecordType.Aaaa, timeToLive, address)
        {
        }
    }

    public class TxtRecord : DnsRecordBase
    {
        /// <summary>
        /// Text longer than 255 bytes is split into several character strings.
        /// </summary>
        public TxtRecord(DomainName name, int timeToLive, string textData)
            : this(name, timeToLive, Split(textData ?? ""))
        {
        }

        public TxtRecord(DomainName name, int timeToLive, IEnumerable<string> textParts)
            : base(name, RecordType.Txt, RecordClass.INet, timeToLive)
        {
            TextParts = textParts.ToList();
        }

        public List<string> TextParts { get; }

        public string TextData => string.Concat(TextParts);

        internal override byte[] EncodeRData() =>
            TextParts.SelectMany(o => new DnsProto.CharacterString(o, Encoding.UTF8).ToArray()).ToArray();

        private static IEnumerable<string> Split(string text)
        {
            var parts = new List<string>();
            var start = 0;
            var bytes = 0;
            for (var i = 0; i < text.Length;)
            {
                var length = char.IsSurrogatePair(text, i) ? 2 : 1;
                var count = Encoding.UTF8.GetByteCount(text.Substring(i, length));
                if (bytes + count > 255)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i;
                    bytes = 0;
                }

                bytes += count;
                i += length;
            }

            parts.Add(text.Substring(start));
            return parts;
        }

        protected override string RDataText => string.Join(" ", TextParts.Select(o => "\"" + o + "\""));
    }

    public abstract class NameRecordBase : DnsRecordBase
    {
        protected NameRecordBase(DomainName name, RecordType recordType, int timeToLive, DomainName target)
            : base(name, recordType, RecordClass.INet, timeToLive)
        {
            Target = target;
        }

        protected DomainName Target { get; }

        internal override byte[] EncodeRData() => DnsWire.ToDomain(Target).ToArray();

        protected override string RDataText => Target + ".";
    }

    public class CNameRecord : NameRecordBase
    {
        public CNameRecord(DomainName name, int timeToLive, DomainName canonicalName) : base(name, RecordType.CName, timeToLive, canonicalName)
        {
        }

        public DomainName CanonicalName => Target;
    }

    public class PtrRecord : NameRecordBase
    {
        public PtrRecord(DomainName name, int timeToLive, DomainName pointerDomainName) : base(name, RecordType.Ptr, timeToLive, pointerDomainName)
        {
        }

        public DomainName PointerDomainName => Target;
    }

    /// <summary>
    /// Any other record type, kept as its raw (uncompressed) RDATA so it forwards unchanged.
    /// </summary>
    public class UnknownRecord : DnsRecordBase
    {
        public UnknownRecord(DomainName name, RecordType recordType, RecordClass recordClass, int timeToLive, byte[] recordData)
            : base(name, recordType, recordClass, timeToLive)
        {
            RecordData = recordData ?? new byte[0];
        }

        public byte[] RecordData { get; }

        internal override byte[] EncodeRData() => RecordData;
    }

    /// <summary>
    /// The EDNS0 pseudo record: its class carries the UDP payload size, its TTL the extended flags.
    /// </summary>
    public class OptRecord : DnsRecordBase
    {
        public OptRecord() : this(4096)
        {
        }

        public OptRecord(ushort udpPayloadSize) : base(DomainName.Root, RecordType.Opt, (RecordClass)udpPayloadSize, 0)
        {
            Options = new List<EDnsOptionBase>();
        }

        public ushort UdpPayloadSize
        {
            get => (ushort)RecordClass;
            set => RecordClass = (RecordClass)value;
        }

        public List<EDnsOptionBase> Options { get; set; }

        internal override byte[] EncodeRData()
        {
            var result = new List<byte>();
            foreach (var option in Options)
            {
                var data = option.Data ?? new byte[0];
                result.Add((byte)((ushort)option.Type >> 8));
                result.Add((byte)option.Type);
                result.Add((byte)(data.Length >> 8));
                result.Add((byte)data.Length);
                result.AddRange(data);
            }

            return result.ToArray();
        }

        internal static OptRecord Decode(int timeToLive, ushort udpPayloadSize, byte[] data)
        {
            var record = new OptRecord(udpPayloadSize) { TimeToLive = timeToLive };
            for (var i = 0; i + 4 <= data.Length;)
            {
                var type = (EDnsOptionType)((data[i] << 8) | data[i + 1]);
                var length = Math.Min((data[i + 2] << 8) | data[i + 3], data.Length - i - 4);
                var value = new byte[length];
                Array.Copy(data, i + 4, value, 0, length);
                // Every named code is kept raw as a StandardOption in this stub, unlike
                // ARSoft.Tools.Net, which decodes codes such as ClientSubnet or Cookie into their
                // own option classes.
                record.Options.Add(Enum.IsDefined(typeof(EDnsOptionType), type) ? new StandardOption(type, value) : (EDnsOptionBase)new UnknownOption(type, value));
                i += 4 + length;
            }

            return record;
        }

        protected override string RDataText => $"udp={UdpPayloadSize} " + string.Join(" ", Options.Select(o => $"{(ushort)o.Type}:{BitConverter.ToString(o.Data ?? new byte[0]).Replace("-", "")}"));
    }

    public abstract class EDnsOptionBase
    {
        protected EDnsOptionBase(EDnsOptionType type, byte[] data)
        {
            Type = type;
            Data = data ?? new byte[0];
        }

        public EDnsOptionType Type { get; }

        public byte[] Data { get; set; }
    }

    /// <summary>
    /// An option whose code has no standard meaning, such as the agent's private codes.
    /// </summary>
    public class UnknownOption : EDnsOptionBase
    {
        public UnknownOption(EDnsOptionType type, byte[] data) : base(type, data)
        {
        }
    }

    /// <summary>
    /// An option with a standard code (one named in <see cref="EDnsOptionType"/>), kept raw.
    /// </summary>
    public class StandardOption : EDnsOptionBase
    {
        public StandardOption(EDnsOptionType type, byte[] data) : base(type, data)
        {
        }
    }
}
