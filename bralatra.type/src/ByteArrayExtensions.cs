/*
 * Extension methods that read a byte, short, int or their unsigned forms from a byte array at an
 * offset the caller holds, and move that offset past what was read. Each multi-byte read copies
 * its bytes with Slice, puts the copy in the requested order with To, and decodes it with
 * BitConverter. Overloads with an out value return the same array, so reads can be chained, e.g.
 * bytes.GetShort(ref o, out a).GetInt(ref o, out b). Overloads without an Endianess argument read
 * little-endian.
 */
using System;
using System.Runtime.CompilerServices;

namespace bralatra.type
{
	public static class ByteArrayExtensions
    {

		/// <summary>
		/// Reverses the given array itself, not a copy, and returns it. It reverses only when the
		/// host order differs from the requested one: on a little-endian host, BIG reverses and
		/// LITTLE leaves the bytes as they are.
		/// </summary>
		public static byte[] To(this byte[] bytes, Endianess endianess)
        {
			if (BitConverter.IsLittleEndian == (endianess == Endianess.BIG))
				Array.Reverse(bytes);
			return bytes;
        }

		/// <summary>
		/// Returns the byte at offset and moves offset on by one; an offset outside the array
		/// throws IndexOutOfRangeException.
		/// </summary>
		public static byte GetByte(this byte[] bytes, ref int offset)
        {
			return bytes[offset++];
        }

		public static byte[] GetByte(this byte[] bytes, ref int offset, out byte value)
        {
			value = GetByte(bytes, ref offset);
			return bytes;
		}

		public static byte[] GetShort(this byte[] bytes, ref int offset, out short value)
        {
			return GetShort(bytes, ref offset, out value, Endianess.LITTLE);
        }

		public static byte[] GetShort(this byte[] bytes, ref int offset, out short value, Endianess endianess)
        {
			value = GetShort(bytes, ref offset, endianess);
			return bytes;
        }

		public static short GetShort(this byte[] bytes, ref int offset, Endianess endianess)
        {
			// Slice copies two bytes and moves offset on by 2. Example: bytes 01 02 at offset 0
			// read as BIG give 0x0102 = 258, and offset becomes 2.
			return BitConverter.ToInt16(bytes.Slice(ref offset, 2).To(endianess), 0);
        }

		public static byte[] GetUShort(this byte[] bytes, ref int offset, out ushort value)
        {
			return GetUShort(bytes, ref offset, out value, Endianess.LITTLE);
        }

		public static byte[] GetUShort(this byte[] bytes, ref int offset, out ushort value, Endianess endianess)
        {
			value = GetUShort(bytes, ref offset, endianess);
			return bytes;
        }

		public static ushort GetUShort(this byte[] bytes, ref int offset, Endianess endianess)
        {
			return BitConverter.ToUInt16(bytes.Slice(ref offset, 2).To(endianess), 0);
        }
		
		public static byte[] GetInt(this byte[] bytes, ref int offset, out int value)
        {
			return GetInt(bytes, ref offset, out value, Endianess.LITTLE);
        }

		public static byte[] GetInt(this byte[] bytes, ref int offset, out int value, Endianess endianess)
        {
			value = GetInt(bytes, ref offset, endianess);
			return bytes;
        }

		public static int GetInt(this byte[] bytes, ref int offset, Endianess endianess)
        {
			// Same pattern with four bytes: 00 00 00 2A read as BIG gives 42, and offset moves on
			// by 4.
			return BitConverter.ToInt32(bytes.Slice(ref offset, 4).To(endianess), 0);
        }
		
		public static byte[] GetUInt(this byte[] bytes, ref int offset, out uint value)
        {
			return GetUInt(bytes, ref offset, out value, Endianess.LITTLE);
        }

		public static byte[] GetUInt(this byte[] bytes, ref int offset, out uint value, Endianess endianess)
        {
			value = GetUInt(bytes, ref offset, endianess);
			return bytes;
        }

		public static uint GetUInt(this byte[] bytes, ref int offset, Endianess endianess)
        {
			return BitConverter.ToUInt32(bytes.Slice(ref offset, 4).To(endianess), 0);
        }

		/// <summary>
		/// Copies length bytes into value and moves offset on by length.
		/// </summary>
		public static byte[] GetBytes(this byte[] bytes, ref int offset, int length, out byte[] value)
        {
			value = bytes.Slice<byte>(ref offset, length);
			return bytes;
        }
    }
}
