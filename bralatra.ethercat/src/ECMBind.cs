/*
 * Declares the managed side of a native EtherCAT master library. It holds the data type and object
 * codes used when describing dictionary entries, a converter interface with matching delegates,
 * and the P/Invoke entry points. Those entry points cover setup, slave state control, process data
 * exchange, PDO/SDO access, dictionary enumeration and raw I/O map access. None of the native
 * calls takes a context handle, so any state carried from one call to the next (configuration, I/O
 * map, slave list) is kept inside the native library. Enumeration results come back by invoking
 * the managed callback delegates declared here.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace bralatra.ethercat
{
    /// <summary>
    /// Several names share one value (BOOL/BIT, VISIBLE_STRING/STRING, OCTET_STRING/ARRAY_OF_BYTE),
    /// so they compare equal and ToString on such a value may return either name.
    /// </summary>
    public enum ECDataTypes : UInt16
    {
        NONE = 0,
        BOOL    = 0x0001,
        BIT     = 0x0001,
        SINT    = 0x0002,
        INT     = 0x0003,
        DINT    = 0x0004,
        USINT   = 0x0005,
        UINT    = 0x0006,
        UDINT   = 0x0007,
        REAL    = 0x0008,

        VISIBLE_STRING      = 0x0009,
        STRING              = 0x0009,
        
        OCTET_STRING        =0x000A, 
        ARRAY_OF_BYTE       = 0x000A,
        UNICODE_STRING      =0x000B,
        TIME_OF_DAY         =0x000C,
        TIME_DIFFERENCE     =0x000D,
        DOMAIN              =0x000F,

        INTEGER24           =0x0010,

        UNSIGNED40          =0x0018,
        UNSIGNED48          =0x0019,
        UNSIGNED56          =0x001A,
        UNSIGNED64          =0x001B,

        ARRAY_OF_UINT       =0x001F,

        LREAL               =0x0020,

        LINT    = 0x0260,
        ULINT   = 0x0261,
        BYTE    = 0x0262
    }

    /// <summary>
    /// Pairs a .NET type with conversions in both directions; each method returns a bool together
    /// with its out result.
    /// </summary>
    public interface IECValueConverter
    {
        Type NativeType 
        {
            get;
        }
        bool ToEthercat( object value,out byte[] ethercatBytes );
        bool FromEthercat ( byte[] ethercatBytes , out object value );

    }

    /// <summary>
    /// These delegates have the same signatures as the two interface conversion methods.
    /// </summary>
    public delegate bool ToEthercatDelegate(object value, out byte[] ethercatBytes );
    public delegate bool FromEthercatDelegate(byte[] ethercatBytes, out object value);

    public enum ECObjectCodes : UInt16
    {
        NULL = 0x0,
        DOMAIN = 0x2,
        DEFTYPE = 0x5,
        DEFSTRUCT = 0x6,
        VAR = 0x7,
        ARRAY = 0x8,
        RECORD = 0x9,

        ENUMDefinition = 0x28

    }



    /// <summary>
    /// Every member is a static extern bound to "lib/libecmbind.so", a relative path that the
    /// runtime's native loader resolves when a member is first called.
    /// </summary>
    public static class ECMBind
    {
        /// <summary>
        /// The native side writes the version text into the StringBuilder's buffer, so its capacity
        /// limits how much text can come back.
        /// </summary>
        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_version( StringBuilder versionString );

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_initialize(string ifname);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_config_init();

        [DllImport("lib/libecmbind.so")]
        public static extern IntPtr ecmbind_get_iomap();

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_get_expected_wkc_size();

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_config_map();

        /// <summary>
        /// The native enum values are marshalled straight into ECSlaveState as 16-bit codes.
        /// </summary>
        [DllImport("lib/libecmbind.so")]
        public static extern ECSlaveState ecmbind_read_state();

        [DllImport("lib/libecmbind.so")]
        public static extern ECSlaveState ecmbind_get_slave_state(int slave);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_write_slave_state(int slave, ECSlaveState state);

        [DllImport("lib/libecmbind.so")]
        public static extern ECSlaveState ecmbind_request_state(int slave, ECSlaveState reqState, int timeout);


        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_processdata();

        /// <summary>
        /// The managed byte array is passed as a buffer for the duration of the call, with its
        /// length given separately in size.
        /// </summary>
        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_processdata2( byte[] iomap , int size);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_recover();


        [DllImport("lib/libecmbind.so")]
        public static extern int ecd_read_pdo_map(int slave);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_get_pdo_entries_length();

        /// <summary>
        /// The table is passed by ref; the length comes from ecmbind_get_pdo_entries_length.
        /// </summary>
        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_get_pdo_entries( ref PDOEntry[] table, int length );


        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_pdo_read(int slave, int index, int subindex, byte[] buffer, int size);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_pdo_write(int slave, int index, int subindex, byte[] buffer, int size);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_sdo_read(int slave, int index, int subindex, byte[] buffer, int size);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_sdo_write(int slave, int index, int subindex, byte[] buffer, int size);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_sdo_read_ca(int slave, int index, int subindex, byte[] buffer, int size);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_sdo_write_ca(int slave, int index, int subindex, byte[] buffer, int size);

        /// <summary>
        /// The callback delegate is invoked from native code during the call, once for each
        /// reported index.
        /// </summary>
        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_enumerate_servicedescriptors(int Slave, cb_enum_indeces cb );

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_read_objectdescription(int slave, int index, cb_enum_sdo_descriptors cb );

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_read_objectdescription_entry(UInt16 slave, UInt16 index, UInt16 sub, cb_enum_sdo_descriptors cb);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_pdo_enumerate(cb_enum_pdo cb );

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_iomap_get(int offset, byte[] buffer, int length);

        [DllImport("lib/libecmbind.so")]
        public static extern int ecmbind_iomap_set(int offset, byte[] buffer, int length);
    }

    /// <summary>
    /// Reports one mapped PDO entry: its slave, index and subindex, its byte offset and bit
    /// position in the I/O map, and its length in bits.
    /// </summary>
    public delegate void cb_enum_pdo(UInt16 slave,UInt16 index,byte subindex ,int addr_offset, int addr_bit, int bitlength );

    public delegate void cb_enum_sdo_descriptors( int slave ,int index,ECDataTypes dataType,ECObjectCodes objectCode,int maxsub,UInt16 bitlength, string name );

    /// <summary>
    /// Sequential ANSI layout so that the struct matches the native record field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct dto_servicedescriptor
    {
        public int slave;
        public UInt16 index;
        public UInt16 datatype;
        public UInt16 objectcode;
        public byte maxsub;
        /// <summary>
        /// ByValTStr with SizeConst 128 stores the name inline as a fixed 128-char field; the
        /// terminator takes one char, so at most 127 characters survive marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string name;
    }


    public delegate void cb_enum_indeces( int slave , int index );
    
} //bralatra.ethercat
