/*
 * Holds one property value as a simple string, a term or a concept id, chosen by the type of its
 * property. The property is either given directly or looked up by name in the ontology on first
 * use and then cached. Value, ContributableId and TheHash all branch on that type. A concept is
 * stored only as its id and fetched from the ontology when read, so concept reads need a non-null
 * ontology.
 */
using RENLAREL.Base;
using RENLAREL.Contributions;
using RENLAREL.InMemory;

namespace Translations;

public class TranslationInMemoryPropertyValue : IPropertyValue
{
    private string _thePropertyName;

    /// <summary>
    /// The property is not resolved here; the first read of TheProperty looks it up by this name.
    /// </summary>
    public TranslationInMemoryPropertyValue(string propertyName, InMemoryOntology theOntology)
    {
        _theOntology = theOntology;
        ThePropertyName = propertyName;
    }

    public string ThePropertyName
    {
        get => _thePropertyName;
        set => _thePropertyName = value;
    }

    private IProperty _theProperty;
    private readonly InMemoryOntology _theOntology;

    /// <summary>
    /// This constructor takes _theOntology from a concept value and leaves it null otherwise, so
    /// TheProperty must already be resolved here; prop must not be null or later lookups will fail.
    /// </summary>
    public TranslationInMemoryPropertyValue(IProperty prop, object value,string conceptId)
    {
        // This must come before the Value assignment below, because Value's setter reads
        // TheProperty. Without it, TheProperty would fall back to _theOntology, which is null
        // unless the value is a concept.
        _theProperty = prop; //just to make faster next time
        _theOntology = (value as IConcept)?.TheOntology as InMemoryOntology;

        // A raw string is wrapped as a simple string. Any other value is cast to IPropertyType, so
        // an object of another type throws an invalid cast.
        if (value is string)
        {
            Value = new InMemorySimpleString((string)value);
        }
        else
        {
            Value = (IPropertyType)value;
        }

        TheConceptId = conceptId;
    }
    private string _conceptValueId;
    private ITerm _itermValue;
    private ISimpleString _stringValue;

    private string _conceptId;

    public string TheConceptId
    {
        get => _conceptId;
        set => _conceptId = value;
    }

    /// <summary>
    /// A term gives the unhashed "termId/propertyId" (for example "t1/p"). A concept hashes
    /// "conceptId@valueId@propertyId", and a simple string hashes "propertyId:text".
    /// </summary>
    public string ContributableId
    {
        get
        {
            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Term)
            {
                return TermValue.Id+"/"+TheProperty.PropertyID;
            }

            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
            {
                return (TheConceptId + "@" + ConceptValueId + "@" + TheProperty.PropertyID).GetMd5Hash();
            }

            if(TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
            {
                return (TheProperty.PropertyID+":"+StringValue.TheString).GetMd5Hash();
            }
            throw new RENLARELException("Not allowed property value type");
        }
    }

    public IProperty TheProperty
    {
        get
        {
            // The lookup runs once; later reads reuse the cached property.
            if (_theProperty == null)
            {
                _theProperty = _theOntology.GetProperty(ThePropertyName);
            }
            //it should be immutable, it means that it should not change during the object's life
            return _theProperty;
        }
    }

    public IPropertyType Value
    {
        get
        {
            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
            {
                return StringValue;
            }

            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Term)
            {
                return TermValue;
            }

            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
            {
                // The concept is fetched from the ontology by its stored id on every read.
                return _theOntology.GetConcept(ConceptValueId);
            }

            throw new RENLARELException("The property value should be in one of the types");
        }
        set
        {
            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
            {
                _stringValue = (ISimpleString)value;
            }
            else
            {
                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                {
                    _itermValue = (ITerm)value;
                }
                else
                {
                    if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                    {
                        // Only the concept's id is kept, not the concept object.
                        ConceptValueId = ((IConcept)value).ConceptID;
                    }
                    else
                    {
                        throw new RENLARELException("Unsupported property type");
                    }
                }
            }
        }
    }


    public string TheHash
    {
        get
        {
            // Unlike ContributableId, a simple string's hash covers only the text, not the
            // property id.
            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
            {
                return StringValue.TheString.GetMd5Hash();
            }
            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Term)
            {
                // A null language contributes nothing, so a label "x" hashes ":x".
                return (TermValue.TheLanguage?.ToString() + ":" + TermValue.Label).GetMd5Hash();
            }
            if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
            {
                return ConceptValueId.GetMd5Hash();
            }

            throw new RENLARELException("Not allowed property type:" + _theProperty.PropertyType);
        }
    }

    public ISimpleString StringValue
    {
        get => _stringValue;
        // Value's setter writes the backing fields directly, so this null check covers only direct
        // assignment to this property.
        set => _stringValue = value ?? throw new RENLARELException("The property value cannot be null");
    }

    public ITerm TermValue
    {
        get => _itermValue;
        set => _itermValue = value ?? throw new RENLARELException("The property value cannot be null");
    }

    public string ConceptValueId
    {
        get => _conceptValueId;
        set => _conceptValueId = value;
    }
}
