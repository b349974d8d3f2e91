/*
 * Fixed-width unsigned arithmetic and bit operations on 16-bit word arrays, least significant word
 * at index 0. Shorter operands act as zero-extended and results take the longer length, and
 * carries, borrows and overflowing bits are dropped, so values wrap. Scalar overloads widen their
 * argument to an array and defer to the array versions.
 */
using System;
using System.Linq;

namespace bralatra.type.arithmetics
{
    public static class Words
    {
        /// <summary>
        /// a must hold at least one word, since b is written into index 0.
        /// </summary>
        public static ushort[] Add(ushort[] a, ushort b)
        {
            ushort[] bWords = new ushort[a.Length];
            bWords[0] = b;
            return Add(a,bWords);
        }

        /// <summary>
        /// Splits b into low and high words; the high word is kept only when a has two or more
        /// words.
        /// </summary>
        public static ushort[] Add(ushort[] a, int b)
        {
            ushort[] bWords = new ushort[a.Length];
            bWords[0] = (ushort)(b & 0xffff);
            if (bWords.Length > 1)
                bWords[1] = (ushort)((b >> 16) & 0xffff);
            return Add(a, bWords);
        }

        public static ushort[] Add(ushort[] a, ushort[] b)
        {

            ushort[] result = new ushort[a.Length > b.Length ? a.Length : b.Length];
            int transient = 0;
            for (int i = 0; i < result.Length; i++)
            {
                // Example: {0xffff, 1} + {1} gives 0x10000 at index 0, storing 0 and carrying 1,
                // so the result is {0, 2}.
                transient = transient +
                  ((i >= a.Length ? 0 : a[i]) +
                   (i >= b.Length ? 0 : b[i]));
                result[i] = (ushort)(transient & 0xffff);
                transient >>= 16;
            }
            return result;
        }


        public static ushort[] Del(ushort[] a, ushort b)
        {
            ushort[] bWords = new ushort[a.Length];
            bWords[0] = b;
            return Del(a, bWords);
        }

        public static ushort[] Del(ushort[] a, int b)
        {
            ushort[] bWords = new ushort[a.Length];
            bWords[0] = (ushort)(b & 0xffff);
            if (bWords.Length > 1)
                bWords[1] = (ushort)((b >> 16) & 0xffff);
            return Del(a, bWords);
        }

        public static ushort[] Del(ushort[] a, ushort[] b)
        {
            ushort[] result = new ushort[a.Length > b.Length ? a.Length : b.Length];
            int transient = 0;
            for (int i = 0; i < result.Length; i++)
            {
                // A negative sum keeps its two's-complement low bits and the arithmetic shift
                // carries -1 as a borrow: {0, 1} - {1} gives {0xffff, 0}.
                transient = transient +
                  ((i >= a.Length ? 0 : a[i]) -
                   (i >= b.Length ? 0 : b[i]));
                result[i] = (ushort)(transient & 0xffff);
                transient >>= 16;
            }
            return result;
        }

        public static ushort[] And(ushort[] a, ushort[] b)
        {
            ushort[] result = new ushort[a.Length > b.Length ? a.Length : b.Length];

            for (int i = 0; i < result.Length; i++)
                result[i] = (ushort)((i >= a.Length ? 0 : a[i]) & (i >= b.Length ? 0 : b[i]));
            return result;
        }

        public static ushort[] Or(ushort[] a, ushort[] b)
        {
            ushort[] result = new ushort[a.Length > b.Length ? a.Length : b.Length];

            for (int i = 0; i < result.Length; i++)
                result[i] = (ushort)((i >= a.Length ? 0 : a[i]) | (i >= b.Length ? 0 : b[i]));
            return result;
        }

        public static ushort[] SHL(ushort[] src, int shift)
        {
            ushort[] r = new ushort[src.Length];
            // Whole words to move up, then bits within a word; e.g. 20 moves each word up one
            // place and 4 bits.
            int src_ofs = shift >> 4;
            shift = shift & 0xf;

            uint x = 0;

            for (int i = 0; (i + src_ofs) < src.Length; i++)
            {
                // x holds bits spilled from the previous word; bits pushed past the last index are
                // lost.
                x |= (uint)src[i] << shift;
                r[i + src_ofs] |= (ushort)(x & 0xffff);
                x >>= 16;
            }

            return r;
        }

        /// <summary>
        /// Reverses word order, not bytes within words, on little-endian hosts; elsewhere returns
        /// the same array.
        /// </summary>
        public static ushort[] BigEndian(this ushort[] bytes)
        {
            if (BitConverter.IsLittleEndian)
            {
                bytes = bytes.Slice(0);
                Array.Reverse(bytes);
            }
            return bytes;
        }

    }
}
