// Stand-in for the DnsCrypt stamp library, which no registry serves here: decodes sdns:// stamps by the
// public DNS Stamps format (DNSCrypt, DNS-over-HTTPS and DNS-over-TLS) into the fields this program reads.
using System;
using System.Text;

namespace DnsCrypt.Models
{
    public enum StampProtocol : byte
    {
        Plain = 0x00,
        DnsCrypt = 0x01,
        DoH = 0x02,
        DoT = 0x03,
    }

    public class Stamp
    {
        public StampProtocol Protocol { get; set; }
        /// <summary>DNSCrypt provider name (DNSCrypt stamps).</summary>
        public string ProviderName { get; set; }
        /// <summary>Server host name (DoH and DoT stamps).</summary>
        public string Hostname { get; set; }
    }
}

namespace DnsCrypt.Stamps
{
    using DnsCrypt.Models;

    public static class StampTools
    {
        /// <summary>Decodes an sdns:// stamp; null for text that is no DNSCrypt, DoH or DoT stamp.</summary>
        public static Stamp Decode(string stamp)
        {
            if (stamp == null || !stamp.StartsWith("sdns://", StringComparison.Ordinal)) return null;
            try
            {
                string b64 = stamp.Substring(7).Replace('-', '+').Replace('_', '/');
                byte[] bin = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
                int pos = 0;
                var protocol = (StampProtocol)Take(bin, ref pos, 1)[0];
                Take(bin, ref pos, 8); // properties
                switch (protocol)
                {
                    case StampProtocol.DnsCrypt:
                        TakeLp(bin, ref pos); // address
                        TakeLp(bin, ref pos); // public key
                        return new Stamp { Protocol = protocol, ProviderName = Encoding.UTF8.GetString(TakeLp(bin, ref pos)) };
                    case StampProtocol.DoH:
                    case StampProtocol.DoT:
                        TakeLp(bin, ref pos); // address
                        byte length; // certificate hashes: a set of length-prefixed items, 0x80 marks "more follow"
                        do
                        {
                            length = Take(bin, ref pos, 1)[0];
                            Take(bin, ref pos, length & 0x7f);
                        } while ((length & 0x80) != 0);
                        return new Stamp { Protocol = protocol, Hostname = Encoding.UTF8.GetString(TakeLp(bin, ref pos)) };
                    default:
                        return null;
                }
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static byte[] TakeLp(byte[] bin, ref int pos) => Take(bin, ref pos, Take(bin, ref pos, 1)[0]);

        private static byte[] Take(byte[] bin, ref int pos, int count)
        {
            if (pos + count > bin.Length) throw new FormatException("Stamp is truncated.");
            byte[] part = bin.AsSpan(pos, count).ToArray();
            pos += count;
            return part;
        }
    }
}
