/*
 * General helpers: joining arrays, set-style combine and remove, slicing with negative offsets,
 * stream readers and writers for fixed-width numbers, number-to-bytes conversions in a chosen
 * order, hex encoding and dumping, and a clamped double-to-decimal conversion. The readers first
 * take a copy through Slice or ReadBytes. They then reverse the copy when
 * BitConverter.IsLittleEndian == bigEndian, that is, when the wanted order is not the host's. The
 * stream pairs without a flag use host order for signed values and big-endian order for unsigned
 * ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace bralatra.type
{
    public static class Extensions
    {
		
		/// <summary>
		/// Builds a new array of length me.Length + other.Length, with me's items first and then
		/// other's.
		/// </summary>
		public static T[] Concat<T>(this T[] me, T[] other)
		{
			T[] ret = new T[me.Length + other.Length];
			
			Array.Copy(me, 0, ret, 0, me.Length);
			Array.Copy(other, 0, ret, me.Length, other.Length);
			
			return ret;
		}

		/// <summary>
		/// Returns the union with duplicates dropped, including duplicates already inside me, and
		/// HashSet gives no order guarantee. Example: [1,1,2] combined with [2,3] gives the three
		/// items 1, 2 and 3.
		/// </summary>
		public static T[] Combine<T>(this T[] me, IEnumerable<T> other)
        {
			HashSet<T> set = new HashSet<T>(me);
			foreach(T item in other)
            {
				set.Add(item);
            }
			return set.ToArray();
        }

		/// <summary>
		/// Duplicates in me also collapse to one item, even when nothing is removed.
		/// </summary>
		public static T[] Remove<T>(this T[] me, IEnumerable<T> remove)
        {
			HashSet<T> set = new HashSet<T>(me);
			foreach (T item in remove)
			{
				set.Remove(item);
			}
			return set.ToArray();

		}


		#region BigEndian-Payload helpers

		/// <summary>
		/// Reverses in place on little-endian hosts. The same call turns host order into big-endian
		/// and big-endian back into host order.
		/// </summary>
		public static byte[] BigEndian(this byte[] bytes)
		{
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes);
			return bytes;
		}

		/// <summary>
		/// Uses the host byte order, unlike ReadUInteger, which reads big-endian. Reads on until 4
		/// bytes came or the stream ended; bytes past the end stay zero.
		/// </summary>
		public static int ReadInteger(this Stream stream)
		{
			byte[] bytes = new byte[4];
			stream.ReadAtLeast(bytes, 4, false);
			return BitConverter.ToInt32(bytes, 0);
		}

		public static void WriteInteger(this Stream stream, int i)
		{
			// Writes in host order, matching ReadInteger.
			stream.Write(BitConverter.GetBytes(i), 0, 4);
		}

		public static uint ReadUInteger(this Stream stream)
		{
			byte[] bytes = new byte[4];
			stream.ReadAtLeast(bytes, 4, false);
			// The bytes come in big-endian. Example: 00 00 01 00 reads as 256.
			return BitConverter.ToUInt32(bytes.BigEndian(), 0);
		}

		public static void WriteUInteger(this Stream stream, uint i)
		{
			// Writes big-endian, matching ReadUInteger.
			stream.Write(BitConverter.GetBytes(i).BigEndian(), 0, 4);
		}

		public static long ReadLong(this Stream stream)
		{
			byte[] bytes = new byte[8];
			stream.ReadAtLeast(bytes, 8, false);
			return BitConverter.ToInt64(bytes, 0);
		}

		public static void WriteLong(this Stream stream, long i)
		{
			stream.Write(BitConverter.GetBytes(i), 0, 8);
		}

		public static ulong ReadULong(this Stream stream)
		{
			byte[] bytes = new byte[8];
			stream.ReadAtLeast(bytes, 8, false);
			return BitConverter.ToUInt64(bytes.BigEndian(), 0);
		}

		public static void WriteULong(this Stream stream, ulong i)
		{
			stream.Write(BitConverter.GetBytes(i).BigEndian(), 0, 8);
		}

		/// <summary>
		/// Copies everything from the stream's current position to its end.
		/// </summary>
		public static byte[] ReadToEnd(this Stream stream)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}

		public static void WriteByte(this Stream stream, char ch)
        {
			// Only chars 0 to 255 fit in one byte: 'é' (233) is written, while '€' (8364) throws.
			if (ch > 255)
				throw new ArgumentOutOfRangeException(nameof(ch));
			stream.WriteByte((byte)ch);
        }

		public static void WriteBytes(this Stream stream, byte[] bytes)
        {
			stream.Write(bytes, 0, bytes.Length);
        }

		/// <summary>
		/// Reads on until length bytes came or the stream ended; bytes past the end stay zero.
		/// </summary>
		public static byte[] ReadBytes(this Stream stream, int length)
        {
			byte[] bytes = new byte[length];
			stream.ReadAtLeast(bytes, length, false);
			return bytes;
        }

		/// <summary>
		/// Example: 0x0102 with bigEndian true on a little-endian host is reversed and written as
		/// 01 02.
		/// </summary>
		public static void WriteShort(this Stream stream, short value, bool bigEndian = false)
        {
			byte[] d = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			stream.Write(d, 0, d.Length);
		}

		public static short ReadShort(this Stream stream, bool bigEndian = false)
        {
			// ReadBytes fills missing bytes with zero, so a stream that ends early yields a value
			// instead of an exception.
			byte[] d = stream.ReadBytes(2);
			
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			
			return BitConverter.ToInt16(d);
		}

		public static void WriteUShort(this Stream stream, ushort value, bool bigEndian = false)
        {
			byte[] d = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			stream.Write(d, 0, d.Length);
        }

		public static ushort ReadUShort(this Stream stream, bool bigEndian = false)
        {
			byte[] d = stream.ReadBytes(2);
			
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			
			return BitConverter.ToUInt16(d);
		}

		/// <summary>
		/// A call without a flag, such as stream.WriteLong(x), binds to the host-order WriteLong
		/// above, because C# prefers the overload that needs no default argument; this one runs
		/// only when the flag is passed.
		/// </summary>
		public static void WriteLong(this Stream stream, long value, bool bigEndian = false)
        {
			byte[] d = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			stream.Write(d, 0, d.Length);
		}

		public static long ReadLong(this Stream stream, bool bigEndian = false)
        {
			byte[] d = stream.ReadBytes(8);
			
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			
			return BitConverter.ToInt64(d);
		}

		public static void WriteULong(this Stream stream, ulong value, bool bigEndian = false)
        {
			byte[] d = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			stream.Write(d, 0, d.Length);
        }

		/// <summary>
		/// Same binding rule: stream.ReadULong() reaches the big-endian ReadULong above, and this
		/// body runs only for an explicit flag, where false means little-endian.
		/// </summary>
		public static ulong ReadULong(this Stream stream, bool bigEndian = false)
        {
			byte[] d = stream.ReadBytes(8);

			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);

			return BitConverter.ToUInt64(d);
		}
		/// <summary>
		/// Writes the 4-byte single-precision form of value.
		/// </summary>
		public static void WriteFloat(this Stream stream, float value, bool bigEndian = false)
        {
			byte[] d = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			stream.Write(d, 0, d.Length);
		}

		public static float ReadFloat(this Stream stream, bool bigEndian = false)
        {
			byte[] d = stream.ReadBytes(4);

			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);

			return BitConverter.ToSingle(d);
		}

		public static void WriteDouble(this Stream stream, double value, bool bigEndian = false)
        {
			byte[] d = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);
			stream.Write(d, 0, d.Length);
		}

		public static double ReadDouble(this Stream stream, bool bigEndian = false)
        {
			byte[] d = stream.ReadBytes(8);

			if (BitConverter.IsLittleEndian == bigEndian)
				Array.Reverse(d);

			return BitConverter.ToDouble(d);
		}

		#endregion


		/// <summary>
		/// Example: 42 with bigEndian true gives 00 00 00 2A; with false on a little-endian host it
		/// gives 2A 00 00 00.
		/// </summary>
		public static byte[] GetBytes(this int v, bool bigEndian = false)
		{
			byte[] b = BitConverter.GetBytes(v);
			if (BitConverter.IsLittleEndian == bigEndian) Array.Reverse(b);
			return b;
		}

		public static byte[] GetBytes(this uint v, bool bigEndian = false)
        {
			byte[] b = BitConverter.GetBytes(v);
			if (BitConverter.IsLittleEndian == bigEndian) Array.Reverse(b);
			return b;
		}

		/// <summary>
		/// Reads the first four bytes of the array.
		/// </summary>
		public static int GetInt(this byte[] bytes, bool bigEndian = false)
        {
			return GetInt(bytes, 0, bigEndian);
        }
		
		/// <summary>
		/// Reads the slice in the order bigEndian names. For example, 00 00 00 2A read big-endian
		/// gives 42.
		/// </summary>
		public static int GetInt(this byte[] bytes, int offset, bool bigEndian = false)
        {
			// Slice copies the bytes, so the in-place reverse done by To leaves the caller's array
			// untouched.
			return BitConverter.ToInt32(bytes.Slice(offset, 4).To(bigEndian ? Endianess.BIG : Endianess.LITTLE), 0);
        }

		public static uint GetUInt(this byte[] bytes, bool bigEndian = false)
        {
			return GetUInt(bytes, 0, bigEndian);
        }

		public static uint GetUInt(this byte[] bytes, int offset, bool bigEndian = false)
        {
			// Same copy-then-order approach as GetInt, decoded as unsigned.
			return BitConverter.ToUInt32(bytes.Slice(offset, 4).To(bigEndian ? Endianess.BIG : Endianess.LITTLE), 0);
        }

		public static byte[] GetBytes(this short v, bool bigEndian = false)
		{
			byte[] b = BitConverter.GetBytes(v);
			if (BitConverter.IsLittleEndian == bigEndian) Array.Reverse(b);
			return b;
		}

		public static byte[] GetBytes(this ushort v, bool bigEndian = false)
		{
			byte[] b = BitConverter.GetBytes(v);
			if (BitConverter.IsLittleEndian == bigEndian) Array.Reverse(b);
			return b;
		}

		public static short GetShort(this byte[] bytes, bool bigEndian = false)
		{
			return GetShort(bytes, 0, bigEndian);
		}

		public static short GetShort(this byte[] bytes, int offset, bool bigEndian = false)
		{
			return BitConverter.ToInt16(bytes.Slice(offset, 2).To(bigEndian ? Endianess.BIG : Endianess.LITTLE), 0);
		}

		public static ushort GetUShort(this byte[] bytes, bool bigEndian = false)
		{
			return GetUShort(bytes, 0, bigEndian);
		}

		public static ushort GetUShort(this byte[] bytes, int offset, bool bigEndian = false)
		{
			return BitConverter.ToUInt16(bytes.Slice(offset, 2).To(bigEndian ? Endianess.BIG : Endianess.LITTLE), 0);
		}

		public static byte[] GetBytes(this long v, bool bigEndian = false)
        {
			byte[] b = BitConverter.GetBytes(v);
			if (BitConverter.IsLittleEndian == bigEndian) Array.Reverse(b);
			return b;
        }

		public static byte[] GetBytes(this ulong v, bool bigEndian = false)
		{
			byte[] b = BitConverter.GetBytes(v);
			if (BitConverter.IsLittleEndian == bigEndian) Array.Reverse(b);
			return b;
		}

		/// <summary>
		/// Copies the whole array.
		/// </summary>
		public static T[] Slice<T>(this T[] me) => Slice(me, 0);

		/// <summary>
		/// Compares items with their default equality; a null array on either side throws.
		/// </summary>
		public static bool AreEqual<T>(this T[] me, T[] other) => (me.Length == other.Length) && me.SequenceEqual(other);

		public static object To(this object value, Type targetType) => Cast.To(value, targetType);

		/// <summary>
		/// A negative offset takes the last -offset items: with length 10 and offset -3 the length
		/// is 3, which starts at index 7. A positive offset takes the rest of the array.
		/// </summary>
		public static T[] Slice<T>(this T[] me, int offset)
        {
			
			return Slice(me, offset, offset < 0 ? -offset : me.Length - offset);
        }
		
		/// <summary>
		/// Leaves offset at me.Length afterward.
		/// </summary>
		public static T[] Slice<T>(this T[] me, ref int offset)
        {
			return Slice(me, ref offset, offset < 0 ? -offset : me.Length - offset);
        }
        
		/// <summary>
		/// By-value wrapper, so the caller's offset does not move.
		/// </summary>
		public static T[] Slice<T>(this T[] me, int offset, int length)
        {
			return me.Slice(ref offset, length);
        }
        
		/// <summary>
		/// A negative offset counts from the end, and a negative length stops that many items
		/// before the end. Example: length 10, offset 2, length -3 gives length (10-2)-3 = 5,
		/// copies indexes 2 to 6, and offset becomes 7. A range that runs past the end makes
		/// Array.Copy throw.
		/// </summary>
		public static T[] Slice<T>(this T[] me, ref int offset, int length)
        {
			
			if (offset < 0)
				offset = me.Length+offset;
			if (length < 0)
				length = (me.Length-offset)+length;
				
			T[] ret = new T[length];
				
			Array.Copy( me, offset, ret, 0, length);
			
			offset = offset + length;
			
			return ret;
        }

		/// <summary>
		/// Each pair of characters is parsed as base 16, upper or lower case: "0aFF" gives 0x0A,
		/// 0xFF. With an odd length, Substring throws at the lone last character.
		/// </summary>
		public static byte[] BytesFromHexString(this string hexString)
        {
			int hexStringLength = hexString.Length;
			
			byte[] b = new byte[hexStringLength / 2];
			
			for(int idx=0;idx<hexStringLength;idx+=2)
            {
				b[idx / 2] = Convert.ToByte(hexString.Substring(idx, 2), 16);
            }
			
			return b;
		}
		
		/// <summary>
		/// Uppercase digits with no separators, e.g. {10, 255} gives "0AFF", which
		/// BytesFromHexString turns back into the same bytes.
		/// </summary>
		public static string ToHexString(this byte[] bytes)
        {
			StringBuilder sb = new StringBuilder();
			
			for(int idx=0;idx<bytes.Length;idx++)
				sb.AppendFormat("{0:X2}", bytes[idx]);

			return sb.ToString();
		}
		
		/// <summary>
		/// Writes 16 bytes per line. A short last line is padded with three spaces per missing byte
		/// so the character column lines up, e.g. 20 bytes give a full line and then 4 hex entries
		/// plus 12 pads.
		/// </summary>
		public static string HexDump(this byte[] bytes)
        {
			StringBuilder sb = new StringBuilder();
			
			for(int idx=0;idx<bytes.Length;idx+=16)
            {
				
				int length = bytes.Length - idx;
				if (length > 16)
					length = 16;

				// Hex
				byte[] data = bytes.Slice(idx, length);
				for(int rpos=0;rpos<16;rpos++)
                {
					if (rpos < data.Length)
						sb.AppendFormat("{0:X2} ", data[rpos]);
					else sb.Append("   ");
                }
				
				sb.Append("  ");
				
				foreach(byte b in data)
                {
					// Bytes below 32 show as '.'; every other byte is cast to the char with that
					// code.
					if (b < 32) sb.Append('.');
					else sb.Append((char)b);
                }
				
				sb.AppendLine();
            }
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Values beyond decimal's range of about ±7.92e28 are clamped to decimal.MinValue or
		/// decimal.MaxValue, because new decimal(double) throws OverflowException for them. NaN
		/// fails both checks and reaches the constructor.
		/// </summary>
		public static decimal ToDecimal(this double v)
        {
			if (v <= -7.922816251426434E+28)
				return decimal.MinValue;
			if (v >= 7.922816251426434E+28)
				return decimal.MaxValue;

			return new decimal(v);
		}


		/// <summary>
		/// Gives the full type name plus the assembly's simple name, without version, culture or
		/// key.
		/// </summary>
		public static string GetSimpleQualifiedName(this Type type)
        {
			return $"{type.FullName}, {type.Assembly.GetName().Name}";
        }
    }
}
