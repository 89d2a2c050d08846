// Stand-in for DnsMessageBase and DnsMessage of the maker's private fork of the ARSoft.Tools.Net
// DNS library (the served ARSoft.Tools.Net 3.6.1 is net6.0-only). Written from the callers' use;
// header, question, name and record framing are parsed and written by the served DNS 7.0.0 package,
// the EDNS0 options (OPT RDATA) here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DnsProto = DNS.Protocol;
using DnsRecords = DNS.Protocol.ResourceRecords;

namespace ARSoft.Tools.Net.Dns
{
    public abstract class DnsMessageBase
    {
        public ushort TransactionID { get; set; }
        public bool IsQuery { get; set; }
        public OperationCode OperationCode { get; set; }
        public ReturnCode ReturnCode { get; set; }
        public List<DnsRecordBase> AdditionalRecords { get; set; } = new List<DnsRecordBase>();

        /// <summary>
        /// Setting true adds an OptRecord to AdditionalRecords when there is none; false removes it.
        /// </summary>
        public bool IsEDnsEnabled
        {
            get => EDnsOptions != null;
            set
            {
                if (!value)
                {
                    EDnsOptions = null;
                }
                else if (EDnsOptions == null)
                {
                    EDnsOptions = new OptRecord();
                }
            }
        }

        /// <summary>
        /// The OptRecord in AdditionalRecords (null when there is none); setting replaces it.
        /// </summary>
        public OptRecord EDnsOptions
        {
            get => AdditionalRecords.OfType<OptRecord>().FirstOrDefault();
            set
            {
                AdditionalRecords.RemoveAll(o => o is OptRecord);
                if (value != null)
                {
                    AdditionalRecords.Add(value);
                }
            }
        }
    }

    public class DnsMessage : DnsMessageBase
    {
        public List<DnsQuestion> Questions { get; set; } = new List<DnsQuestion>();
        public List<DnsRecordBase> AnswerRecords { get; set; } = new List<DnsRecordBase>();
        public List<DnsRecordBase> AuthorityRecords { get; set; } = new List<DnsRecordBase>();
        public bool IsAuthoritiveAnswer { get; set; }
        public bool IsTruncated { get; set; }
        public bool IsRecursionDesired { get; set; }
        public bool IsRecursionAllowed { get; set; }
        public bool IsAuthenticData { get; set; }
        public bool IsCheckingDisabled { get; set; }

        /// <summary>
        /// A response to this query: same id, questions, opcode, RD and CD flags; an empty OptRecord
        /// with the same UDP payload size when the query has EDNS.
        /// </summary>
        public DnsMessage CreateResponseInstance()
        {
            var response = new DnsMessage
            {
                TransactionID = TransactionID,
                IsQuery = false,
                OperationCode = OperationCode,
                IsRecursionDesired = IsRecursionDesired,
                IsCheckingDisabled = IsCheckingDisabled,
                Questions = new List<DnsQuestion>(Questions)
            };
            if (EDnsOptions != null)
            {
                response.EDnsOptions = new OptRecord(EDnsOptions.UdpPayloadSize);
            }

            return response;
        }

        public static DnsMessage Parse(byte[] data) => DnsWire.Decode(data);

        public byte[] Encode() => DnsWire.Encode(this);

        public override string ToString() =>
            $"id={TransactionID} {(IsQuery ? "query" : "response")} rcode={ReturnCode} q=[{string.Join("; ", Questions)}] an=[{string.Join("; ", AnswerRecords)}] ar=[{string.Join("; ", AdditionalRecords)}]";
    }

    /// <summary>
    /// Conversion between these types and the DNS package's wire format.
    /// </summary>
    internal static class DnsWire
    {
        public static DnsProto.Domain ToDomain(DomainName name) => new DnsProto.Domain(name.Labels);

        public static DomainName FromDomain(DnsProto.Domain domain)
        {
            var text = domain.ToString();
            return text.Length == 0 ? DomainName.Root : new DomainName(text.Split('.'));
        }

        public static byte[] Encode(DnsMessage message)
        {
            // Only the low four bits of ReturnCode go into the header, and no extended return code
            // is written to the OPT record, so codes above 15 are cut. ARSoft.Tools.Net instead
            // carries the upper bits in the OPT record.
            var header = new DnsProto.Header
            {
                Id = message.TransactionID,
                Response = !message.IsQuery,
                OperationCode = (DnsProto.OperationCode)(int)message.OperationCode,
                AuthorativeServer = message.IsAuthoritiveAnswer,
                Truncated = message.IsTruncated,
                RecursionDesired = message.IsRecursionDesired,
                RecursionAvailable = message.IsRecursionAllowed,
                AuthenticData = message.IsAuthenticData,
                CheckingDisabled = message.IsCheckingDisabled,
                ResponseCode = (DnsProto.ResponseCode)((int)message.ReturnCode & 0xF),
                QuestionCount = message.Questions.Count,
                AnswerRecordCount = message.AnswerRecords.Count,
                AuthorityRecordCount = message.AuthorityRecords.Count,
                AdditionalRecordCount = message.AdditionalRecords.Count
            };

            var result = new List<byte>(header.ToArray());
            foreach (var question in message.Questions)
            {
                result.AddRange(new DnsProto.Question(ToDomain(question.Name), (DnsProto.RecordType)(int)question.RecordType, (DnsProto.RecordClass)(int)question.RecordClass).ToArray());
            }

            // Every record name is written in full, without compression pointers, whereas
            // ARSoft.Tools.Net compresses repeated names; the message is longer but still valid.
            foreach (var record in message.AnswerRecords.Concat(message.AuthorityRecords).Concat(message.AdditionalRecords))
            {
                result.AddRange(new DnsRecords.ResourceRecord(ToDomain(record.Name), record.EncodeRData(), (DnsProto.RecordType)(int)record.RecordType,
                    (DnsProto.RecordClass)(int)record.RecordClass, TimeSpan.FromSeconds((uint)record.TimeToLive)).ToArray());
            }

            return result.ToArray();
        }

        public static DnsMessage Decode(byte[] data)
        {
            var header = DnsProto.Header.FromArray(data);
            var message = new DnsMessage
            {
                TransactionID = (ushort)header.Id,
                IsQuery = !header.Response,
                OperationCode = (OperationCode)(int)header.OperationCode,
                IsAuthoritiveAnswer = header.AuthorativeServer,
                IsTruncated = header.Truncated,
                IsRecursionDesired = header.RecursionDesired,
                IsRecursionAllowed = header.RecursionAvailable,
                IsAuthenticData = header.AuthenticData,
                IsCheckingDisabled = header.CheckingDisabled,
                ReturnCode = (ReturnCode)(int)header.ResponseCode
            };

            try
            {
                var offset = header.Size;
                message.Questions.AddRange(DnsProto.Question.GetAllFromArray(data, offset, header.QuestionCount, out offset)
                    .Select(o => new DnsQuestion(FromDomain(o.Name), (RecordType)(int)o.Type, (RecordClass)(int)o.Class)));
                message.AnswerRecords.AddRange(ReadRecords(data, ref offset, header.AnswerRecordCount));
                message.AuthorityRecords.AddRange(ReadRecords(data, ref offset, header.AuthorityRecordCount));
                message.AdditionalRecords.AddRange(ReadRecords(data, ref offset, header.AdditionalRecordCount));
            }
            catch (Exception) when (header.Truncated)
            {
                // A truncated UDP answer may end in the middle of a record; what was read is kept.
            }

            return message;
        }

        private static IEnumerable<DnsRecordBase> ReadRecords(byte[] data, ref int offset, int count) =>
            DnsRecords.ResourceRecordFactory.GetAllFromArray(data, offset, count, out offset).Select(FromWire).ToList();

        /// <summary>
        /// The DNS package keeps the received RDATA, which may hold compression pointers into the
        /// message, so records holding names are rebuilt from their decoded fields.
        /// </summary>
        private static DnsRecordBase FromWire(DnsRecords.IResourceRecord record)
        {
            var name = FromDomain(record.Name);
            var ttl = (int)(long)record.TimeToLive.TotalSeconds;
            var recordType = (RecordType)(int)record.Type;
            var recordClass = (RecordClass)(int)record.Class;
            DnsRecordBase result;
            switch (record)
            {
                case DnsRecords.IPAddressResourceRecord ip:
                    result = recordType == RecordType.A ? new ARecord(name, ttl, ip.IPAddress) : (DnsRecordBase)new AaaaRecord(name, ttl, ip.IPAddress);
                    break;
                case DnsRecords.TextResourceRecord txt:
                    result = new TxtRecord(name, ttl, txt.TextData.Select(o => o.ToString(Encoding.UTF8)));
                    break;
                case DnsRecords.CanonicalNameResourceRecord cname:
                    result = new CNameRecord(name, ttl, FromDomain(cname.CanonicalDomainName));
                    break;
                case DnsRecords.PointerResourceRecord ptr:
                    result = new PtrRecord(name, ttl, FromDomain(ptr.PointerDomainName));
                    break;
                case DnsRecords.NameServerResourceRecord ns:
                    result = Raw(new DnsRecords.NameServerResourceRecord(record.Name, ns.NSDomainName, record.TimeToLive));
                    break;
                case DnsRecords.MailExchangeResourceRecord mx:
                    result = Raw(new DnsRecords.MailExchangeResourceRecord(record.Name, mx.Preference, mx.ExchangeDomainName, record.TimeToLive));
                    break;
                case DnsRecords.ServiceResourceRecord srv:
                    result = Raw(new DnsRecords.ServiceResourceRecord(record.Name, srv.Priority, srv.Weight, srv.Port, srv.Target, record.TimeToLive));
                    break;
                case DnsRecords.StartOfAuthorityResourceRecord soa:
                    result = Raw(new DnsRecords.StartOfAuthorityResourceRecord(record.Name, soa.MasterDomainName, soa.ResponsibleDomainName, soa.SerialNumber,
                        soa.RefreshInterval, soa.RetryInterval, soa.ExpireInterval, soa.MinimumTimeToLive, record.TimeToLive));
                    break;
                default:
                    return recordType == RecordType.Opt ? OptRecord.Decode(ttl, (ushort)recordClass, record.Data) : Raw(record);
            }

            result.RecordClass = recordClass;
            return result;

            DnsRecordBase Raw(DnsRecords.IResourceRecord raw) => new UnknownRecord(name, recordType, recordClass, ttl, raw.Data);
        }
    }
}
