/*
 * Holds one entity's place in a linearization as a record serializable both by the runtime and by
 * protobuf, whose declared parent falls back to the actual parent until set on its own.
 */
using System;
using RENLAREL.LinearizationsNS;
using ProtoBuf;

namespace RENLAREL.InMemory
{
    [Serializable]
    [ProtoContract]
    public class InMemoryLinearizationSpec : ILinearizationSpec
    {
        [ProtoMember(1)]
        public string LinearizationParentID { get; set; }

        [ProtoMember(3)]
        public string LinearizationID { get; set; }

        [ProtoMember(4)]
        public bool IsGrouping { get; set; }

        [ProtoMember(5)]
        public bool IsIntheLinearization { get; set; }

        [ProtoMember(6)] private string _declaredLinearizationParentID;
        public string DeclaredLinearizationParentID
        {
            get {
                // A null backing field means no separate declared parent was given, so
                // LinearizationParentID is returned; assigning null restores that fallback.
                if (_declaredLinearizationParentID != null)
                    return _declaredLinearizationParentID;
                return LinearizationParentID;
            }
            set { _declaredLinearizationParentID = value; }
        }

        [ProtoMember(7)]
        public bool DeclaredIsIntheLinearization { get; set; }

        [ProtoMember(8)]
        public string X_CodingNote { get; set; }

        [ProtoMember(9)]
        public bool IsAuxiliaryAxisChild { get; set; }

    }

}
