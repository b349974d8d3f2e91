using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;

using System.Net;

using bralatra.type.arithmetics;

namespace bralatra.type
{
    /// <summary>
    /// Representative class for IPv6 addresses and networks.
    /// IPv6 addresses consist of 8 ushort words, the first word holding the most significant bits.
    /// </summary>
    public class IPv6
    {
        /// <summary>
        /// IPv6 notation for this->IP.
        /// </summary>
        private readonly ushort[] value;

        /// <summary>
        /// Network mask of IP Address
        /// </summary>
        private readonly uint mask;

        /// <summary>
        /// Get Netmask for IPv6.
        /// </summary>
        public uint Netmask => mask;
        
        /// <summary>
        /// the "0.0.0.0/0" / "::/0" IP Address
        /// </summary>
        public static readonly IPv6 ANY = new IPv6(new byte[17]);

        /// <summary>
        /// The IPv4 Address Space in IPv6 notation
        /// </summary>
        public static readonly IPv6 V4Space = IPv6.Parse("::ffff:0:0/96");

        /// <summary>
        /// Loopback IPv6 Address
        /// </summary>
        public static readonly IPv6 Loopback = IPv6.Parse("::1");
        
        /// <summary>
        /// Create ANY (discouraged, use static field IPv6.ANY instead)
        /// </summary>
        public IPv6()
        {
            value = new ushort[ 8 ];
            mask = 0;
        }

        /// <summary>
        /// Craete netmask only
        /// </summary>
        /// <param name="netmask">mask width</param>
        public IPv6(uint netmask)
        {
            value = new ushort[ 8 ];
            mask = netmask;
        }

        /// <summary>
        /// Create IP from IP and netmask
        /// </summary>
        /// <param name="ip">IP for new object</param>
        /// <param name="netmask">new netmask</param>
        public IPv6(IPv6 ip,uint netmask) : this(ip.value,netmask)
        {
        }

        /// <summary>
        /// Create IPv6 address from 8 ushort (uint16) words (array) and given netmask. For words contain words[0..8].
        /// Given array can be shorter than 8 words, in that case missing values are assumed to be 0
        /// </summary>
        /// <param name="words">Words of IP address</param>
        /// <param name="netmask">Network mask</param>
        public IPv6(ushort[] words,uint netmask)
        {
            // More than eight words cannot form an address and are rejected.
            if(words.Length > 8) throw new ArgumentOutOfRangeException(nameof(words));
            value = words.Slice(0,8);
            mask = netmask;
        }
        
        /// <summary>
        /// Create IPv6 from raw Bytes (only BE supported) and given netmask.
        /// The given netmask replaces any network mask taken from the bytes.
        /// </summary>
        /// <param name="bytes">Address Bytes</param>
        /// <param name="netmask">IP4/IPv6 network mask</param>
        public IPv6(byte[] bytes,uint netmask) : this(bytes)
        {
            // Runs after this(bytes), so it overrides the length-derived mask: 4 bytes with
            // netmask 24 keep 24, not 96.
            mask = netmask;
        }
        
        /// <summary>
        /// Create IP from raw Bytes (only BE supported).
        /// 16 bytes give an address with network mask 128, 17 bytes carry the network mask in the last byte,
        /// 4 bytes give an IPv4 address in IPv6 notation with network mask 96.
        /// </summary>
        /// <param name="bytes">Address Bytes</param>
        public IPv6(byte[] bytes) : this()
        {
            if(bytes.Length == 16)
            {
                // Big-endian: word i is bytes[2i] as high byte and bytes[2i+1] as low byte, e.g.
                // 0x20, 0x01 give 0x2001.
                for (int i = 0; i < 8; i++) value[i] = (ushort) ((bytes[i << 1] << 8) | (bytes[(i << 1) + 1]));
                mask = 128;
            }else if (bytes.Length == 17)
            {
                for (int i = 0; i < 8; i++) value[i] = (ushort) ((bytes[i << 1] << 8) | (bytes[(i << 1) + 1]));
                mask = bytes[16];                
            }else if (bytes.Length == 4)
            {
                value[5] = 0xffff;
                value[6] = (ushort) ((bytes[0] << 8) | (bytes[1]));
                value[7] = (ushort) ((bytes[2] << 8) | (bytes[3]));
                mask = 96;
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(bytes));
            }
        }

        /// <summary>
        /// Network of instance is always address without host-part (decimal 0 in host part).
        /// </summary>
        public IPv6 Network {
            get{
                // Must return early: a mask of 128 would make idx 8, past the last word.
                if(mask == 128) return this;
                ushort[] network = value.Slice();
                // idx is the word where the prefix ends, remainder the prefix bits kept in it.
                // E.g. /52: idx 3, remainder 4, word 3 masked with 0xf000, words 4 to 7 cleared.
                uint idx = mask >> 4;
                uint remainder = mask & 0xf;
                // With remainder 0 the ushort cast of 0xffff << 16 is 0, so the whole word is
                // cleared.
                network[idx] &= (ushort)(0xffff << (16 - (int)remainder));
                for( uint i = idx+1; i < 8; i++ )
                {
                    network[ i ] = 0;
                }
                return new IPv6(network,mask);
            }
        }
        
        /// <summary>
        /// Check whether this network Contains given IP
        /// </summary>
        /// <param name="ip">Address to test for contained in this network</param>
        public bool Contains(IPv6 ip)
        {
            // A network with a shorter prefix than this one cannot lie inside it.
            if(ip.mask < mask) return false;
            // The candidate is re-masked to this prefix, since Equals also compares masks.
            IPv6 network = new IPv6(ip, mask).Network;
            return Network.Equals(network);
        }

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[16];
            for (int i = 0; i < 8; i++)
            {
                bytes[(i << 1) + 1] = (byte)((value[i] >> 0) & 0xFF);
                bytes[(i << 1) + 0] = (byte)((value[i] >> 8) & 0xFF);
            }
            return bytes;
        }

        public byte[] ToCIDRBytes()
        {
            byte[] bytes = new byte[17];
            for (int i = 0; i < 8; i++)
            {
                bytes[(i << 1) + 1] = (byte)((value[i] >> 0) & 0xFF);
                bytes[(i << 1) + 0] = (byte)((value[i] >> 8) & 0xFF);
            }
            bytes[16] = mask.GetBytes(false)[0];
            return bytes;
        }

        public byte[] ToPackedBytes()
        {
            byte[] bytes = ToBytes();
            // Mapped IPv4 addresses shrink to their 4-byte form; Contains requires a mask of 96 or
            // more for this.
            if(V4Space.Contains(this))
            {
                return bytes.Slice(12);
            }
            return bytes;
        }

        /// <summary>
        /// split this network into a list of networks with given network size
        /// </summary>
        /// <param name="splitWidth">Number of bits the network mask of the splitted networks is extended by</param>
        /// <returns>List of networks</returns>
        public IEnumerable<IPv6> Split(int splitWidth)
        {
            List<IPv6> splitted = new List<IPv6>();
            if( 128 < mask + splitWidth) throw new ArgumentOutOfRangeException(nameof(splitWidth),"cannot split to negative host identfier length");
            
            IPv6 next = new IPv6(this.value,this.mask+(uint)splitWidth);
            // One subnet step of 2^(host bits). E.g. /64 split by 2 gives /66 networks and a step
            // of 2^62.
            ushort[] inc = Words.SHL(new ushort[] { 1,0,0,0,0,0,0,0 },128-(int)next.mask);
            
            // Yields 2^splitWidth networks; splitWidth 0 yields only this address.
            for(int i=0;i<(1<<splitWidth);i++)
            {
                splitted.Add(next);
                next = new IPv6(Words.BigEndian(Words.Add(Words.BigEndian(next.value), inc)), next.mask);
            }
            
            return splitted;
        }
    
        public string ToString(bool shorten)
        {
            if(!shorten)
            {
                return String.Join(":",value.Select((w)=>$"{w:x4}"));
            }else{
                if(V4Space.Contains(this)){
                    return $"::ffff:{(value[6]>>8)&0xFF}.{(value[6]>>0)&0xFF}.{(value[7]>>8)&0xFF}.{(value[7]>>0)&0xFF}";
                }

                // Finds the longest run of zero words. On ties the first run stays, and a single
                // zero word is compressed too.
                int longest = 0;
                int skipIndex = -1;
                
                for(int i=0;i<8;i++)
                {
                    if(value[i] == 0)
                    {
                        int found = 1;
                        for(;found<(8-i);found++){
                            if(value[i+found] != 0)
                            {
                                break;
                            }
                        }
                        if(found > longest)
                        {
                            longest = found;
                            skipIndex = i;
                        }
                    }
                }
                
                List<string> cmps = new List<string>();
                for( int i = 0;i<8;i++ )
                {
                    if(i == skipIndex)
                    {
                        // A run at the start or end adds an extra empty part so the text starts or
                        // ends with "::"; all zero words give "::".
                        if(i==0)
                        {
                            cmps.Add(String.Empty);
                        }                        
                        if((i+longest)==8)
                        {
                            cmps.Add(String.Empty);
                        }
                        cmps.Add(String.Empty);
                        i+=(longest-1);
                    }else{
                        // Lowercase hex without leading zeros, e.g. 0x0db8 becomes db8.
                        cmps.Add($"{value[i]:x}");
                    }
                }
                return String.Join(":",cmps);
            }
        }
        
        public override string ToString()
        {
            return ToString(true);
        }

        public string ToCIDR()
        {
            return $"{ToString(true)}/{mask}";
        }

        /// <summary>
        /// parse IPv6 or IPv4 address with optional prefix length (e.g. ::1/128 or 192.0.2.1/24)
        /// </summary>
        public static IPv6 Parse(string source)
        {
            int netmask = 128;
            ushort[] words = new ushort[ 8 ];
            int slashIndex = source.IndexOf('/');
            if( slashIndex != -1 )
            {
                // Without a slash the mask stays 128.
                netmask = int.Parse(source.Substring(slashIndex+1));
                source = source.Substring(0,slashIndex);
            }

            bool hasColon = source.Contains(':');
            bool hasDot = source.Contains('.');

            if(!hasColon && hasDot)
            {
                byte[] qip4 = source.Split('.').Select((s)=>byte.Parse(s)).ToArray();
                if(qip4.Length != 4) throw new FormatException();
                
                // An IPv4 prefix is moved into the mapped space, e.g. /24 becomes /120.
                if(netmask != 128) netmask += 96;
                words[5] = 0xffff;
                words[6] = qip4.GetUShort(true);
                words[7] = qip4.GetUShort(2,true);
            }else if(hasColon)
            {

                string[] cells = source.Split(':');

                // A "::" at either end splits into two empty cells; one is dropped, e.g. "::1"
                // becomes "", "1".
                if(String.Empty.Equals(cells[0])) cells = cells.Slice(1);
                if(String.Empty.Equals(cells[cells.Length-1])) cells = cells.Slice(0,cells.Length-1);

                // Only "::/0" returns ANY; a bare "::" goes on to an all-zero /128.
                if(cells.Length == 1 && cells[0].Equals(String.Empty) && netmask == 0)
                {
                    return ANY;
                }
                        
                if(cells.Length > 8) throw new FormatException();
                if( hasDot ){
                    byte[] qip4 = cells[cells.Length-1].Split('.').Select((s)=>byte.Parse(s)).ToArray();
                    // The dotted tail fills two words, so at most six hex cells may precede it.
                    if(qip4.Length != 4 || cells.Length > 7) throw new FormatException();
                    // the dotted tail stands for the last two words
                    cells = cells.Slice(0,cells.Length-1).Concat(new[]{ $"{qip4.GetUShort(true):x}", $"{qip4.GetUShort(2,true):x}" });
                }
                // The empty cell advances j by skipWords plus the loop step. E.g. "2001:db8::1": 4
                // cells, skipWords 4, so 1 lands in word 7.
                int skipWords = 8 - cells.Length;
                for(int i=0,j=0;i<cells.Length;i++,j++)
                {
                    if(String.Empty.Equals(cells[i]))
                    {
                        j+=skipWords;
                    }else{
                        // Groups above ffff throw an OverflowException.
                        words[j] = Convert.ToUInt16(cells[i],16);                            
                    }
                }
            }
            
            return new IPv6(words,(uint)netmask);
        }

    
        /// <summary>
        /// make next IP in BE notation
        /// </summary>
        public static IPv6 operator ++(IPv6 ip)
        {
            // Only the address changes; the prefix length is kept.
            return new IPv6(Words.BigEndian(Words.Add(Words.BigEndian(ip.value),1)),ip.mask);
        }

        /// <summary>
        /// make previous IP in BE notation
        /// </summary>
        public static IPv6 operator --(IPv6 ip)
        {
            return new IPv6(Words.BigEndian(Words.Del(Words.BigEndian(ip.value),1)), ip.mask);
        }

        /// <summary>
        /// add b to IP in BE notation
        /// </summary>
        public static IPv6 operator +(IPv6 ip,int b)
        {
            return new IPv6(Words.BigEndian(Words.Add(Words.BigEndian(ip.value),b)), ip.mask);
        }
        
        /// <summary>
        /// subtract b from IP in BE notation
        /// </summary>
        public static IPv6 operator -(IPv6 ip,int b)
        {
            return new IPv6(Words.BigEndian(Words.Del(Words.BigEndian(ip.value),b)), ip.mask);
        }

        /// <summary>
        /// IPv6 to System.Net.IPAddress converter
        /// </summary>
        /// <param name="ip">IPv6 Address to convert</param>
        /// <returns>System.Net.IPAddress from ip</returns>
        public static implicit operator IPAddress(IPv6 ip)
        {
            // The mask is dropped; mapped IPv4 addresses become IPv4 IPAddress values.
            return new IPAddress(ip.ToPackedBytes());
        }
        
        /// <summary>
        /// System.Net.IPAddress to IPv6 converter
        /// </summary>
        /// <param name="ip">System.Net.IPAddress to convert</param>
        /// <returns>IPv6 Address from IP</returns>
        public static implicit operator IPv6(IPAddress ip)
        {
            // The mask comes from the byte count alone: 128 for IPv6, 96 for IPv4.
            return new IPv6(ip.GetAddressBytes());
        }
        
        /// <summary>
        /// string to IPv6 casting
        /// </summary>
        public static implicit operator IPv6(string s)
        {
            return IPv6.Parse(s);
        }
    
    
        /// <summary>
        /// check for equality
        /// </summary>
        public override bool Equals(object obj)
        {
            // An IPAddress is converted first, so it equals only instances of mask 128, or 96 for
            // IPv4 addresses.
            if(obj is IPAddress) obj = (IPv6)(IPAddress)obj;
            return obj is IPv6 && value.SequenceEqual((obj as IPv6).value) && this.mask.Equals((obj as IPv6).mask);
        }
        
        /// <summary>
        /// hash code computed from the address words
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;
            for(int i=0;i<8;i++)
            {
                // The mask is left out; with a 4-bit shift the 16-bit words overlap and early
                // words mostly fall out.
                hashCode = ((hashCode<<4)|value[i]);
            }
            return hashCode;            
        }
    }
}
