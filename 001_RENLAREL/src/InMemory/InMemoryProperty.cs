/*
 * Holds a property definition (id, description, value type, cardinality and optional valueset
 * binding) in a form protobuf-net can serialize. The constructor validates the value type and
 * cardinality, and can build a linearization-specific id. The value Type is not serialized itself.
 * BeforeSerialization turns it into an ASCII type name in _propertyTypeByteArray, and
 * AfterDeserialization maps that name back to one of three InMemory types.
 */
using RENLAREL.Base;
using ProtoBuf;

namespace RENLAREL.InMemory;

[ProtoContract]
[Serializable]
public class InMemoryProperty : IProperty {
    [ProtoMember(1)]
    private readonly bool _boundToValueset;

    [ProtoMember(2)]
    private readonly PropertyCardinalities _propertyCardinality;

    [ProtoMember(3)]
    private string _propertyDescription;

    [ProtoMember(4)]
    private readonly string _propertyID;

    /// <summary>
    /// Has no ProtoMember, so it is carried through _propertyTypeByteArray and the serialization
    /// hooks instead.
    /// </summary>
    private Type _propertyType;

    [ProtoMember(5)]
    public byte[]? _propertyTypeByteArray;

    [ProtoMember(6)]
    private readonly string _valuesetID;

    public InMemoryProperty(string proprtyId, string description, Type pType,
        PropertyCardinalities pCardinality, bool boundToValueset = false,
        string valuesetID = "", bool linearizationSpecific = false, string linearizationIdForLinSpecificProperty = "")
    {
        if (linearizationSpecific)
        {
            // The combined id built here is what the three linearization properties below parse
            // back apart.
            _propertyID = PropertyExtension.GetLinearizationSpecificPropertyId(linearizationIdForLinSpecificProperty, proprtyId);
        }
        else
        {
            _propertyID = proprtyId;
        }

        _propertyDescription = description;
        _propertyCardinality = pCardinality;
        // A type passes if it implements or derives from ISimpleString, ITerm or IConcept.
        if (!typeof(ISimpleString).IsAssignableFrom(pType) && !typeof(ITerm).IsAssignableFrom(pType) &&
            !typeof(IConcept).IsAssignableFrom(pType))
        {
            throw new RENLARELException("Type :" + pType + " is not allowed as a property value type");
        }

        // SinglePerLanguage is rejected for any type not assignable to ITerm.
        if (!typeof(ITerm).IsAssignableFrom(pType) && pCardinality == PropertyCardinalities.SinglePerLanguage)
        {
            throw new RENLARELException("SinglePerLanguage can only be used with properties of ITerm type");
        }

        _propertyType = pType;
        _boundToValueset = boundToValueset;
        _valuesetID = valuesetID;
    }

    /// <summary>
    /// Leaves every field at its default.
    /// </summary>
    public InMemoryProperty()
    {
    }

    public bool IsLinerizationSpecificProperty => PropertyExtension.IsPropertyIdLinerizationSpecificProperty(_propertyID);

    public string PlainLinerizationSpecificPropertyId => PropertyExtension.GetPlainLinerizationSpecificPropertyId(_propertyID);

    public string LinIdForLinearizationSpecificProperty => PropertyExtension.GetLinIdForLinearizationSpecificProperty(_propertyID);

    public string PropertyID => _propertyID;

    public string PropertyDescription
    {
        get => _propertyDescription;
        set => _propertyDescription = value;
    }

    public PropertyCardinalities PropertyCardinality => _propertyCardinality;

    public Type PropertyType => _propertyType;

    public bool BoundToValueset => _boundToValueset;

    public string ValuesetID => _valuesetID;

    [ProtoAfterDeserialization]
    public void AfterDeserialization()
    {
        // The text before the first comma picks the type, e.g. "RENLAREL.InMemory.InMemoryTerm,"
        // gives classCore "RENLAREL.InMemory.InMemoryTerm". With no comma or an unmatched name,
        // _propertyType is left unchanged.
        var typeAsString = System.Text.Encoding.ASCII.GetString(_propertyTypeByteArray!);
        var pt = typeAsString.IndexOf(',');
        if (pt > 0)
        {
            var classCore = typeAsString.Substring(0, pt);
            if (classCore == "RENLAREL.InMemory.InMemoryTerm")
            {
                _propertyType = typeof(InMemoryTerm);
            }
            else if (classCore == "RENLAREL.InMemory.InMemorySimpleString")
            {
                _propertyType = typeof(InMemorySimpleString);
            }
            else if (classCore == "RENLAREL.InMemory.InMemoryConcept")
            {
                _propertyType = typeof(InMemoryConcept);
            }
        }
    }

    [ProtoBeforeSerialization]
    public void BeforeSerialization()
    {
        string typeAsText;
        // Only these three concrete types can be serialized; any other type throws, even one the
        // constructor accepted.
        if (_propertyType == typeof(InMemoryTerm))
        {
            typeAsText = "RENLAREL.InMemory.InMemoryTerm,";
        }
        else if (_propertyType == typeof(InMemorySimpleString))
        {
            typeAsText = "RENLAREL.InMemory.InMemorySimpleString,";
        }
        else if (_propertyType == typeof(InMemoryConcept))
        {
            typeAsText = "RENLAREL.InMemory.InMemoryConcept,";
        }
        else
        {
            throw new RENLARELException("Not supported type");
        }

        // The trailing comma in each name lets AfterDeserialization find pt > 0.
        _propertyTypeByteArray = System.Text.Encoding.ASCII.GetBytes(typeAsText);
    }
}
