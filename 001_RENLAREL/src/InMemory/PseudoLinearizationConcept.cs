/*
 * Presents a concept of a base ontology as a member of a pseudo linearization, tying it to the
 * base linearization that the pseudo linearization wraps. The constructor finds the same concept
 * in the base linearization, or else its parent there, and most code and category members answer
 * from that concept. The pseudo hierarchy itself comes from the pseudo linearization's
 * ParentFunction: Parent is worked out on first use and cached, and Siblings, Rank, Children and
 * GlobalSortingLabel are all derived from it. Terms, synonyms and property values are passed
 * straight to the base concept.
 */
using System.Collections.Generic;
using System.Linq;
using RENLAREL.ICD11;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using RENLAREL.PostCoordination;

namespace RENLAREL.InMemory
{
    public class PseudoLinearizationConcept: ILinearizationConcept
    {
        readonly ILinearizableConcept _baseConcept;
        public ILinearizableConcept BaseConcept { get { return _baseConcept; } }

        private readonly PseudoLinearization _pseudoLinearization;
        /// <summary>
        /// Null when the base concept has no counterpart in the base linearization; many members
        /// below branch on this.
        /// </summary>
        private readonly ILinearizationConcept _conceptInBaseLin;
        /// <summary>
        /// Set to the counterpart itself when one exists, else to the base concept's parent in the
        /// base linearization.
        /// </summary>
        private readonly ILinearizationConcept _baseLinearizationAggregationPoint;
        public ILinearizationConcept ConceptInBaseLin { get { return _conceptInBaseLin; } }

        public ILinearizationConcept BaseLinearizationAggregationPoint { get { return _baseLinearizationAggregationPoint; } }
        /// <summary>
        /// Prefers the counterpart in the base linearization. Without one, a codable projection of
        /// the base concept is tried only when the aggregation point has children, and the
        /// aggregation point is the fallback in every other case.
        /// </summary>
        public ILinearizationConcept CodableBaseLinearizationAggregationPoint
        {
            get
            {
                if (_conceptInBaseLin != null)
                    return _conceptInBaseLin;
                else
                {
                    // When the aggregation point has children, the codable projection of the base
                    // concept is tried first. A childless or missing aggregation point is
                    // returned as is.
                    if (_baseLinearizationAggregationPoint?.Children.Any() == true)
                    {
                        ILinearizationConcept baseLinConceptThatIsCodable = BaseConcept.GetCodableLinearizationProjectionEntity(_pseudoLinearization.BaseLinearization);
                        if (baseLinConceptThatIsCodable != null)
                            return baseLinConceptThatIsCodable;
                        else
                            return _baseLinearizationAggregationPoint;
                    }
                    else
                        return _baseLinearizationAggregationPoint;
                }
            }
        }
        /// <summary>
        /// The pseudo linearization must already have its BaseLinearization, because both lookups
        /// here go through it, keyed by the base concept's ConceptID and by the base
        /// linearization's LinearizationID.
        /// </summary>
        public PseudoLinearizationConcept(PseudoLinearization lin, ILinearizableConcept baseConcept)
        {
            _pseudoLinearization = lin;
            _baseConcept = baseConcept;
            _conceptInBaseLin = _pseudoLinearization.BaseLinearization.GetLinearizationConcept(baseConcept.ConceptID);
            if (_conceptInBaseLin != null)
                _baseLinearizationAggregationPoint = _conceptInBaseLin;
            else
                _baseLinearizationAggregationPoint = _baseConcept.LinParent(_pseudoLinearization.BaseLinearization.LinearizationID);
        }
        public bool IsReleased
        {
            get
            {
                return false;
            }
            set { throw new System.NotImplementedException(); }
        }

        /// <summary>
        /// Leaves every field null, so members that read _pseudoLinearization or _baseConcept can
        /// only be used on instances built by the other constructor.
        /// </summary>
        public PseudoLinearizationConcept()
        {
        }

        public ILinearizableConcept TheConcept { get {return _baseConcept;}}

        public ILinearization TheLinearization { get{return _pseudoLinearization;} set { throw new System.NotImplementedException(); } }

        /// <summary>
        /// Concepts with no counterpart in the base linearization get an empty string, not null.
        /// </summary>
        public string TheCode { get {
            if (_conceptInBaseLin != null)
                return _conceptInBaseLin.TheCode;
            else
                return "";
            } }
        /// <summary>
        /// The rank of each concept in the reversed AncestorsDistinct sequence is padded to two
        /// digits and joined with dots, then this concept's rank is added. For example, ancestor
        /// ranks 1 and 3 with an own rank of 0 give "01.03.00". Each ancestor must be a
        /// PseudoLinearizationConcept, or the foreach cast throws.
        /// </summary>
        public string GlobalSortingLabel { 
            get { 
                var label="";
                foreach (PseudoLinearizationConcept concept in this.AncestorsDistinct().Reverse())
                    label += concept.Rank.ToString("00") + ".";
                    label += this.Rank.ToString("00");
                    return label;
            } }


        /// <summary>
        /// Zero-based position of this concept in Siblings, matched by ConceptID. Every read walks
        /// Siblings again, and for a non-root concept that means enumerating the parent's Children.
        /// </summary>
        public int Rank {get
            {
                int index = 0;
                bool found = false;
                foreach (var sible in this.Siblings)
                {
                    if (this.ConceptID == sible.ConceptID)
                    {
                        found=true;
                        break;
                    }
                    ++index;
                }
                if (found)
                    return index;
                else
                    throw new RENLARELException("Unexpected result. Self is not included in the list of siblings:" + this.ConceptID);
            } }

        public ClassKind TheClassKind
        {
            get
            {
                if (_conceptInBaseLin != null)
                    return _conceptInBaseLin.TheClassKind;
                else
                    return ClassKind.NotApplicable;
            }
        } 
        
        public int LocalDepth { get { return 0; } }


        /// <summary>
        /// _parentSet is raised before ParentFunction runs, so a null parent is cached as well and
        /// the function is invoked at most once per instance.
        /// </summary>
        ILinearizationConcept _parent = null;
        private bool _parentSet = false;
        public ILinearizationConcept Parent
        {
            get
            {
                if (_parentSet)
                    return _parent;
                else
                {
                    _parentSet = true;

                    // ParentFunction maps a base concept to its parent base concept. That parent's
                    // ID is then looked up in the pseudo linearization, so the cached _parent
                    // belongs to the same pseudo linearization.
                    var parentFunction = _pseudoLinearization.ParentFunction;
                    var parentConcept = parentFunction.Invoke(TheConcept);
                    if (parentConcept != null)
                    {
                        _parent = _pseudoLinearization.GetLinearizationConcept(parentConcept.ConceptID);
                        return _parent;
                    }
                    else
                        return null;
                }
            }
        }
        /// <summary>
        /// A concept with no parent counts the pseudo linearization's RootConcepts as its siblings.
        /// </summary>
        public IEnumerable<ILinearizationConcept> Siblings
        {
            get
            {
                if (this.Parent == null)
                    return this._pseudoLinearization.RootConcepts.Cast<ILinearizationConcept>();
                else
                    return this.Parent.Children.Cast<ILinearizationConcept>();
            }
        }

        /// <summary>
        /// Searches Siblings for the one whose Rank is one lower, which recomputes Rank for every
        /// sibling it checks.
        /// </summary>
        public ILinearizationConcept SiblingBefore
        {
            get
            {
                if (this.Rank == 0)
                    return null;
                else
                    return Siblings.Where(s => s.Rank == this.Rank - 1).SingleOrDefault();
            }
        }

        /// <summary>
        /// Searches for the sibling whose Rank is one higher; for the last sibling nothing matches
        /// and SingleOrDefault returns null.
        /// </summary>
        public ILinearizationConcept SiblingAfter
        {
            get
            {
                if (this.Rank == Siblings.Count())
					return null;
				else
                    return Siblings.Where(s => s.Rank == this.Rank + 1).SingleOrDefault();
            }
        }


        #region Chapter and book sections

        /// <summary>
        /// False whenever there is no counterpart in the base linearization.
        /// </summary>
        public bool IsTopLevelCategory
        {
            get
            {
                return _conceptInBaseLin != null && _conceptInBaseLin.IsTopLevelCategory;
            }
        }

        /// <summary>
        /// Without a counterpart, the aggregation point (the base concept's parent in the base
        /// linearization) is returned in its place.
        /// </summary>
        public ILinearizationConcept PreviousTopLevelCategory
        {
            get
            {
                if (_conceptInBaseLin != null)
                    return _conceptInBaseLin.PreviousTopLevelCategory;
                else
                    return _baseLinearizationAggregationPoint;
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }
        #endregion

        /// <summary>
        /// Maps the base concept's first root into the pseudo linearization. A base concept with no
        /// roots raises RENLARELException.
        /// </summary>
        public ILinearizationConcept RootConcept {
            get 
            {
                if (this._baseConcept.Roots().FirstOrDefault() != null)
                    return _pseudoLinearization.GetLinearizationConcept(this._baseConcept.Roots().First().ConceptID);
                else
                    throw new RENLARELException("Could not find root concept:" + ConceptID);
            } 
        }

        public IEnumerable<ILinearizableConcept> LinkedFoundationEntities { get { yield break; } }
        public IEnumerable<IConcept> SubclassInclusions { get { yield break; } }

        /// <summary>
        /// The IDs of the base concept's children, minus the IDs in this pseudo concept's Children,
        /// are each resolved through the linearization. For example, base children A, B and C with
        /// pseudo child A yield B and C.
        /// </summary>
        public IEnumerable<ILinearizationConcept> AdoptedChildren
        {
            get
            {
                IEnumerable<string> missingChildrenIds = TheConcept.Children.Select(c => c.ConceptID).Except(Children.Select(c => c.ConceptID));
                return missingChildrenIds.Select(id => (ILinearizationConcept)TheLinearization.GetConcept(id));
            }
        }

        /// <summary>
        /// All four residual members are fixed, so within this class UriPartWithoutMinorVersion
        /// always takes its final branch.
        /// </summary>
        public bool IsResidualOther { get { return false; } }

        public bool IsResidualUnspecified { get { return false; } }

        public ILinearizationConcept ResidualOther { get { return null; } }

        public ILinearizationConcept ResidualUnspecified { get { return null; } }

        public string ConceptID 
        {
            get 
            {
                return _baseConcept.ConceptID;
            }
        }

        public IOntology TheOntology
        {
            get
            {
                return _pseudoLinearization;
            }
        }

        /// <summary>
        /// Yields at most one element, the cached Parent.
        /// </summary>
        public IEnumerable<IConcept> Parents
        {
          get
          {
            if (Parent != null)
                yield return Parent;
          }
        }
        /// <summary>
        /// Scans every distinct descendant of the base concept and keeps those whose pseudo Parent
        /// is this object. The class defines no == operator, so the test compares references and
        /// needs GetLinearizationConcept to return the same instance each time. Each resolved
        /// concept must be a PseudoLinearizationConcept, or the cast throws.
        /// </summary>
        public IEnumerable<IConcept> Children
        {
          get
          {
            foreach (IConcept concept in _baseConcept.DescendantsDistinct())
            {
                PseudoLinearizationConcept c = (PseudoLinearizationConcept)TheLinearization.GetConcept(concept.ConceptID);
                if (c.Parent == this)
                    yield return c;
            }
          }
        }
		/// <summary>
		/// The term and property lookups here pass straight to the base concept, so they ignore any
		/// pseudo hierarchy.
		/// </summary>
		public IEnumerable<string> GetSynonyms(Language lang)
		{
			return _baseConcept.GetSynonyms(lang);
		}

		public string GetPreferredTerm(Language lang)
		{
			return _baseConcept.GetPreferredTerm(lang);
		}

		public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID)
        {
            return _baseConcept.GetPropertyValues(propertyID);
        }
        
        public IEnumerable<IPropertyValue> GetAllPropertyValues()
        {
            return _baseConcept.GetAllPropertyValues();
        }

		public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID, Language lang)
		{
			return _baseConcept.GetPropertyValues(propertyID, lang);
		}

        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID, Language lang, GetPropertyValuesDelegate pvDelegate)
		{
			return _baseConcept.GetPropertyValues(propertyID, lang, pvDelegate);
		}

        public IEnumerable<IPropertyValue> GetAllIndexTerms(Language lang)
        {
            throw new System.NotImplementedException();
        }

        public IEnumerable<IPropertyValue> GetAllIndexTerms(Language lang, GetPropertyValuesDelegate pvDelegate)
        {
            throw new System.NotImplementedException();
        }

        public string GetPreferredTerm(Language lang, GetPropertyValuesDelegate pvDelegate)
        {
            throw new System.NotImplementedException();
        }

        public void SetCode(string code)
        {
            throw new System.NotImplementedException();
        }

        public string GetCodingNote(Language lang)
        {
            throw new System.NotImplementedException();
        }

        public bool RetiredOrObsolete
        {
            get { return _baseConcept.RetiredOrObsolete; }
        }

        public System.DateTime LastUpdateDate
        {
            get { return _baseConcept.LastUpdateDate; }
        }

        public string ContributableId
        {
            get { throw new System.NotImplementedException(); }
        }

        public string TheHash
        {
            get { throw new System.NotImplementedException(); }
        }

        /// <summary>
        /// The base concept's URI with "/" and the pseudo linearization's UriTrailer appended.
        /// </summary>
        public string URI
        {
            get { return _baseConcept.URI + "/" + _pseudoLinearization.UriTrailer; }
        }
        public string UriPart
        {
            get { return _baseConcept.UriPart; }
        }

        public bool IsRootConcept
        {
            get { return _baseConcept.IsRootConcept; }
        }
        
        public bool IsTerminal
        {
            get { return true; }
        }
        
        public IEnumerable<ILinearizableConcept> LinkedTopLevelFoundationEntities
        {
            get { throw new System.NotImplementedException(); }
        }

        public string UriWithoutMinorVersion
        {
            get { return RENLAREL.Base.Constants.URIHeader + "/" + UriPartWithoutMinorVersion; }
        }
        /// <summary>
        /// Takes the text after the last '/' in ConceptID and appends it to the linearization's
        /// part. For example, "a/b/123" gives "&lt;linearization part&gt;/123". An ID with no '/'
        /// makes LastIndexOf return -1, so the whole ID is used.
        /// </summary>
        public string UriPartWithoutMinorVersion 
        { 
            get
            {
                if (this.IsResidualOther)
                    return this.Parent.UriPartWithoutMinorVersion + "/other";
                else if (this.IsResidualUnspecified)
                    return this.Parent.UriPartWithoutMinorVersion + "/unspecified";
                else
                {
                    int loc = this.TheConcept.ConceptID.LastIndexOf('/');
                    string oei = this.TheConcept.ConceptID.Substring(loc + 1, this.TheConcept.ConceptID.Length - loc - 1);
                    return this.TheLinearization.URIPartWithoutMinorVersion + "/" + oei;
                }
            } 
        }

        /// <summary>
        /// The stored axis name is resolved on every read through the ontology, which must be an
        /// InMemoryOntology, or the cast throws.
        /// </summary>
        public PostcoordinationAxis AxisOfChildrenSplit
        {
            get
            {
                if (_axisOfChildrenSplit != null)
                    return ((InMemoryOntology)this.TheLinearization.TheOntology).GetPostcoordinationAxis(_axisOfChildrenSplit);
                else
                    return null;
            }
        }

        /// <summary>
        /// Null until SetAxisOfChildrenSplit is called; while it is null, AxisOfChildrenSplit
        /// returns null.
        /// </summary>
        string _axisOfChildrenSplit = null;
        public bool HasNoUnspecifiedResidual { get { return true;} }
        public void SetAxisOfChildrenSplit(string axisOfSplit)
        {
           _axisOfChildrenSplit = axisOfSplit;
        }
    }
}
