/*
 * Names one slave object (index, subindex) to map into process data, with RxPDO choosing the RxPDO
 * or TxPDO list; requests with equal fields are equal.
 */
using System;

namespace bralatra.ethercat
{
    public struct PDOMappingRequest
    {
        public ushort Slave;
        public ushort Index;
        public byte SubIndex;
        public bool RxPDO;
        public PDOMappingRequest(ushort slave, ushort index, byte subIndex, bool rxpdo)
        {
            Slave = slave;
            Index = index;
            SubIndex = subIndex;
            RxPDO = rxpdo;
        }
    }
}
