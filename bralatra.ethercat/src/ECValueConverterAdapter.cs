/*
 * Implements IECValueConverter by forwarding each direction to a delegate given at construction.
 * It also carries the NativeType that ECDataTypeConverter casts values to before ToEthercat. A
 * null delegate makes the matching method throw NullReferenceException.
 */
using bralatra.type;
using System;

namespace bralatra.ethercat
{
    public class ECValueConverterAdapter : IECValueConverter
    {
        public ToEthercatDelegate ToEthercatDelegate { get; }

        public FromEthercatDelegate FromEthercatDelegate { get; }

        public Type NativeType
        {
            get;
            set;
        }

        public ECValueConverterAdapter(Type nativeType, ToEthercatDelegate toEthercatDelegate, FromEthercatDelegate fromEthercatDelegate)
        {
            NativeType = nativeType;
            this.ToEthercatDelegate = toEthercatDelegate;
            this.FromEthercatDelegate = fromEthercatDelegate;
        }

        public bool ToEthercat(object value, out byte[] ethercatBytes)
        {
            return ToEthercatDelegate.Invoke(value, out ethercatBytes);
        }

        public bool FromEthercat(byte[] ethercatBytes, out object value)
        {
            return FromEthercatDelegate.Invoke(ethercatBytes, out value);
        }
    }
}
