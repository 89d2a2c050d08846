// Stand-in for ARSoft.Tools.Net.DomainName of the maker's private fork of the ARSoft.Tools.Net DNS
// library (the served ARSoft.Tools.Net 3.6.1 is net6.0-only). Written from the callers' use.
using System;
using System.Linq;

namespace ARSoft.Tools.Net
{
    /// <summary>
    /// A DNS name as its labels. Compares case-insensitively; ToString has no trailing dot.
    /// </summary>
    public class DomainName : IEquatable<DomainName>
    {
        public static readonly DomainName Root = new DomainName(new string[0]);

        public DomainName(string[] labels)
        {
            Labels = labels ?? new string[0];
        }

        public string[] Labels { get; }

        public static DomainName Parse(string name)
        {
            if (!TryParse(name, out var result))
            {
                throw new ArgumentException($"'{name}' is not a valid domain name", nameof(name));
            }

            return result;
        }

        public static bool TryParse(string name, out DomainName domainName)
        {
            domainName = null;
            if (name == null)
            {
                return false;
            }

            name = name.Trim();
            if (name.EndsWith("."))
            {
                name = name.Substring(0, name.Length - 1);
            }

            if (name.Length == 0)
            {
                domainName = Root;
                return true;
            }

            var labels = name.Split('.');
            if (name.Length > 253 || labels.Any(o => o.Length == 0 || o.Length > 63))
            {
                return false;
            }

            domainName = new DomainName(labels);
            return true;
        }

        public override string ToString() => string.Join(".", Labels);

        public bool Equals(DomainName other) =>
            !ReferenceEquals(other, null) && Labels.SequenceEqual(other.Labels, StringComparer.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as DomainName);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());

        public static bool operator ==(DomainName a, DomainName b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        public static bool operator !=(DomainName a, DomainName b) => !(a == b);
    }
}
