/*
 * Holds one property value of an ontology and keeps its strings as offsets into the ontology's
 * shared string holder rather than as text. The property name, concept id, simple-string text and
 * concept-value id are pushed into that holder and read back by offset, while term values are kept
 * as objects. Every typed member resolves the property definition by name through the ontology.
 * The value, hash and contributable id all branch on that property's type enum.
 */
using RENLAREL.Base;
using RENLAREL.Contributions;
using System;
using System.Reflection;

namespace RENLAREL.InMemory
{
  public class InMemoryPropertyValue: IPropertyValue, IContributable
  {
    private uint _thePropertyNameOffSet;
    public string ThePropertyName
    {
      get => _theOntology.StringHolder.GetString(_thePropertyNameOffSet);
      set => _thePropertyNameOffSet = (uint)_theOntology.StringHolder.PushString(value);
    }

    private uint _conceptIdOffset;

    public string TheConceptId
    {
      get => _theOntology.StringHolder.GetString(_conceptIdOffset);
      set => _conceptIdOffset = (uint)_theOntology.StringHolder.PushString(value);
    }

    private readonly InMemoryOntology _theOntology;

    /// <summary>
    /// Holds a uint string offset for simple-string and concept values, or an ITerm for term
    /// values; the getters cast it by the property type, so the stored form must match that type.
    /// </summary>
    private object _val;

    public InMemoryPropertyValue(string propertyName, InMemoryOntology theOntology)
    {
      _theOntology = theOntology;
      ThePropertyName = propertyName;
      // Every constructor starts the concept id at the holder's null-string offset.
      _conceptIdOffset = (uint)_theOntology.StringHolder.NullString;
    }

    public InMemoryPropertyValue(string propertyName, InMemoryOntology theOntology, dynamic value)
    {
      _theOntology = theOntology;
      ThePropertyName = propertyName;
      _conceptIdOffset = (uint)_theOntology.StringHolder.NullString;
      // A string argument is pushed and stored as an offset without the type check, so it can
      // serve as either simple-string text or a concept-value id.
      if (value is string)
        _val = (uint)_theOntology.StringHolder.PushString(value);
      else
      {
        if (TheProperty.PropertyType.IsAssignableFrom(value.GetType()))
          Value = value;
        else
          throw new RENLARELException("Type mismatch in property assignment");
      }
    }

    /// <summary>
    /// Terms join the term id and property id; concept and simple-string ids are MD5 hashes of
    /// composed text, so property "p" with string "x" hashes "p:x".
    /// </summary>
    public string ContributableId => TheProperty.GetPropertTypeEnum() switch
    {
      PropertyTypeEnum.Term => TermValue.Id + "/" + TheProperty.PropertyID,
      PropertyTypeEnum.Concept => (TheConceptId + "@" + ConceptValueId + "@" + TheProperty.PropertyID).GetMd5Hash(),
      PropertyTypeEnum.SimpleString => (TheProperty.PropertyID + ":" + StringValue.TheString).GetMd5Hash(),
      _ => throw new RENLARELException("Not allowed property value type")
    };

    /// <summary>
    /// Looked up by name on every access, so the property name must be set first.
    /// </summary>
    public IProperty TheProperty => _theOntology.GetProperty(ThePropertyName);
    public InMemoryPropertyValue(IProperty prop, InMemoryOntology theOntology, dynamic value)
    {
      _theOntology = theOntology;
      // The property is still re-resolved through the ontology by this id, not taken from the
      // argument.
      ThePropertyName = prop.PropertyID;
      _conceptIdOffset = (uint)_theOntology.StringHolder.NullString;

      if (value is string)
        _val = (uint)_theOntology.StringHolder.PushString(value);
      else
      {
        if (TheProperty.PropertyType.IsAssignableFrom(value.GetType()))
          Value = value;
        else
          throw new RENLARELException("Type mismatch in property assignment");
      }
    }
    public IPropertyType Value
    {
      get => TheProperty.GetPropertTypeEnum() switch
      {
        PropertyTypeEnum.SimpleString => StringValue,
        PropertyTypeEnum.Term => TermValue,
        PropertyTypeEnum.Concept => _theOntology.GetConcept(ConceptValueId),
        _ => throw new RENLARELException("The property value should be in one of the types")
      };
      set
      {
        if (!TheProperty.PropertyType.IsAssignableFrom(value.GetType()))
          throw new RENLARELException("The property value does not match property type");

        // Type enum values other than these three leave the stored value unchanged.
        switch (TheProperty.GetPropertTypeEnum())
        {
          case PropertyTypeEnum.SimpleString:
            _val = (uint)_theOntology.StringHolder.PushString(((ISimpleString)value).TheString);
            break;
          case PropertyTypeEnum.Term:
            _val = (ITerm)value;
            break;
          case PropertyTypeEnum.Concept:
            ConceptValueId = ((IConcept)value).ConceptID;
            break;
        }
      }
    }

    public string TheHash => TheProperty.GetPropertTypeEnum() switch
    {
      PropertyTypeEnum.SimpleString => StringValue.TheString.GetMd5Hash(),
      PropertyTypeEnum.Term => (TermValue.TheLanguage?.ToString() + ":" + TermValue.Label).GetMd5Hash(),
      PropertyTypeEnum.Concept => ConceptValueId.GetMd5Hash(),
      _ => throw new RENLARELException("Not allowed property type:" + TheProperty.PropertyType?.ToString())
    };

    public ISimpleString StringValue
    {
      // Builds a new wrapper on each call and returns null for non-string properties.
      get=> TheProperty.GetPropertTypeEnum() switch
      { 
        PropertyTypeEnum.SimpleString => new InMemorySimpleString(_theOntology.StringHolder.GetString((uint)_val)),
        _ => null
      };
      set
      {
        if (value == null)
          throw new RENLARELException("The property value cannot be null");
        // Unlike the value setter, this does not check the property type.
        _val = (uint)_theOntology.StringHolder.PushString(value.TheString);
      }
    }

    public ITerm TermValue
    {
      // Returns null when an offset is stored.
      get => _val as ITerm;
      set => _val = value ?? throw new RENLARELException("The property value cannot be null");
    } 

    public string ConceptValueId
    {
      // The uint cast throws if the field holds a term or was never set.
      get => _theOntology.StringHolder.GetString((uint)_val);
      set => _val = (uint)_theOntology.StringHolder.PushString(value);
    }
  }
}
