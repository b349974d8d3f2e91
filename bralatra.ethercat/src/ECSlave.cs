/*
 * Models the object dictionary of an EtherCAT slave on top of ECMBind and ECMaster. ECSlave
 * enumerates the object indices when it is constructed, and each SDODescriptor then reads its own
 * description. SDOValue entries for the sub-indices are created lazily, on first access. Reading
 * or writing an SDOValue goes through the master: the value comes from the process image when
 * GetPDOItem maps it to a PDO, and by SDO transfer otherwise. PDO ties a mapped entry to its place
 * in the process image, and SDOAddr packs a slave, an index and a sub-index into one comparable
 * key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using bralatra.collections;

namespace bralatra.ethercat
{
    public class ECSlave
    {
        /// <summary>
        /// Back-reference that SDOValue uses to reach GetPDOItem, ReadSDO, WriteSDO and the IO map;
        /// it is set once, in the constructor.
        /// </summary>
        internal ECMaster ECMaster;
        public ushort Id { get; }

        /// <summary>
        /// Keyed by each descriptor's Index through the selector. GetDescriptor looks entries up
        /// here and GetSDODescriptors enumerates them.
        /// </summary>
        MappingBTree<ushort, SDODescriptor> sdoCache = new MappingBTree<ushort, SDODescriptor>(s => s.Index);

        public ECSlave(ECMaster ecMaster, ushort slave_id)
        {
            this.ECMaster = ecMaster;
            this.Id = slave_id;

            // Construction talks to the device: the callback adds one descriptor for each index
            // the enumeration reports, with only Slave and Index filled in.
            ECMBind.ecmbind_enumerate_servicedescriptors(this.Id,
                (slave, index) => {
                    sdoCache.Add(new SDODescriptor(this, (ushort)index));
                }
            );

            // A second pass fills Name, DataType, ObjectCode and MaxSubIndex. A descriptor whose
            // read fails keeps its defaults, MaxSubIndex 0 among them, and so later exposes only
            // sub-index 0.
            foreach (var desc in sdoCache)
            {
                desc.Update();
            }
        }

        public IEnumerable<SDODescriptor> GetSDODescriptors()
        {
            return sdoCache.Values;
        }

        /// <summary>
        /// Returns false and leaves descriptor at its default when the index was not enumerated for
        /// this slave.
        /// </summary>
        public bool GetDescriptor(ushort index, out SDODescriptor descriptor)
        {
            return sdoCache.TryGet(index, out descriptor);
        }
    }

    public class SDODescriptor
    {
        internal ECSlave Slave;
        public ushort SlaveId => Slave.Id;

        public ushort Index { get; }

        public string Name { get; private set; }
        public ECDataTypes DataType { get; set; }
        public ECObjectCodes ObjectCode { get; set; }

        public int MaxSubIndex { get; set; }
        MappingBTree<byte, SDOValue> valueCache;

        public SDODescriptor(ECSlave slave, ushort index)
        {
            this.Slave = slave;
            this.Index = index;
        }

        /// <summary>
        /// Copies the description reported by the callback into the properties. A result of zero or
        /// less counts as failure and is only logged, so a failed read shows only as properties
        /// left unchanged.
        /// </summary>
        public void Update()
        {
            if (ECMBind.ecmbind_read_objectdescription(this.Slave.Id, Index,
                    (slave, index, dataType, objectCode, maxsub, bitlength, name) => {
                        Name = name;
                        DataType = dataType;
                        ObjectCode = objectCode;
                        MaxSubIndex = maxsub;
                    }
                ) <= 0)
            {
                bralatra.logging.Logging.Log(logging.LogLevel.Warning, "cannot create SDO instance for {0}:{1:X4} not found.", Slave.Id, Index);
            }
        }

        /// <summary>
        /// Builds the sub-index cache on first use and never again, so a later change to
        /// MaxSubIndex adds or drops no entries. The loop bound is inclusive: MaxSubIndex 3 gives
        /// four SDOValues for sub-indices 0 to 3, and each of their constructors may read from the
        /// device.
        /// </summary>
        void EnsureValueCache()
        {
            if (valueCache == null)
            {
                valueCache = new MappingBTree<byte, SDOValue>(x => x.SubIndex);
                for (byte subIndex = 0; subIndex <= MaxSubIndex; subIndex++)
                {
                    valueCache.Add(new SDOValue(this, subIndex));
                }
            }
        }

        public IEnumerable<SDOValue> GetValues()
        {
            EnsureValueCache();
            return valueCache.Values;
        }

        public SDOValue GetValue(byte subIndex)
        {
            EnsureValueCache();
            // Plain indexer lookup; the out-parameter overload below lets a caller test whether
            // the sub-index exists.
            return valueCache[subIndex];
        }

        public bool GetValue(byte subIndex, out SDOValue sdoValue)
        {
            EnsureValueCache();
            return valueCache.TryGet(subIndex, out sdoValue);
        }

        public override string ToString()
        {
            return $"[SDODescriptor Slave={Slave.Id} Index=0x{Index:X4} ObjectCode={ObjectCode} DataType={DataType}]";
        }


    }

    /// <summary>
    /// One sub-index entry of a descriptor. Its type and bit length come from the device when it is
    /// constructed, and every read or write goes to the device or the process image, with no value
    /// kept here.
    /// </summary>
    public class SDOValue
    {
        public SDODescriptor Descriptor;

        public byte SubIndex { get; }
        public ushort BitLength { get; private set; }
        public string Name { get; private set; }
        public ECDataTypes DataType { get; private set; }

        public SDOValue(SDODescriptor descriptor, byte subIndex)
        {
            this.Descriptor = descriptor;
            this.SubIndex = subIndex;

            // For an object with sub-entries (MaxSubIndex above 0), sub-index 0 takes its name and
            // type from the descriptor without a device read, and BitLength stays 0.
            if ((descriptor.MaxSubIndex > 0) && (this.SubIndex == 0))
            {
                DataType = descriptor.DataType;
                Name = descriptor.Name;
                return;
            }

            // Reached for every sub-index above 0, and for sub-index 0 of an object without
            // sub-entries; in that case the descriptor's name replaces the reported one.
            if (ECMBind.ecmbind_read_objectdescription_entry(this.Descriptor.SlaveId,
                    descriptor.Index,
                    this.SubIndex,
                    (slave, index, dataType, objectCode, si, bitlength, name) => {
                        Name = (SubIndex== 0) ? descriptor.Name : name;
                        BitLength = bitlength;
                        DataType = dataType;
                    }
                ) <= 0)
            {
                // On failure BitLength stays 0 and Name and DataType keep their defaults, and
                // later conversions then use that default DataType.
                bralatra.logging.Logging.Log(logging.LogLevel.Warning, "SDOValue: could not read object description entry {0}:{1:X4}.{2}", descriptor.SlaveId, descriptor.Index, this.SubIndex);
            }

        }

        /// <summary>
        /// This is an unboxing cast: for a value type, T must match the converter's result type
        /// exactly, or an InvalidCastException is thrown.
        /// </summary>
        public T GetValue<T>()
        {
            return (T)GetValue();
        }

        /// <summary>
        /// Throws IOException when either the raw read or the conversion by DataType fails.
        /// </summary>
        public object GetValue()
        {
            if (GetValue(out object value))
            {
                return value;
            }

            throw new System.IO.IOException();
        }

        public bool GetValue(out object value)
        {
            if (GetRawValue(out byte[] rawValue))
            {
                return ECDataTypeConverter.FromEthercat(DataType, rawValue, out value);
            }

            value = default;
            return false;
        }

        /// <summary>
        /// A mapped PDO takes priority: the bytes come from the master's process image at the PDO's
        /// AddressOffset and ByteLength. Otherwise the value is read directly by SDO, using slave,
        /// index and sub-index.
        /// </summary>
        public bool GetRawValue(out byte[] rawValue)
        {
            if (Descriptor.Slave.ECMaster.GetPDOItem(this, out var pdo))
            {
                return Descriptor.Slave.ECMaster.GetIOmapData(pdo.AddressOffset, pdo.ByteLength, out rawValue);
            }

            return Descriptor.Slave.ECMaster.ReadSDO(this.Descriptor.SlaveId, this.Descriptor.Index, this.SubIndex, out rawValue);
        }

        public void SetValue<T>(T value)
        {
            // Conversion uses the DataType read from the entry's description. When conversion
            // fails, nothing is written and only an error is logged.
            if (ECDataTypeConverter.ToEthercat(DataType, value, out byte[] ecValue))
            {
                SetRawValue(ecValue);
            }
            else
            {
                bralatra.logging.Logging.Log(logging.LogLevel.Error, "SDOValue: SetValue<>({0}): could not convert to ethercat", value);
            }
        }

        /// <summary>
        /// Follows the same routing as GetRawValue, but neither path reports success back to the
        /// caller.
        /// </summary>
        public void SetRawValue(byte[] rawValue)
        {
            if (Descriptor.Slave.ECMaster.GetPDOItem(this, out var pdo))
            {
                Descriptor.Slave.ECMaster.SetIOmapData(pdo.AddressOffset, pdo.ByteLength, rawValue);
                return;
            }

            Descriptor.Slave.ECMaster.WriteSDO(this.Descriptor.SlaveId, this.Descriptor.Index, this.SubIndex, rawValue);
        }
    }

    /// <summary>
    /// Position of one mapped entry in the master's process image, given by byte offset, bit and
    /// bit length.
    /// </summary>
    public class PDO
    {
        readonly ECMaster ECMaster;
        public SDOValue SDOValue { get; }
        public int AddressOffset { get; set; }
        public int AddressBit { get; set; }
        public int BitLength { get; set; }
        /// <summary>
        /// Partial bytes round up: BitLength 12 gives (12 + 7) / 8 = 2 bytes, and setting
        /// ByteLength to 2 stores BitLength 16. AddressBit takes no part in this.
        /// </summary>
        public int ByteLength { get => (BitLength + 7) / 8; set => BitLength = value * 8; }

        public PDO(ECMaster ecMaster, ushort slave, ushort index, byte subIndex)
        {
            this.ECMaster = ecMaster;
            // Throws during construction when the master cannot resolve the address, so a
            // constructed PDO always holds an SDOValue.
            if (!this.ECMaster.GetSDOValue(slave, index, subIndex, out var sdov))
            {
                throw new Exception($"PDO: could not retrieve SDOValue {slave}:{index:X4}.{subIndex}");
            }
            this.SDOValue = sdov;
        }
    }

    public class SDOAddr
    {
        public ushort Slave { get; private set; }
        public ushort Index { get; private set; }
        public byte SubIndex { get; private set; }
        /// <summary>
        /// The fields do not overlap: sub-index uses bits 0-7, index bits 16-31, and slave starts
        /// at bit 32. For example, slave 1, index 0x6040, sub-index 2 gives 0x160400002.
        /// </summary>
        public long Linear => ((long)this.Slave<<32) | ((long)Index<<16) | SubIndex;

        /// <summary>
        /// Only the slave's low byte survives the 24-bit shift into an int, so addresses that
        /// differ in higher slave bits share a value. Equal Linear keys always give equal Compact
        /// values, so it still works as the hash code for Equals.
        /// </summary>
        public int Compact => (Slave<<24) | (Index<<8) | SubIndex;

        public SDOAddr() { }
        public SDOAddr(ushort slave, ushort index) : this(slave, index, 0) { }
        
        public SDOAddr(ushort slave, ushort index, byte subindex)
        {
            this.Slave = slave;
            this.Index = index;
            this.SubIndex = subindex;
        }

        public override bool Equals(object obj)
        {
            if (obj is SDOAddr other)
            {
                return this.Linear == other.Linear;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return this.Compact;
        }

        public override string ToString()
        {
            return $"[SDOAddr Slave={Slave} Index={Index:X4}.{SubIndex} ]";
        }
    }

}
