/*
 * Wraps a JSON number as a decimal, whatever integer or floating type it was built from, and
 * offers narrowing views of it. Signed integer constructors route through long and unsigned ones
 * through ulong, so each ends in a decimal constructor.
 */
using System;
using bralatra.type;

namespace bralatra.json
{
    public class JSONNumber : JSONValue
    {
        private readonly decimal decValue;
        public decimal Decimal
        {
            get => decValue;
        }

        public double AsDouble
        {
            get => (double)decValue;
        }

        /// <summary>
        /// Explicit decimal casts truncate toward zero, so 2.7 gives 2, and throw OverflowException
        /// when the value is outside the target type's range; AsInt behaves the same.
        /// </summary>
        public long AsLong
        {
            get => (long)decValue;
        }

        public int AsInt
        {
            get => (int)decValue;
        }

        public JSONNumber(short i)
            : this((long)i)
        {
        }

        public JSONNumber(ushort i)
            : this((long)i)
        {
        }

        public JSONNumber(int i)
            : this((long)i)
        {
        }

        public JSONNumber(long integer)
            : base(JSONValueType.NUMBER)
        {
            decValue = new decimal(integer);
        }

        public JSONNumber(uint i)
            : this((ulong)i)
        {
        }

        public JSONNumber(ulong integer)
            : base(JSONValueType.NUMBER)
        {
            decValue = new decimal(integer);
        }

        public JSONNumber(double doubleValue)
            : base(JSONValueType.NUMBER)
        {
            // Double values go through ToDecimal from bralatra.type rather than a plain cast.
            decValue = doubleValue.ToDecimal();
        }

        public JSONNumber(decimal decValue)
            : base(JSONValueType.NUMBER)
        {
            this.decValue = decValue;
        }

        public override string ToString()
        {
            // Invariant culture keeps the dot as the decimal separator whatever the thread culture
            // is.
            return decValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }


        public override object ToNative()
        {
            // Ceiling equals floor only for whole values: 4.0 gives the long 4, while 2.5 (ceiling
            // 3, floor 2) gives the double 2.5. A whole value beyond the long range throws
            // OverflowException on the cast.
            if (decimal.Ceiling(decValue).Equals(decimal.Floor(decValue)))
            {
                return (long)decValue;
            }
            else
            {
                return (double)decValue;
            }
        }

    }
}
