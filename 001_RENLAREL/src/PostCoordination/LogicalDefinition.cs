using System.Collections.Generic;
using ProtoBuf;
using RENLAREL.InMemory;

namespace RENLAREL.PostCoordination
{
    /// <summary>
    /// Defines a concept as its precoordinated parent refined by values on post-coordination axes.
    /// </summary>
    [ProtoContract]
    public class LogicalDefinition
    {
        [ProtoMember(1, AsReference = true)]
        public InMemoryConcept PrecoordinatedParent { get; set; }

        [ProtoMember(2)]
        public List<PropertyValuePair> PropertyValuePairs { get; set; } = new List<PropertyValuePair>();

        public List<PropertyValuePair> LogicalDefinitionPropertyValuePairs => PropertyValuePairs;

        public List<PropertyValuePair> AllPropertyValuePairs => PropertyValuePairs;
    }

    /// <summary>One value of a logical definition: the axis and the concept on it.</summary>
    [ProtoContract]
    public class PropertyValuePair
    {
        [ProtoMember(1, AsReference = true)]
        public PostcoordinationAxis Property { get; set; }

        [ProtoMember(2, AsReference = true)]
        public InMemoryConcept Value { get; set; }
    }
}
