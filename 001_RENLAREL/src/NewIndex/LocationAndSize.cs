using ProtoBuf;

namespace RENLAREL.NewIndex
{
    // It is essential that this data structure, when serialized, has the same size on 32-bit and 64-bit because we use the serialized form to calculate the next offset
    // in the IndexValueStorage. That is why I use such small data types and convert them to longer data types in the code.
    // WHEN YOU CHANGE THIS, MAKE SURE TO RUN THE RENLAREL.Sandbox project, in particular the LocationAndSize test in TypeSizeTests before checking in! This will fail on 32 bit if data structures change!
    [ProtoContractAttribute]
    public struct LocationAndSize
    {
        /// <summary>
        /// Fixed-width fields keep the serialized size the same on every platform, which offset
        /// arithmetic in the value storage depends on.
        /// </summary>
        [ProtoMember(1)] public int Location;
        /// <summary>
        /// ushort limits a single entry to 65535 units; larger sizes do not fit.
        /// </summary>
        [ProtoMember(2)] public ushort Size;

        //it is ok to not use svb here, as we have very few LocationAndSize objects relative to the number of strings that will refrence to those. For instanve, we would have less than 1M LocationAndSedes for plain token matching, but possibly hundreds of millions strings referencing these...
        // We currently have 1331 entries total. So we have probably less than 10000 in the future.  Its 2 bytes/entry currently + 5% P2P + 10% binary + x% postco + safety  ... that is all very tiny!
    }
}
