/*
 * Holds a six-byte hardware address, built empty, from a byte array or from a colon- or
 * hyphen-separated hex string, and compares, hashes and prints it by its bytes. ToString emits
 * hyphen-separated hex that the string constructor accepts again.
 */
using System;
using System.Linq;

namespace bralatra.type
{
    /// <summary>
    /// A Class that represents an MAC address
    /// </summary>
    public class MAC : IComparable<MAC>
    {
        /// <summary>
        /// The MAC address bytes
        /// </summary>
        private readonly byte[] mac;

        /// <summary>
        /// return bytes of MAC
        /// </summary>
        public byte[] Bytes => mac.Slice();

        /// <summary>
        /// Create an empty MAC Address
        /// </summary>
        public MAC()
        {
            mac = new byte[ 6 ];
        }

        public MAC(byte[] macBytes) : this()
        {
            // Any length other than six is rejected, so the internal array keeps exactly six
            // bytes.
            if (macBytes.Length != 6)
            {
                throw new ArgumentOutOfRangeException(nameof(macBytes), "MAC bytes need to be exactly 6 bytes");
            }

            Array.Copy(macBytes, 0, mac, 0, 6);
        }

        public MAC(String smac) : this()
        {
            String[] parts = null;
            // A string with any colon is split on colons and every other string on hyphens, so
            // "00-1A-2B-3C-4D-5E" and "00:1a:2b:3c:4d:5e" both give six parts.
            if (smac.Contains(":"))
            {
                parts = smac.Split(':');
            }
            else
            {
                parts = smac.Split('-');
            }

            if (parts.Length != 6) throw new ArgumentException(nameof(smac), "MAC needs 6 bytes");
            for (int i = 0; i < 6; i++)
            {
                // Each part is read as base-16, so a part that is not hex or exceeds FF makes
                // Convert throw.
                mac[i] = Convert.ToByte(parts[i], 16);
            }
        }

        public override string ToString() => BitConverter.ToString(mac);

        public override int GetHashCode()
        {
            int hashCode = 0;
            foreach (byte b in mac)
            {
                // Each step shifts the running value 16 bits left, pushing earlier bytes out of
                // the 32-bit int; a MAC ending in 0x12, 0x34 hashes to 0x00120034.
                hashCode = (hashCode << 16) ^ b;
            }

            return hashCode;
        }

        public override bool Equals(object obj)
        {
            return (obj is MAC) && mac.AreEqual((obj as MAC).mac);
        }

        public int CompareTo(MAC other)
        {
            for (int i = 0; i < 6; i++)
            {
                // Orders byte by byte from the first byte; the result is the difference of the
                // first unequal pair, e.g. 0x0A against 0x0C gives -2.
                int difference = mac[i] - other.mac[i];
                if (difference != 0) return difference;
            }

            return 0;
        }
    }
}
