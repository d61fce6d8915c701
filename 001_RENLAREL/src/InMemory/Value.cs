using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System;
using RENLAREL.Base;
using RENLAREL.Contributions;
using RENLAREL.StringStreamNS;

namespace RENLAREL.InMemory
{
    /// <summary>
    /// An (unrelational) property value over some property, i.e., the value of some thuple.
    /// </summary>
    public class InMemoryPropertyValueSimple : IPropertyValue, IContributable
    {
        private static readonly char delim1 = '♚';
        private static readonly char delim2 = '♛';

        // to be able to find a property.
        private string _thePropertName;

        // Will be non empty, every ontology has an ontology before creating properties and values.
        private readonly IOntology _theOntology;

        // to be used in ontology values, belonging to the ontology concept "Value". In this  case the value (of the class "valueClass") is the "theConcept" of the object.
        private string _conceptId;

        // This it the generic value of the property and should be of the type of the property.
        private Object _value;

        /// <summary>
        /// Gets a hashstring according to the value. This hashstring is to be used for identifying equal objects, i.e. objects/strings that are the same but has different ids. 
        /// </summary>
        /// <returns>
        /// The calculated hashstring.
        /// </returns>
        public string GetAstring()
        {
            // Serialised without the flag set to true; equal values under the same property give
            // the same text, whatever their concept id would add under the flag.
            return PropertyValueDictionary.SerializeToText(TheProperty.PropertyID, this, false).ToString();
        }
        
        /// <summary>
        /// Use this constructor for values that are not strings.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that this is made to represent a value of.
        /// </param>
        /// <param name="theOntology">
        /// The ontology the property should be found in.
        /// </param>
        public InMemoryPropertyValueSimple(string propertyName, IOntology theOntology)
        {
            _theOntology = theOntology;
            ThePropertyName = propertyName;
            _conceptId = null;
        }

        /// <summary>
        /// Creates a value of the type of the property. Throws if the value does not match the property type.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property the value is to represent.
        /// </param>
        /// <param name="theOntology">
        /// The ontoogy containing the property.
        /// </param>
        /// <param name="value">
        /// The value of the property.
        /// </param>
        public InMemoryPropertyValueSimple(string propertyName, IOntology theOntology,   dynamic value)
        {
            _theOntology = theOntology;
            ThePropertyName = propertyName;
            _conceptId = null;

            // Strings bypass the property-type check and are stored raw, so a string passed for a
            // term or concept property is kept as is and later read back through ConceptValueId or
            // StringValue.
            if (value is string)
            {
                // NOTE: this is not nice, relies on the fact that the underlying value for SimpleString is a string.
                // But lookups are considerably more expensive.
                _value = value;
                return;
            }

           // Checked against the property type before assigning through Value, whose setter checks
           // it a second time and then decides how to store it.
           if (TheProperty.PropertyType.GetTypeInfo().IsAssignableFrom(value.GetType()))
           {
               Value = value;
           }
           else
           {
               throw new RENLARELException("Type mismatch in property assignment");
           }
        }

        /// <summary>
        /// CReates a value of a certain type contrainted to belong to the ontology "theOntology".
        /// </summary>
        /// <param name="prop">
        /// The property the value is to represent.
        /// </param>
        /// <param name="theOntology">
        /// The ontology the property belongs to.
        /// </param>
        /// <param name="value">
        /// The value of the property. This should match the type of the property.
        /// </param>
        public InMemoryPropertyValueSimple(IProperty prop, IOntology theOntology, dynamic value)
        {
            _theOntology = theOntology;
            ThePropertyName = prop.PropertyID;
            _conceptId = null;

            if (value is string)
            {
                // NOTE: this is not nice, relies on the fact that the underlying value for SimpleString is a string.
                // But lookups are considerably more expensive.
                _value = value;
                return;
            }

            if (TheProperty.PropertyType.GetTypeInfo().IsAssignableFrom(value.GetType()))
            {
                Value = value;
            }
            else
            {
                throw new RENLARELException("Type mismatch in property assignment");
            }
        }

        /// <summary>
        /// Creates a value from its serialized text form.
        /// </summary>
        /// <param name="pvStr">
        /// The serialized value.
        /// </param>
        /// <param name="theOntology">
        /// The ontology the property belongs to.
        /// </param>
        /// <returns>
        /// The created value.
        /// </returns>
        public static InMemoryPropertyValueSimple CreateFromString(string pvStr, IOntology theOntology)
        {
            // Fields are split on the first delimiter: [0] property name, [1] concept id, [2] a
            // one-letter type tag, [3] the value. Fewer than four fields throws
            // IndexOutOfRangeException before any type check, and a value containing the first
            // delimiter shifts nothing but is cut at index 3.
            string[] arr = pvStr.Split(delim1);
            string propName = arr[0];
            string conceptId = arr[1];
            string valueType = arr[2];
            string valueString = arr[3];
            string[] term = null;

            if (valueType == "T")
            {
                // Only term values carry a second level of fields, split on the second delimiter,
                // so a term label containing it would misalign id, label, language and category.
                term = valueString.Split(delim2);
            }

            // The property-name constructor is used so no type check runs yet; the matching setter
            // below stores the value without checking it against the property type.
            InMemoryPropertyValueSimple newValue = new InMemoryPropertyValueSimple(propName, theOntology);
            newValue.TheConceptId = conceptId;

            switch (valueType)
            {
                case "S": // = simple string
                    InMemorySimpleString str = new InMemorySimpleString(valueString);
                    newValue.StringValue = str;
                    break;
                case "C": // =concept value
                    newValue.ConceptValueId = valueString;
                    break;

                case "T": // = Exact term
                    string id = term[0];
                    string label = term[1];
                    string lang = term[2];
                    string altlabel = term[3];
                    string refcategory = "";
                    bool deprecated = false;
                    // A term record needs at least four sub-fields, the fourth being the synonym;
                    // the referenced category and the deprecated flag are optional, so shorter
                    // records still parse with an empty category and not deprecated.
                    if (term.Count() >= 5)
                    {
                        refcategory = term[4];
                    }
                    if (term.Count() >= 6)
                    {
                        // Only the exact text "1" marks a term deprecated; any other text,
                        // including "true", reads as false.
                        deprecated = term[5] == "1"? true:false;
                    }
                    // The fields are written in the constructor's parameter order: label, id,
                    // alternativeLabel, referencedcategory.
                    InMemoryTermSimple exactTerm = new InMemoryTermSimple(Language.GetLanguage(lang), label, id , altlabel, refcategory );
                    exactTerm.Deprecated = deprecated;
                    newValue.TermValue = exactTerm;

                    break;
                


                default:
                    throw new RENLARELException("Serialization error!");
            }

            return newValue;
        }


        /// <summary>
        /// Gets or sets the name of the property this representes a value of.
        /// </summary>
        public string ThePropertyName
        {
            get
            {
                return _thePropertName;

            }
            set { _thePropertName = value; }
        }


        /// <summary>
        /// Gets or sets an id associated with the property. In the current context this is used as an id for a belief about the value of a property (field).
        /// </summary>
        public string TheConceptId
        {
            get { return _conceptId; }
            set { _conceptId = value; }
        }


        /// <summary>
        /// Gets a contributable id.
        /// </summary>
        public string ContributableId
        {
            get
            {
                // Each kind of value builds its id from different parts, so the same text under a
                // term property and a string property never shares an id. Term ids are readable,
                // not hashed; the other two are MD5 digests.
                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                {
                    return TermValue.Id + "/" + TheProperty.PropertyID;
                }

                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                {
                    // The concept id is part of the key, so two beliefs holding the same concept
                    // value under one property still get different ids.
                    return Helper.GetMd5Hash(TheConceptId + "@" + ConceptValueId + "@" + TheProperty.PropertyID);
                }

                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
                {
                    return Helper.GetMd5Hash(TheProperty.PropertyID + ":" + StringValue.TheString);
                }

                throw new RENLARELException("Not allowed property value type");
            }
        }

        /// <summary>
        /// Gets IProperty.
        /// </summary>
        public IProperty TheProperty { get { return _theOntology.GetProperty(ThePropertyName); } }


        /// <summary>
        /// Gets the generic value of the property. For string properties, an ISimpleString, for term properties en ITerm and for concept-value properties the actual concept, i.e., *not* the id (as stored.)
        /// </summary>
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
                    return _theOntology.GetConcept(ConceptValueId);
                }

                throw new RENLARELException("The property value should be in one of the types");
            }
            // The type is checked before the kind of value is looked at, so a mismatching value
            // throws before anything is stored. A value of a type matching none of the three kinds
            // passes silently and leaves _value unchanged.
            set
            {
                if (!TheProperty.PropertyType.IsAssignableFrom(value.GetType()))
                {
                    throw new RENLARELException("The property value does not match property type");
                }

                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
                {
                    // Strings are kept as the bare string, not the ISimpleString wrapper;
                    // StringValue builds a new wrapper on every read.
                    _value = ((ISimpleString)value).TheString;
                    return;
                }

                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                {
                    _value = (ITerm)value;
                    return;
                }
                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                {
                    // Concept values keep only the concept's id; the getter looks the concept up
                    // again in the ontology on every read.
                    ConceptValueId = ((IConcept) value).ConceptID;
                    return;
                }

                
            }
        }

        /// <summary>
        /// Gets a hash of the generic value of the property, using the preferred md5 hash. Produced using the md5 preferred method of Helper.cs
        /// </summary>
        public string TheHash
        {
            get
            {
                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
                {
                    return Helper.GetMd5Hash(StringValue.TheString);
                }

                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                {
                    // A term's hash uses only its language and label; the id is ignored, so terms
                    // with different ids but the same label and language hash alike. A null
                    // language gives ":" followed by the label. For a deprecated English term,
                    // Label ends in " (deprecated)", so that suffix changes the hash.
                    return Helper.GetMd5Hash(TermValue.TheLanguage?.ToString() + ":" + TermValue.Label);
                }

                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                {
                    return Helper.GetMd5Hash(ConceptValueId);
                }

                throw new RENLARELException("Not allowed property type:"+TheProperty.PropertyType);
            }
        }

        /// <summary>
        /// Gets ISimpleString.
        /// </summary>
        public ISimpleString StringValue
        {
            get
            {
                if (TheProperty.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
                {
                    // The cast throws if _value holds something other than a string, for instance
                    // a term left from a raw string-bypass path.
                    return new InMemorySimpleString((string) _value);
                }

                return null;
            }
            set
            {
                if (value == null)
                {
                    throw new RENLARELException("The property value cannot be null");
                }
                _value = value.TheString;
            }
        }


        /// <summary>
        /// Gets ITerm.
        /// </summary>
        public ITerm TermValue
        {
            // Returns null, not throws, when the value is not a term, so ContributableId and
            // TheHash throw NullReferenceException for a term property holding anything else.
            get { return _value as ITerm; }
            set
            {
                if (value == null)
                {
                    throw new RENLARELException("The property value cannot be null");
                }
                _value = value;
            }
        }

        /// <summary>
        /// Gets or sets the id (as a string) of the concept value of the property.
        /// </summary>
        public string ConceptValueId
        {
            // The cast throws InvalidCastException when a term is stored.
            get { return (string) _value; }
            set { _value = value; }
        }
    }


    /// <summary>
    /// A simple string.
    /// </summary>
    public class InMemorySimpleString : ISimpleString
    {
        private string _str;

        /// <summary>
        /// Creates a simple string with string str
        /// </summary>
        /// <param name="str">String.</param>
        public InMemorySimpleString (string str)
        {
            _str = str;
        }

        /// <summary>
        /// Gets the simple string itself.
        /// </summary>
        public string TheString {
            get { return _str;}
            set { _str = value; }
        }

        /// <summary>
        /// Strings are equal.
        /// </summary>
        /// <param name="other">
        /// Checks if this InMemorySimpleString and other has the same simple string.
        /// </param>
        /// <returns>
        /// True if strings are equal.
        /// </returns>
        public bool Equals(ISimpleString other)
        {
            // Throws NullReferenceException when other is null.
            if (TheString == other.TheString)
            {
                return true;
            }
            return false;

        }
    }


    /// <summary>
    /// A term that is used as a property value belonging to a particular ontology. 
    /// </summary>
    public class InMemoryTerm : ITerm
    {
        /// <summary>
        /// Gets or sets term deprecation. Depricated items should be shadowed away at output.
        /// </summary>
        public bool Deprecated { get; set; }

        // The language of the term.
        private Language _lang;
        private uint _idOffset;
        private uint _labelOffset;
        private uint _alternativeLabelOffset;
        private uint _referencedEntityIdOffset;

        private readonly IStringHolder _strHolder;

        /// <summary>
         /// Creates a Term in an ontology.
         /// </summary>
         /// <param name="lang">Language.</param>
         /// <param name="label">Label.</param>
         /// <param name="id">The id of the term.</param>        
         /// <param name="alternativeLabel"> The alternative label (for synonyms).</param>
         /// <param name="referencedcategory"> The referenced meta-category (such as  "Gene").If null, referenced category is not defined.</param>
         public InMemoryTerm( Language lang, string label, string id, IStringHolder strStream, 
             string alternativeLabel = null, string referencedcategory = null , bool simplify=true)
         {
             _strHolder = strStream;
             // Every offset starts at the holder's null-string marker so a field never set reads
             // back through the holder's empty entry.
             _idOffset = (uint)_strHolder.NullString;
             _labelOffset = (uint)_strHolder.NullString;
             _alternativeLabelOffset = (uint)_strHolder.NullString;
             _referencedEntityIdOffset = (uint)_strHolder.NullString;

             // Id is pushed first, before the label; each setter pushes a new string into the
             // holder rather than overwriting the old one.
             Id = id;

             // A label starting with "!" or passed with simplify false is kept verbatim; every
             // other label goes through Helper.Simplified, which also receives null labels.
             if ((label != null && label.Length>0 && label[0] == '!') || !simplify)
             {
                 Label = label;
             }
             else
             {
                 Label = Helper.Simplified(label);
             }
             
             ReferencedEntityId = referencedcategory;
             AlternativeLabel = alternativeLabel;
             

             _lang = lang;
         }

        /// <summary>
        /// Gets or sets term id. This is an id that can be used to store ids in data structures.
        /// </summary>
        public string Id
        {
            get
            {
                return _strHolder.GetString(_idOffset);
            }
            set { 
                _idOffset = (uint)_strHolder.PushString(value);
            }
        }

        /// <summary>
        /// Gets the simplified label.
        /// </summary>
        public string PureLabel
        {
            get
            {
                return _strHolder.GetString(_labelOffset);
            }
        }

        /// <summary>
        /// Gets the language specific label.
        /// </summary>
        public string Label
        {
            get
            {
                // The suffix is only added for English; PureLabel always gives the stored label
                // without it.
                if (Deprecated && _lang == Language.EN)
                {
                    return _strHolder.GetString(_labelOffset) + " (deprecated)";
                }
                return _strHolder.GetString(_labelOffset);
            }
            set
            {
                _labelOffset = (uint)_strHolder.PushString(value);
            }
        }

        /// <summary>
        /// Gets or sets synonym.
        /// </summary>
        public string AlternativeLabel
        {
            get {
                return _strHolder.GetString(_alternativeLabelOffset);
            }
            set { _alternativeLabelOffset = (uint)_strHolder.PushString(value); }
        }

        /// <summary>
        /// Gets Language.
        /// </summary>
        public Language TheLanguage
        {
            get { return _lang; }
            set
            {
                _lang = value;
            }
        }

        /// <summary>
        /// Gets the id of the entity tied to a particular meta-category.
        /// </summary>
        public string ReferencedEntityId
        {
            get { return _strHolder.GetString(_referencedEntityIdOffset); }
            set { _referencedEntityIdOffset = (uint)_strHolder.PushString(value); }
        }


        /// <summary>
        /// Hash is by id only, while equality is not overridden, so equal-id terms hash alike but
        /// stay unequal; a null Id throws here.
        /// </summary>
        public override int GetHashCode()
         {
             return Id.GetHashCode();
         }





    }
    
    /// <summary>
    /// A term that is used as a property value belonging to a particular ontology. 
    /// </summary>
    public class InMemoryTermSimple : ITerm
    {
        /// <summary>
        /// Gets or sets term deprecation. Depricated items should be shadowed away at output.
        /// </summary>
        public bool Deprecated { get; set; }

        /// <summary>
         /// Creates a Term in an ontology.
         /// </summary>
         /// <param name="lang">Language.</param>
         /// <param name="label">Label.</param>
         /// <param name="referencedcategory"> The referenced meta-category (such as  "Gene").If null, referenced category is not defined.</param>
         /// <param name="id">The id of the term.</param>        
         /// <param name="alternativeLabel"> The alternative label (for synonyms).</param>

         public InMemoryTermSimple( Language lang, string label, string id,    string alternativeLabel = null, string referencedcategory = null, bool simplify = true)
         {
             // Same label rule as InMemoryTerm: "!" prefix or simplify false keeps the label as
             // given.
             if ((label!=null && label.Length>0 && label[0] == '!') || !simplify)
             {
                 Label = label;
             }
             else
             {
                 Label = Helper.Simplified(label);
             }
             ReferencedEntityId = referencedcategory;
             AlternativeLabel = alternativeLabel;

             Id = id;
             TheLanguage = lang;
         }

        /// <summary>
        /// Gets or sets term id. This is an id that can be used to store ids in data structures.
        /// </summary>
        public string Id { get; set; }

        private string _label;

        /// <summary>
        /// Gets the simplified label.
        /// </summary>
        public string PureLabel
        {
            get
            {
                return _label;
            }
        }

        /// <summary>
        /// Gets the language specific label.
        /// </summary>
        public string Label
        {
            get
            {
                // Same as InMemoryTerm: only English labels of deprecated terms get the suffix,
                // and PureLabel never does.
                if (Deprecated && TheLanguage == Language.EN)
                {
                    return _label + " (deprecated)";
                }
                return _label;
            }
            set
            {
                _label = value;
            }
        }

        /// <summary>
        /// Gets or sets synonym.
        /// </summary>
        public string AlternativeLabel { get; set; }

        /// <summary>
        /// Gets Language.
        /// </summary>
        public Language TheLanguage { get; set; }

        /// <summary>
        /// Gets the id of the entity tied to a particular meta-category.
        /// </summary>
        public string ReferencedEntityId { get; set; }


        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }





    }
}
