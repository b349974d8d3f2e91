/*
 * Converts between raw EtherCAT byte arrays and native .NET values, choosing the conversion by an
 * ECDataTypes tag. A static dictionary maps each tag to an IECValueConverter. The static
 * constructor fills it with adapters for the signed and unsigned integers, the two floating types,
 * ASCII strings and a hex-string form for NONE, and AddConverter can register more. The Try-style
 * overloads log and return false on an unknown tag or a converter exception. The value-returning
 * overloads wrap them and throw NotSupportedException instead. Values going to EtherCAT are first
 * cast to the converter's NativeType.
 */
using bralatra.ethercat;
using bralatra.logging;
using bralatra.type;
using System;
using System.Collections.Generic;
using System.Text;

namespace bralatra.ethercat
{

    public static class ECDataTypeConverter
    {
        /// <summary>
        /// Shared by all callers and filled by the static constructor before any member runs, with
        /// one converter per tag.
        /// </summary>
        static Dictionary<ECDataTypes, IECValueConverter> valueConverters = new Dictionary<ECDataTypes, IECValueConverter>();

        public static void AddConverter(ECDataTypes dataType, IECValueConverter valueConverter)
        {
            // Dictionary.Add throws ArgumentException for a tag already present, and that includes
            // every tag the static constructor registers, so this method cannot replace a built-in
            // converter.
            valueConverters.Add(dataType, valueConverter);
        }

        public static bool FromEthercat(ECDataTypes dataType, byte[] ethercatBytes, out object value)
        {
            try
            {
                // An unregistered tag skips this block and ends in the null/false result below.
                // Any exception from the converter, such as too few bytes for the type, is logged
                // and also yields false.
                if (valueConverters.TryGetValue(dataType, out var valueConverter))
                {
                    return valueConverter.FromEthercat(ethercatBytes, out value);
                }
            }
            catch (Exception e)
            {
                Logging.Log(LogLevel.ERROR, "Exception caught while converting {0} = {1} from ethercat to native value", dataType, ethercatBytes.ToHexString());
                Logging.Log(e);
            }

            value = null;
            return false;
        }

        public static bool ToEthercat(ECDataTypes dataType, object value, out byte[] ethercatBytes)
        {
            try
            {
                // Unregistered tags fall through to the null/false result, as in FromEthercat.
                if (valueConverters.TryGetValue(dataType, out var valueConverter))
                {
                    // the Cast operation is required to avoid value to be boxed/unboxed to a different type then ToEthercat requires
                    return valueConverter.ToEthercat(Cast.To(value, valueConverter.NativeType), out ethercatBytes);
                }
            }
            catch (Exception e)
            {
                Logging.Log(LogLevel.ERROR, "Exception caught while converting {0} = {1} to ethercat from native value", dataType, value);
                Logging.Log(e);
            }

            ethercatBytes = null;
            return false;
        }

        public static object FromEthercat(ECDataTypes dataType, byte[] ethercatBytes)
        {
            try
            {
                // The Try overload already catches converter exceptions and reports them as false,
                // so both an unknown tag and a failed conversion end in the NotSupportedException
                // below.
                if (FromEthercat(dataType, ethercatBytes, out var value))
                {
                    return value;
                }
            }
            catch (Exception e)
            {
                Logging.Log(LogLevel.ERROR, "Exception caught while converting {0} = {1} from ethercat to native value", dataType, ethercatBytes.ToHexString());
                Logging.Log(e);
            }

            throw new NotSupportedException($"converting {dataType} is currently not supported");
        }

        public static byte[] ToEthercat(ECDataTypes dataType, object value)
        {
            try
            {
                // Follows the same pattern as the value-returning FromEthercat: any false result,
                // including a caught conversion failure, becomes NotSupportedException.
                if (ToEthercat(dataType, value, out var ethercatBytes))
                {
                    return ethercatBytes;
                }
            }
            catch (Exception e)
            {
                Logging.Log(LogLevel.ERROR, "Exception caught while converting {0} = {1} to ethercat from native value", dataType, value);
                Logging.Log(e);
            }

            throw new NotSupportedException($"converting {value.GetType().Name} to {dataType} is currently not supported");
        }

        /// <summary>
        /// Runs once, before the class is first used. Each adapter's native type must match the
        /// unboxing cast inside its delegate, because ToEthercat casts through NativeType first.
        /// The integer and floating types use BitConverter, which follows the host's byte order, so
        /// on a little-endian host INT -2 becomes FE FF. Reading ignores bytes beyond the type's
        /// size, and too few bytes make BitConverter throw.
        /// </summary>
        static ECDataTypeConverter()
        {
            // Both casts are needed: the boxed sbyte must be unboxed as sbyte before it is
            // narrowed to byte. So -1 is sent as 0xFF and read back as (sbyte)0xFF = -1.
            AddConverter(ECDataTypes.SINT, new ECValueConverterAdapter(typeof(sbyte),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = new byte[] { (byte)(sbyte)value }; return true; },
                (byte[] ethercatBytes, out object value) => { value = (sbyte)ethercatBytes[0]; return true; }
            ));
            AddConverter(ECDataTypes.INT, new ECValueConverterAdapter(typeof(Int16),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = BitConverter.GetBytes((short)value); return true; },
                (byte[] ethercatBytes, out object value) => { value = BitConverter.ToInt16(ethercatBytes); return true; }
            ));
            AddConverter(ECDataTypes.DINT, new ECValueConverterAdapter(typeof(Int32),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = BitConverter.GetBytes((int)value); return true; },
                (byte[] ethercatBytes, out object value) => { value = BitConverter.ToInt32(ethercatBytes); return true; }
            ));
            AddConverter(ECDataTypes.LINT, new ECValueConverterAdapter(typeof(Int64),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = BitConverter.GetBytes((long)value); return true; },
                (byte[] ethercatBytes, out object value) => { value = BitConverter.ToInt64(ethercatBytes); return true; }
            ));

            // An empty input array makes ethercatBytes[0] throw, which the Try overload turns into
            // false.
            AddConverter(ECDataTypes.USINT, new ECValueConverterAdapter(typeof(byte),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = new byte[] { (byte)value }; return true; },
                (byte[] ethercatBytes, out object value) => { value = ethercatBytes[0]; return true; }
            ));

            AddConverter(ECDataTypes.UINT, new ECValueConverterAdapter(typeof(UInt16),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = BitConverter.GetBytes((UInt16)value); return true; },
                (byte[] ethercatBytes, out object value) => { value = BitConverter.ToUInt16(ethercatBytes); return true; }
            ));
            AddConverter(ECDataTypes.UDINT, new ECValueConverterAdapter(typeof(UInt32),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = BitConverter.GetBytes((UInt32)value); return true; },
                (byte[] ethercatBytes, out object value) => { value = BitConverter.ToUInt32(ethercatBytes); return true; }
            ));
            AddConverter(ECDataTypes.ULINT, new ECValueConverterAdapter(typeof(UInt64),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = BitConverter.GetBytes((UInt64)value); return true; },
                (byte[] ethercatBytes, out object value) => { value = BitConverter.ToUInt64(ethercatBytes); return true; }
            ));

            AddConverter(ECDataTypes.REAL, new ECValueConverterAdapter(typeof(float),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = BitConverter.GetBytes((float)value); return true; },
                (byte[] ethercatBytes, out object value) => { value = BitConverter.ToSingle(ethercatBytes); return true; }
            ));

            AddConverter(ECDataTypes.LREAL, new ECValueConverterAdapter(typeof(double),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = BitConverter.GetBytes((double)value); return true; },
                (byte[] ethercatBytes, out object value) => { value = BitConverter.ToDouble(ethercatBytes); return true; }
            ));

            // Any object is accepted on the way out through ToString. Encoding.ASCII replaces
            // characters outside 7-bit ASCII with '?' in both directions.
            AddConverter(ECDataTypes.VISIBLE_STRING, new ECValueConverterAdapter(typeof(string),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = Encoding.ASCII.GetBytes(value.ToString()); return true; },
                (byte[] ethercatBytes, out object value) => { value = Encoding.ASCII.GetString(ethercatBytes); return true; }
            ));

            // NONE carries untyped data as a hex string, in the same ToHexString form that the
            // error logs above print.
            AddConverter(ECDataTypes.NONE, new ECValueConverterAdapter(typeof(string),
                (object value, out byte[] ethercatBytes) => { ethercatBytes = (value as string).BytesFromHexString(); return true; },
                (byte[] ethercatBytes, out object value) => { value = ethercatBytes.ToHexString(); return true; }
            ));

        }

    }
}
