/*
 * Places one Foundation concept inside one linearization, keeping its hierarchy as string ids
 * (parent, children, siblings) that are resolved through the linearization when read. The
 * hierarchy is built in steps: InitializeParent links each node to its parent's child-id list.
 * GenerateResiduals can then add the "other" and "unspecified" residual children, and SortChildren
 * or SortChildrenByCode reorders the child ids; Parent, Children and Siblings throw until
 * initialization has happened. Several values (URI, rank, sibling ids, class kind, sorting label,
 * last update date) are computed on first read and cached in fields, so they reflect the hierarchy
 * as it was at that moment. Property and postcoordination queries go to the underlying concept or
 * to the ontology's delegates, and residual nodes mostly answer through their parent.
 */
using RENLAREL.Contributions;
using RENLAREL.LinearizationsNS;
using RENLAREL.PostCoordination;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.Base;
using RENLAREL.ICD11;
using System.Runtime.CompilerServices;
using Serilog;

namespace RENLAREL.InMemory
{
    /// <summary>
    /// The ontology entity that represents a concept in the context of a Linearization
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class InMemoryLinearizationConcept : ILinearizationConcept, IPostcoordinatableLinearizationConcept
    {
        /// <summary>
        /// Linearization parent id. It holds _notSet until InitializeParent or GenerateResiduals
        /// sets it, and null means the node has no parent in this linearization; Parent throws
        /// while it still holds _notSet.
        /// </summary>
        [ProtoMember(3)]
        public string _parentId = _notSet;
        /// <summary>
        /// Ordered ids of the linearization children. Children add themselves in InitializeParent
        /// and GenerateResiduals adds residual ids; SortChildren or SortChildrenByCode then fixes
        /// the order that Children, Rank and the sibling lookups read.
        /// </summary>
        [ProtoMember(1)]
        public List<string> _childrenIds = new();
        /// <summary>
        /// Cached id of the next sibling: _notSet until SiblingAfter first computes it, and null
        /// when this node is the last sibling.
        /// </summary>
        [ProtoMember(5)]
        private string? _siblingAfterId = _notSet;
        /// <summary>
        /// Cached id of the previous sibling, with the same _notSet and null meaning as
        /// _siblingAfterId.
        /// </summary>
        [ProtoMember(6)]
        private string? _siblingBeforeId = _notSet;
        /// <summary>
        /// Cached position among Siblings; -1 means Rank has not found it yet.
        /// </summary>
        [ProtoMember(4)]
        private int _rank = -1;
        /// <summary>
        /// AsReference makes protobuf-net write shared object references, so nodes that point to
        /// the same concept or linearization point to one instance again after deserialization.
        /// </summary>
        [ProtoMember(8, AsReference = true)]
        private readonly InMemoryConcept _theConcept;
        [ProtoMember(9, AsReference = true)]
        private InMemoryLinearization _theLinearization;
        /// <summary>
        /// Code assigned through SetCode; it starts as an empty string.
        /// </summary>
        [ProtoMember(7)]
        private string _theCode = "";
        /// <summary>
        /// Set by the constructor or by the parent's GenerateResiduals; it makes Children empty and
        /// changes the URI, linked-entity and postcoordination logic.
        /// </summary>
        [ProtoMember(11)]
        private bool _isResidualOther = false;
        [ProtoMember(12)]
        private bool _isResidualUnspecified = false;
        /// <summary>
        /// Points to the generated "other" residual child; only GenerateResiduals on this node
        /// assigns it.
        /// </summary>
        [ProtoMember(13, AsReference = true)]
        private InMemoryLinearizationConcept? _residualOther;
        [ProtoMember(14, AsReference = true)]
        private InMemoryLinearizationConcept? _residualUnspecified;
        /// <summary>
        /// Only the id is serialized; PreviousTopLevelCategory rebuilds the object from it on
        /// demand.
        /// </summary>
        [ProtoMember(15)]
        private string? _previousTopLevelCategoryId;
        /// <summary>
        /// Unserialized object cache for _previousTopLevelCategoryId, so it is null again after
        /// deserialization until first read.
        /// </summary>
        private ILinearizationConcept? _previousTopLevelCategory;
        [ProtoMember(16)]
        private bool _isReleased;
        /// <summary>
        /// Axis name only; AxisOfChildrenSplit resolves it to an axis object through the ontology
        /// on each read.
        /// </summary>
        [ProtoMember(17)]
        private string? _axisOfChildrenSplit;
        /// <summary>
        /// The fields below are not protobuf members, so they start empty after deserialization and
        /// are recomputed lazily.
        /// </summary>
        private string? _uri;
        private string? _uriWOMinorVersion;
        /// <summary>
        /// DateTime.MinValue marks "not loaded yet" for LastUpdateDate.
        /// </summary>
        private DateTime _lastUpdateDate = DateTime.MinValue;
        private string? _globalSortingLabel;
        /// <summary>
        /// Lazily filled by TheClassKind; null means not computed.
        /// </summary>
        private ClassKind? theClassKind;
        /// <summary>
        /// Sentinel id that is distinct from null, so "not computed yet" can be told apart from
        /// "computed as none" in the id fields.
        /// </summary>
        private static readonly string _notSet = "♚";

        #region Set methods

        /// <summary>
        /// Hierarchy ids start at _notSet, so Parent throws until InitializeParent runs; the
        /// concept must be an InMemoryConcept and the linearization an InMemoryLinearization, or
        /// the casts throw InvalidCastException.
        /// </summary>
        public InMemoryLinearizationConcept(ILinearization lin, ILinearizableConcept con,
            bool isResidualOther = false, bool isResidualUnspecified = false)
        {
            _theConcept = (InMemoryConcept)con;
            // Goes through the property setter, which performs the cast to InMemoryLinearization.
            TheLinearization = lin;
            _parentId = _notSet;
            _siblingBeforeId = _notSet;
            _siblingAfterId = _notSet;
            _isResidualOther = isResidualOther;
            _isResidualUnspecified = isResidualUnspecified;
        }

        /// <summary>
        /// Needed for protobuf
        /// </summary>
        public InMemoryLinearizationConcept()
        {
        }

        /// <summary>
        /// Runs just before protobuf writes the object and rewrites the stored ids in place, so the
        /// live object keeps the rewritten ids afterwards. For each key of IdReplaceDict every
        /// occurrence of the key inside an id is replaced by its value; for example key "a" with
        /// value "b" turns the child id "x/a/1" into "x/b/1". Keys are applied one after another,
        /// so the output of one key can still be matched by a later key.
        /// </summary>
        [ProtoBeforeSerialization]
        public void OnSerializing()
        {
            // Requires the linearization's ontology to be an InMemoryOntology.
            var onto = (InMemoryOntology)_theLinearization.TheOntology;
            if (onto.SerializerConf != null && onto.SerializerConf.IdReplaceDict.Keys.Any())
            {
                foreach (var idPart in onto.SerializerConf.IdReplaceDict.Keys)
                {
                    // A null id means "computed as none" and is skipped; the _notSet sentinel is
                    // not null, so it goes through Replace as well.
                    if (_parentId != null)
                    {
                        _parentId = _parentId.Replace(idPart, onto.SerializerConf.IdReplaceDict[idPart]);
                    }
                    if (_siblingAfterId != null)
                    {
                        _siblingAfterId = _siblingAfterId.Replace(idPart, onto.SerializerConf.IdReplaceDict[idPart]);
                    }
                    if (_siblingBeforeId != null)
                    {
                        _siblingBeforeId = _siblingBeforeId.Replace(idPart, onto.SerializerConf.IdReplaceDict[idPart]);
                    }
                    // The check is on the cached object while the rewrite is on the serialized id,
                    // so the id is only rewritten when the object has been resolved in this
                    // session.
                    if (_previousTopLevelCategory != null)
                    {
                        _previousTopLevelCategoryId = _previousTopLevelCategoryId!.Replace(idPart, onto.SerializerConf.IdReplaceDict[idPart]);
                    }
                    for (int i = 0; i < _childrenIds.Count(); i++)
                    {
                        _childrenIds[i] = _childrenIds[i].Replace(idPart, onto.SerializerConf.IdReplaceDict[idPart]);
                    }
                }
            }
            // Each ignored Foundation id is dropped from the child list; List.Remove takes out
            // only the first matching occurrence.
            if (onto.SerializerConf != null && onto.SerializerConf.IgnoredFoundationEntities.Any())
            {
                foreach (var ignoredFoundationEntity in onto.SerializerConf.IgnoredFoundationEntities)
                {
                    if (_childrenIds.Contains(ignoredFoundationEntity))
                    {
                        _childrenIds.Remove(ignoredFoundationEntity);
                    }
                }
            }
        }

        #endregion Set methods

        #region ILinearizationConcept implementation 

        /// <summary>
        /// Stores the axis name only; the axis object is looked up later by AxisOfChildrenSplit.
        /// </summary>
        public void SetAxisOfChildrenSplit(string axisOfSplit)
        {
            _axisOfChildrenSplit = axisOfSplit;
        }

        /// <summary>
        /// Resolves the stored axis name through the ontology on every read, or returns null when
        /// no name is set; the residual postcoordination logic compares its AxisName with the
        /// queried axis.
        /// </summary>
        public PostcoordinationAxis? AxisOfChildrenSplit
        {
            get
            {
                if(_axisOfChildrenSplit != null)
                {
                    var ontology = (InMemoryOntology)TheLinearization.TheOntology;
                    return ontology.GetPostcoordinationAxis(_axisOfChildrenSplit);
                }
                return null;                
            }
        }

        /// <summary>
        /// The URI of the concept in the Linearization 
        /// </summary>
        public string URI
        {
            // Cached on first read, so a later change to the hierarchy or the parent's URI does
            // not update the value already built.
            get
            {
                if (_uri == null)
                {
                    _uri = Base.Constants.URIHeader + "/" + UriPart;
                }

                return _uri;
            }
        }

        /// <summary>
        /// Cached like URI, but built from UriPartWithoutMinorVersion.
        /// </summary>
        public string UriWithoutMinorVersion
        {
            get
            {
                if (_uriWOMinorVersion == null)
                {
                    _uriWOMinorVersion = Base.Constants.URIHeader + "/" + UriPartWithoutMinorVersion;
                }

                return _uriWOMinorVersion;
            }
        }

        /// <summary>
        /// Residuals append "/other" or "/unspecified" to their parent's UriPart. Other nodes
        /// append the last path segment of the concept id to the linearization's UriPart. For
        /// example, the id "a/b/123" has its last '/' at index 3, so Substring(4, 3) gives "123";
        /// an id without '/' gives LastIndexOf -1 and the whole id is used.
        /// </summary>
        public string UriPart
        {
            get
            {
                if (IsResidualOther)
                {
                    // Parent throws if the hierarchy is not initialized, so residual URIs can only
                    // be built after InitializeParent or GenerateResiduals.
                    return Parent!.UriPart + "/other";
                }
                else if (IsResidualUnspecified)
                {
                    return Parent!.UriPart + "/unspecified";
                }
                else
                {
                    var linId = _theConcept.ConceptID.LastIndexOf('/');
                    var conceptId =
                        _theConcept.ConceptID.Substring(
                            linId + 1, _theConcept.ConceptID.Length - linId - 1);

                    return _theLinearization.UriPart + "/" + conceptId;
                }
            }
        }

        /// <summary>
        /// Same derivation as UriPart, but based on the linearization's URIPartWithoutMinorVersion,
        /// and residuals use the parent's version without minor version.
        /// </summary>
        public string UriPartWithoutMinorVersion
        {
            get
            {
                if (IsResidualOther)
                {
                    return Parent!.UriPartWithoutMinorVersion + "/other";
                }
                else if (IsResidualUnspecified)
                {
                    return Parent!.UriPartWithoutMinorVersion + "/unspecified";
                }
                else
                {
                    var linId = _theConcept.ConceptID.LastIndexOf('/');
                    var conceptId =
                        _theConcept.ConceptID.Substring(
                            linId + 1, _theConcept.ConceptID.Length - linId - 1);

                    return _theLinearization.URIPartWithoutMinorVersion + "/" + conceptId;
                }
            }
        }

        /// <summary>
        /// Plain flag that is stored and serialized; this class does not set it anywhere else.
        /// </summary>
        public bool IsReleased { get => _isReleased; set => _isReleased = value; }

        /// <summary>
        /// The LinearizationSpec related to this LinearizationConcept
        /// </summary>
        ILinearizationSpec LinearizationSpec
        {
            // Picks the concept's specs whose LinearizationID matches this linearization and
            // requires exactly one of them: both zero and duplicate matches log and throw
            // RENLARELException. InitializeParent and TheClassKind depend on this.
            get
            {
                var lslist = TheConcept.LinearizationSpecs.Where
                    (ls => { return ls.LinearizationID == TheLinearization.LinearizationID; }).ToList();
                if (lslist.Count() != 1)
                {
                    Log.Error("More than one linearization spec detected Concept:" + ConceptID + " Linearization:" + TheLinearization.OntologyID);
                    throw new RENLARELException("Could not find the linearization spec for the linearization. Concept:" + ConceptID + " Linearization:" + TheLinearization.OntologyID);
                }

                // The count check above guarantees a single element, so FirstOrDefault returns
                // that spec.
                return lslist.FirstOrDefault();
            }
        }

        public ILinearizableConcept TheConcept
        {
            get
            {
                return _theConcept;
            }
        }

        public ILinearization TheLinearization
        {
            get => _theLinearization;
            // Any ILinearization that is not an InMemoryLinearization makes this cast throw.
            set => _theLinearization = (InMemoryLinearization)value;
        }

        public bool IsResidualOther
        {
            get
            {
                return _isResidualOther;
            }
        }

        public bool IsResidualUnspecified
        {
            get
            {
                return _isResidualUnspecified;
            }
        }

        /// <summary>
        /// Null unless GenerateResiduals created or found an "other" residual for this node.
        /// </summary>
        public ILinearizationConcept? ResidualOther
        {
            get => _residualOther;
        }

        public ILinearizationConcept? ResidualUnspecified
        {
            get => _residualUnspecified;
        }

        /// <summary>
        /// Returns all Foundation entities linked to this node, including the Foundation entities linked to descendants.
        /// <b>Caution</b>:The methods takes into consideration the AllowedChildren, whichRole extra properties in the Linearization
        /// and implements the algorithm described in section 3.4 of the rules for alignment and linearization.
        /// </summary>
        /// <returns>Collection of Foundation entities linked to this node, including the Foundation entities linked to descendants.</returns>
        IEnumerable<ILinearizableConcept> LinkedFoundationEntitiesCore_Old(bool allDescendants)
        {
            // Blocks and chapters never have linked Foundation entities in this variant.
            if (TheClassKind == ClassKind.Block || TheClassKind == ClassKind.Chapter)
            {
                return [];
            }
            else
            {
                IEnumerable<ILinearizableConcept>? allOtherFe = null;
                IEnumerable<ILinearizableConcept>? notOtherFe = null;

                // Residual nodes answer through their parent, because the entities they stand for
                // are the parent's unlinearized Foundation children.
                if (IsResidualUnspecified || IsResidualOther)
                {
                    var linCon = (InMemoryLinearizationConcept)Parent!;
                    // When the parent suppresses the "other" residual, the unspecified residual
                    // takes every child (or descendant) of the parent that names the parent as
                    // linearization parent and is not in the linearization, with no auxiliary-axis
                    // split.
                    if (IsResidualUnspecified && Parent.TheConcept.IsOtherResidualSupressed())
                    {
                        if (allDescendants)
                        {
                            allOtherFe =
                                linCon.TheConcept.DescendantsDistinct().Where(c => linCon.HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                .Cast<ILinearizableConcept>();
                        }
                        else
                        {
                            allOtherFe =
                                linCon.TheConcept.Children.Where(c => linCon.HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                .Cast<ILinearizableConcept>();
                        }

                        return allOtherFe;
                    }

                    // The "other" residual takes the non-auxiliary-axis children and the
                    // unspecified residual takes the auxiliary-axis children, both limited to
                    // children that name the parent and are outside the linearization.
                    if (IsResidualOther)
                    {
                        notOtherFe =
                            linCon.TheConcept.Children.Where
                                (c => !((ILinearizableConcept)c).GetLinearizationSpec(TheLinearization.LinearizationID).IsAuxiliaryAxisChild &&
                                linCon.HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                .Cast<ILinearizableConcept>();
                    }
                    else if (IsResidualUnspecified)
                    {
                        notOtherFe =
                            linCon.TheConcept.Children.Where
                                (c => ((ILinearizableConcept)c).GetLinearizationSpec(TheLinearization.LinearizationID).IsAuxiliaryAxisChild &&
                                linCon.HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                .Cast<ILinearizableConcept>();
                    }

                    // Adds each selected child, then those of its descendants that also name the
                    // parent as linearization parent and are outside the linearization. The
                    // List.Contains checks remove duplicates while keeping first-seen order, at a
                    // cost that grows with the square of the result size.
                    if (allDescendants)
                    {
                        var descFe = new List<ILinearizableConcept>();
                        foreach (var c in notOtherFe)
                        {
                            if (!descFe.Contains(c))
                            {
                                descFe.Add(c);
                            }
                            foreach (var d in c.TraverseDescendants().Where(c => linCon.HasMeAsLinParentButNotInLin((ILinearizableConcept)c)).Cast<ILinearizableConcept>())
                            {
                                if (!descFe.Contains(d))
                                {
                                    descFe.Add(d);
                                }
                            }
                        }
                        return descFe;
                    }

                    return notOtherFe;
                }
                else
                {
                    // For a non-residual node, entities are linked only when it has no
                    // linearization children, or when it has no residuals and its Foundation
                    // concept has children not covered by any linearization child; otherwise the
                    // residuals carry them. Example: Foundation children A, B, C and linearization
                    // children A, B with no residuals; C is returned if its spec names this node
                    // and marks it as not in the linearization.
                    if (!Children.Any() || (ResidualOther == null && ResidualUnspecified == null && TheConcept.Children.Except(Children.Select(c => ((ILinearizationConcept)c).TheConcept)).Any()))
                    {
                        // if there are no children in the linearization, or this is the complete list in the linearization, 
                        // but the FE has more children
                        if (allDescendants)
                        {
                            allOtherFe = TheConcept.DescendantsDistinct().Where(c => HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                .Cast<ILinearizableConcept>();
                        }
                        else
                        {
                            allOtherFe = TheConcept.Children.Where(c => HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                .Cast<ILinearizableConcept>();
                        }
                        return allOtherFe;
                    }
                    else
                    {
                        return [];
                    }
                }
            }
        }

        IEnumerable<ILinearizableConcept> LinkedFoundationEntitiesCore(bool allDescendants)
        {
            // Same entry rule as the older variant: blocks and chapters link no Foundation
            // entities.
            if (TheClassKind == ClassKind.Block || TheClassKind == ClassKind.Chapter)
            {
                return [];
            }
            else
            {
                IEnumerable<ILinearizableConcept>? allOtherOrUnSpecifiedFe = null;

                if (IsResidualUnspecified || IsResidualOther)
                {
                    var p = (InMemoryLinearizationConcept)Parent!;
                    // With the "other" residual suppressed, the unspecified residual collects
                    // everything the parent leaves out of the linearization, whether directly or
                    // among its descendants.
                    if (IsResidualUnspecified && Parent.TheConcept.IsOtherResidualSupressed())
                    {
                        if (allDescendants)
                        {
                            allOtherOrUnSpecifiedFe =
                                p.TheConcept.DescendantsDistinct().Where(c =>
                                {
                                    return p.HasMeAsLinParentButNotInLin((ILinearizableConcept)c);
                                }).Cast<ILinearizableConcept>();
                        }
                        else
                        {
                            allOtherOrUnSpecifiedFe =
                                p.TheConcept.Children.Where(c => p.HasMeAsLinParentButNotInLin((ILinearizableConcept)c)).Cast<ILinearizableConcept>();
                        }

                        return allOtherOrUnSpecifiedFe;
                    }

                    // The "other" residual first takes the non-auxiliary-axis children that name
                    // the parent and are outside the linearization, then narrows that set with the
                    // filter below.
                    if (IsResidualOther)
                    {
                        var notOtherFe =
                            p.TheConcept.Children.Where
                                (c =>
                                    !((ILinearizableConcept)c).GetLinearizationSpec(TheLinearization.LinearizationID).IsAuxiliaryAxisChild &&
                                    p.HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                        .Cast<ILinearizableConcept>();

                        // If the parent has no unspecified residual, every such child stays.
                        // Otherwise only children whose pseudo-linearization descendants are all
                        // absent from the linearization stay; All is true for an empty sequence,
                        // so a child with no such descendants is kept. Example: child X is outside
                        // the linearization but its descendant Y is in it, so X is dropped here
                        // and picked up by the unspecified branch.
                        var list = notOtherFe.Where((c) =>
                        {
                            if (p.HasNoUnspecifiedResidual == true)
                            {
                                return true;
                            }
                            else
                            {
                                // a not-other category is visible if:
                                // - it is not in the linearization (so it will be on the site)
                                // - it has descendants that are not in the linearization
                                return c.PseudoLinearizationDescendants(TheLinearization.LinearizationID,
                                    PseudoLinearizationTypeEnum.BasedOnFoundationParents)
                                                .All(d => TheLinearization.GetConcept(d.ConceptID) == null);
                            }
                        }).ToList();

                        // A child is added only if it passed the filter in list. Its descendants
                        // are checked on their own: each must name the parent as linearization
                        // parent and have no pseudo-linearization descendant in the linearization,
                        // whether or not the child itself passed.
                        if (allDescendants)
                        {
                            var descFe = new List<ILinearizableConcept>();
                            foreach (var c in notOtherFe)
                            {
                                if (!descFe.Contains(c) && list.Contains(c))
                                {
                                    descFe.Add(c);
                                }
                                foreach (var d in c.PseudoLinearizationDescendants(TheLinearization.LinearizationID,
                                    PseudoLinearizationTypeEnum.BasedOnFoundationParents)
                                                .Cast<ILinearizableConcept>().Where(c =>p.HasMeAsLinParentButNotInLin(c) &&
                                                    c.PseudoLinearizationDescendants(TheLinearization.LinearizationID,
                                                    PseudoLinearizationTypeEnum.BasedOnFoundationParents)
                                                .All(d => TheLinearization!.GetConcept(d.ConceptID) == null)))
                                {
                                    if (!descFe.Contains(d))
                                    {
                                        descFe.Add(d);
                                    }
                                }
                            }
                            return descFe;
                        }

                        // Returned as a materialized List, because ToList was applied above.
                        return list;
                    }
                    else if (IsResidualUnspecified)
                    {
                        // the unspecified residual linearization descendants are the Foundation children that
                        // - are not in the linearization, and
                        // - have this node as linearization parent, and
                        // - are auxiliary axis children or have descendants in the linearization

                        // get all the children of the Foundation 
                        var parentFEs = p.TheConcept.Children.Where(c => p.HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                    .Cast<ILinearizableConcept>();

                        // in this list only the auxiliary axis children and those that have descendants in the linearization
                        var list = parentFEs.Where(d => d.GetLinearizationSpec(TheLinearization.LinearizationID).IsAuxiliaryAxisChild ||
                                                    d.PseudoLinearizationDescendants(TheLinearization.LinearizationID,
                                                    PseudoLinearizationTypeEnum.BasedOnFoundationParents)
                                                .Any(d => TheLinearization!.GetConcept(d.ConceptID) != null));

                        // The unspecified list is a lazy query, so each list.Contains call below
                        // runs the filter over parentFEs again.
                        if (allDescendants)
                        {
                            // get all the descendants that fulfill the same conditions
                            var descFe = new List<ILinearizableConcept>();
                            // Walks every unlinearized child of the parent, including those not in
                            // list, so their qualifying descendants can still be collected.
                            foreach (var c in parentFEs)
                            {
                                if (!descFe.Contains(c) && list.Contains(c))
                                {
                                    descFe.Add(c);
                                }
                                // A descendant is accepted if it names the parent as linearization
                                // parent and either the top-level child c is an auxiliary-axis
                                // child or the descendant itself has a pseudo-linearization
                                // descendant in the linearization.
                                foreach (var d in c
                                    .PseudoLinearizationDescendants(TheLinearization.LinearizationID,
                                                    PseudoLinearizationTypeEnum.BasedOnFoundationParents)
                                    .Where(desc => p.HasMeAsLinParentButNotInLin(desc) &&
                                                    (c.GetLinearizationSpec(TheLinearization.LinearizationID).IsAuxiliaryAxisChild ||
                                                    desc.PseudoLinearizationDescendants(TheLinearization.LinearizationID,
                                                    PseudoLinearizationTypeEnum.BasedOnFoundationParents)
                                                .Any(x => TheLinearization!.GetConcept(x.ConceptID) != null))))
                                {
                                    if (!descFe.Contains(d))
                                    {
                                        descFe.Add(d);
                                    }
                                }
                            }
                            return descFe;
                        }

                        return list;
                    }

                    // Reached only if neither residual flag is set, which the enclosing condition
                    // rules out.
                    throw new Exception("Code should not come here");
                }
                else
                {
                    // Non-residual rule, the same as in the older variant: no linearization
                    // children, or no residuals while Foundation children remain uncovered;
                    // otherwise nothing is linked.
                    if (!Children.Any() || (ResidualOther == null && ResidualUnspecified == null && TheConcept.Children.Except(Children.Select(c => ((ILinearizationConcept)c).TheConcept)).Any()))
                    {
                        // if there are no children in the linearization, or this is the complete list in the linearization, 
                        // but the FE has more children
                        if (allDescendants)
                        {
                            allOtherOrUnSpecifiedFe = TheConcept.DescendantsDistinct().Where(c => HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                .Cast<ILinearizableConcept>();
                        }
                        else
                        {
                            allOtherOrUnSpecifiedFe = TheConcept.Children.Where(c => HasMeAsLinParentButNotInLin((ILinearizableConcept)c))
                                .Cast<ILinearizableConcept>();
                        }
                        return allOtherOrUnSpecifiedFe;
                    }
                    else
                    {
                        return [];
                    }
                }
            }
        }

        /// <summary>
        /// All linked entities, descendants included; the variant depends on UseOldAlgorithm.
        /// </summary>
        public IEnumerable<ILinearizableConcept> LinkedFoundationEntities
        {
            get
            {
                if (UseOldAlgorithm)
                {
                    return LinkedFoundationEntitiesCore_Old(true);
                }
                else
                {
                    return LinkedFoundationEntitiesCore(true);
                }
            }
        }

        /// <summary>
        /// Only directly linked Foundation children (allDescendants false), with the same choice of
        /// variant.
        /// </summary>
        public IEnumerable<ILinearizableConcept> LinkedTopLevelFoundationEntities
        {
            get
            {
                if (UseOldAlgorithm)
                {
                    return LinkedFoundationEntitiesCore_Old(false);
                }
                else
                {
                    return LinkedFoundationEntitiesCore(false);
                }
            }
        }

        /// <summary>
        /// True only for the linearization whose id is "MMS" and whose MinorVersion starts with one
        /// of the listed prefixes; every other linearization or version uses
        /// LinkedFoundationEntitiesCore.
        /// </summary>
        bool UseOldAlgorithm
        {
            get
            {
                if (TheLinearization.LinearizationID == "MMS")
                {
                    if (TheLinearization.MinorVersion.StartsWith("201") ||
                        TheLinearization.MinorVersion.StartsWith("2020") ||
                        TheLinearization.MinorVersion.StartsWith("2021") ||
                        TheLinearization.MinorVersion.StartsWith("2022") ||
                        TheLinearization.MinorVersion.StartsWith("2023") ||
                        TheLinearization.MinorVersion.StartsWith("2024") ||
                        TheLinearization.MinorVersion.StartsWith("2025")
                        ) 
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// For an "other" residual, the SubclassBaseInclusion values are read from the parent. The
        /// result is still this node's LinkedFoundationEntities, limited to those whose ConceptID
        /// is among the values found.
        /// </summary>
        public IEnumerable<IConcept> SubclassInclusions
        {
            get
            {
                InMemoryLinearizationConcept c;
                if (IsResidualOther)
                {
                    c = (InMemoryLinearizationConcept)Parent;
                }
                else
                {
                    c = this;
                }

                var subclassIncl = c.GetPropertyValues("SubclassBaseInclusion")
                    .Select(c => c.ConceptValueId);
                return LinkedFoundationEntities.Where(c => subclassIncl.Contains(c.ConceptID));
            }
        }

        /// <summary>
        /// True only when the concept has a spec for this linearization that names this node's
        /// ConceptID as its linearization parent and marks it as not in the linearization; a
        /// missing spec gives false.
        /// </summary>
        bool HasMeAsLinParentButNotInLin(ILinearizableConcept c)
        {
            var lsEntity = c.GetLinearizationSpec(TheLinearization.LinearizationID);
            if (lsEntity != null)
            {
                return lsEntity.LinearizationParentID == ConceptID && lsEntity.IsIntheLinearization == false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Iterator: the initialization check and any exception run when the result is enumerated,
        /// not when the property is read. Residual nodes never have children.
        /// </summary>
        public IEnumerable<IConcept> Children
        {
            get
            {
                if (_isResidualOther || _isResidualUnspecified)
                {
                    yield break;
                }

                if (_theLinearization.HiearchyInitialized)
                {
                    // Each stored id is resolved through the linearization on every enumeration;
                    // nothing is cached here.
                    var children = _childrenIds.Select(cId
                        => ((InMemoryLinearization)TheLinearization).GetLinearizationConcept(cId));

                    // Residual ids are also stored in _childrenIds by GenerateResiduals; filtering
                    // them here and yielding them below avoids duplicates and always puts "other"
                    // and then "unspecified" last, whatever their stored position.
                    foreach (var c in children.Where(ch => !ch.IsResidualOther && !ch.IsResidualUnspecified))
                    {
                        yield return c;
                    }

                    if (ResidualOther != null)
                    {
                        yield return ResidualOther;
                    }

                    if (ResidualUnspecified != null)
                    {
                        yield return ResidualUnspecified;
                    }
                }
                else
                {
                    throw new RENLARELException("Hierarchy has to be initialized before calling this. Call Initialize for the linearization");
                }
            }
        }

        /// <summary>
        /// _notSet throws, null returns null, and any other id is looked up in the linearization on
        /// each read.
        /// </summary>
        public ILinearizationConcept? Parent
        {
            get
            {
                if (_parentId != _notSet)
                {
                    if (_parentId == null)
                    {
                        return null;
                    }

                    return TheLinearization.GetLinearizationConcept(_parentId);
                }
                else
                {
                    throw new RENLARELException("Hierarchy has to be initialized before calling this. Call Initialize for the linearization");
                }
            }
        }

        /// <summary>
        /// Root nodes are siblings of the linearization's root concepts. Every other node shares
        /// its parent's Children, which include the residual nodes. The root test is a linear
        /// Contains over RootConcepts.
        /// </summary>
        public IEnumerable<ILinearizationConcept> Siblings
        {
            get
            {
                if (((InMemoryLinearization)TheLinearization).HiearchyInitialized)
                {
                    if (!TheOntology.RootConcepts.Contains(this))
                    {
                        if (Parent == null)
                        {
                            throw new RENLARELException("Parent null in a non-root concept in the linearization:"
                                + TheLinearization.LinearizationID + ":" + ConceptID);
                        }

                        return Parent.Children.Cast<ILinearizationConcept>();
                    }
                    else
                    {
                        return TheOntology.RootConcepts.Cast<ILinearizationConcept>();
                    }
                }
                else
                {
                    throw new RENLARELException("Hierarchy has to be initialized before calling this. Call Initialize for the linearization");
                }
            }
        }

        /// <summary>
        /// Computed once from Rank and cached as an id. Rank 0 gives null; otherwise
        /// Take(Rank).Last() gives the previous sibling, e.g. Rank 2 in [A, B, C] takes [A, B] and
        /// yields B. Reordering children after the first read does not refresh the cached id.
        /// </summary>
        public ILinearizationConcept? SiblingBefore
        {
            get
            {
                if (_siblingBeforeId == _notSet)
                {
                    if (Rank == 0)
                    {
                        _siblingBeforeId = null;
                    }
                    else
                    {
                        _siblingBeforeId = Siblings.Take(Rank).Last().ConceptID;
                    }
                }

                if (_siblingBeforeId == null)
                {
                    return null;
                }
                else
                {
                    return TheLinearization.GetLinearizationConcept(_siblingBeforeId);
                }
            }
        }

        /// <summary>
        /// Cached like SiblingBefore: the last position gives null, otherwise Skip(Rank +
        /// 1).First() gives the next sibling, e.g. Rank 0 in [A, B, C] yields B.
        /// </summary>
        public ILinearizationConcept? SiblingAfter
        {
            get
            {
                if (_siblingAfterId == _notSet)
                {
                    if (Rank == Siblings.Count() - 1)
                    {
                        _siblingAfterId = null;
                    }
                    else
                    {
                        _siblingAfterId = Siblings.Skip(Rank + 1).First().ConceptID;
                    }
                }

                if (_siblingAfterId == null)
                {
                    return null;
                }
                else
                {
                    return TheLinearization.GetLinearizationConcept(_siblingAfterId);
                }
            }
        }

        /// <summary>
        /// Runs its body only while _parentId is _notSet, so repeated calls do not add this node to
        /// the parent's list twice.
        /// </summary>
        internal void InitializeParent()
        {
            // Each LinearizationConcept should use the same ID for its LinearizationParent
            // Use the Linearization.GetLinearizationParent method to calculate it if needed
            // it should be initialized here

            // during initialization this should be set based on the spec
            // usually the spec gives the Foundation parent id for the linearization parent,
            // this has to be resolved to the right linearization node corresponding for that id
            if (_parentId == _notSet)
            {
                // The spec gives a Foundation id for the linearization parent; it is resolved to
                // the node that the linearization holds for that id.
                if (LinearizationSpec.LinearizationParentID != null)
                {
                    var linConcept = (InMemoryLinearizationConcept)TheLinearization.GetConcept(LinearizationSpec.LinearizationParentID);
                    // A parent id with no node in this linearization, like a spec without a parent
                    // id, leaves this node with a null parent.
                    if (linConcept != null)
                    {
                        _parentId = linConcept.ConceptID;
                        // Appending here sets the parent's initial child order, which stays until
                        // one of the sort methods runs.
                        linConcept._childrenIds.Add(ConceptID);
                    }
                    else
                    {
                        _parentId = null;
                    }
                }
                else
                {
                    _parentId = null;
                }
            }
        }

        /// <summary>
        /// Sorts the ChildrenIds by the Global SortingLabel.
        /// Residual classes it to the last place.
        /// The sorting calculation is optimized by memoization using a dictionary.
        /// </summary>
        internal void SortChildren(Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache = null)
        {
            // sort children, set residuals to the last place

            var nonResidual = _childrenIds.Select(c => (InMemoryLinearizationConcept)TheLinearization.GetConcept(c))
                .Where(c => c.TheConcept.IsResidualConcept() == false)
                                .OrderBy(con =>
                                {
                                    // Sorts by the Foundation-based pseudo-linearization global
                                    // sorting label. The optional cache dictionary is passed
                                    // through so repeated calls across nodes can reuse computed
                                    // values.
                                    return con.TheConcept.PseudoLinearizationGlobalSortingLabel(TheLinearization.LinearizationID, PseudoLinearizationTypeEnum.BasedOnFoundationParents, cache);
                                }).ThenBy(
                                con =>
                                {
                                    // to provide a deterministic ordering also in case of the same value
                                    return con.ConceptID;
                                })
                                .ToList();

            // Materialized before the Clear below, which empties the list this query reads.
            var residulalConcepts = _childrenIds.Select(c => (InMemoryLinearizationConcept)TheLinearization.GetConcept(c))
                .Where(c => c.IsResidualConcept() == true).ToList();
            // The residual ids are appended after the sorted non-residual ids, in the order they
            // had before.
            _childrenIds.Clear();

            // A new list replaces the cleared one, so any earlier reference to the old list now
            // sees it empty.
            _childrenIds =
                nonResidual.Select(c => c.ConceptID).ToList();

            foreach (var resConcept in residulalConcepts)
            {
                _childrenIds.Add(resConcept.ConceptID);
            }
        }

        /// <summary>
        /// Children are left in their current order in the X chapter, in the ICHI X chapter and at
        /// the ICHI category node itself.
        /// </summary>
        internal void SortChildrenByCode()
        {
            if (!ICD11RelatedExtensions.IsInXChapter(this) && !ICD11RelatedExtensions.IsInICHIXChapter(this) &&
                ConceptID != ICD11RelatedExtensions.ICHICategoryId)
            {
                // The key selector runs once per element, in source order, while OrderBy builds
                // its keys, so i is each child's original position when the key is computed.
                var i = 0;
                _childrenIds =
                    _childrenIds.Select(c => (InMemoryLinearizationConcept)TheLinearization.GetConcept(c))
                                .OrderBy(con => SortValueForCodeSorting(con, i++))
                                .ThenBy(con =>
                                {
                                    // to provide a deterministic ordering also in case of the same value
                                    return con.ConceptID;
                                })
                                .Select(c => c.ConceptID).ToList();
            }
        }

        /// <summary>
        /// Categories sort by their own code. Window entities get "ZZZZZZZZ" plus a 3-digit index
        /// (index 4 gives "ZZZZZZZZ004"), which keeps them in their original relative order. Any
        /// other node takes the code of the first category found among its descendants, or an empty
        /// string if there is none.
        /// </summary>
        private static string SortValueForCodeSorting(ILinearizationConcept con, int i)
        {
            if (con.TheClassKind == ClassKind.Category)
            {
                return con.TheCode;
            }
            else
            {
                // window entities are sorted to the end, keeping their original order
                if (con.IsWindowEntity())
                {
                    return $"ZZZZZZZZ{i:000}";
                }
                else
                {
                    // in EXTCODE chapter we sort by the first code in the subtree
                    return con.TraverseDescendants().Cast<ILinearizationConcept>()
                        .Where(c => c.TheClassKind == ClassKind.Category).FirstOrDefault()?.TheCode ?? "";
                }
            }
        }

        /// <summary>
        /// Only the id survives serialization; the object is looked up from it on first read.
        /// </summary>
        public ILinearizationConcept? PreviousTopLevelCategory
        {
            get
            {
                if (_previousTopLevelCategory == null && _previousTopLevelCategoryId != null)
                {
                    _previousTopLevelCategory = TheLinearization.GetLinearizationConcept(_previousTopLevelCategoryId);
                }
                return _previousTopLevelCategory;
            }
            // The setter keeps the value's ConceptID and stores the linearization's own node for
            // that id, not necessarily the instance that was passed in.
            set
            {
                if (value != null)
                {
                    _previousTopLevelCategoryId = value.ConceptID;
                    _previousTopLevelCategory = TheLinearization.GetLinearizationConcept(_previousTopLevelCategoryId);
                }
                else
                {
                    _previousTopLevelCategoryId = null;
                    _previousTopLevelCategory = null;
                }
            }
        }

        /// <summary>
        /// A category is top-level when it has no parent or its parent is a block or a chapter.
        /// </summary>
        public bool IsTopLevelCategory
        {
            get
            {
                if (TheClassKind == ClassKind.Category)
                {
                    if (Parent == null || Parent.TheClassKind == ClassKind.Block || Parent.TheClassKind == ClassKind.Chapter)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Derives the root concept of the given Linearization concept.
        /// </summary>
        public ILinearizationConcept? RootConcept
        {
            // Recurses up the parent chain; each level reads Parent, so every ancestor must have
            // initialized ids.
            get
            {
                return Parent == null ? this : Parent.RootConcept;
            }
        }

        /// <summary>
        /// Can be used to query the complete set of first level children in the linearization under the node.
        /// I.e. children of the node and also the children of the children etc. that are adopted from above, because they
        /// do not have a linearization parent, or there's no connection based on the linearization parent in the subtree
        /// </summary>
        public IEnumerable<ILinearizationConcept> AdoptedChildren
        {
            // Iterator that collects the ids of this node's descendants and then yields the
            // linearization nodes for first-level Foundation descendants in the linearization that
            // are not already reachable through the linearization hierarchy.
            get
            {
                var descendantUris = new HashSet<string>(this.TraverseDescendants().Select(c => c.ConceptID));

                foreach (var c in this.TheConcept.FirstLevelFoundationDescendantsInTheLinearization(TheLinearization.LinearizationID))
                {
                    if (!descendantUris.Contains(c.ConceptID))
                    {
                        yield return TheLinearization.GetLinearizationConcept(c.ConceptID);
                    }
                }
            }
        }

        #endregion ILinearizationConcept implementation 

        #region IConcept implementation - delegate

        /// <summary>
        /// For example, linearization "MMS" and concept id "a/1" give "MMS:a/1".
        /// </summary>
        public string ContributableId
        {
            get
            {
                return TheLinearization.LinearizationID + ":" + ConceptID;
            }
        }

        public string ConceptID
        {
            get
            {
                return TheConcept.ConceptID;
            }
        }

        /// <summary>
        /// The linearization itself acts as this node's ontology, so RootConcepts here means the
        /// linearization's roots.
        /// </summary>
        public IOntology TheOntology
        {
            get
            {
                return TheLinearization;
            }
        }

        /// <summary>
        /// Yields at most one element, the linearization parent; a root yields nothing.
        /// </summary>
        public virtual IEnumerable<IConcept> Parents
        {
            get
            {
                if (Parent != null)
                {
                    yield return Parent;
                }
                else
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Labels of the Synonym property values, obtained through the usual GetPropertyValues
        /// lookup order.
        /// </summary>
        public IEnumerable<string> GetSynonyms(Language lang)
        {
            return GetPropertyValues("Synonym", lang).Select(t => t.TermValue.Label);
        }

        /// <summary>
        /// Returns the label of the Title value, or null when there is no Title value or it has no
        /// term.
        /// </summary>
        public string? GetPreferredTerm(Language lang, GetPropertyValuesDelegate? pvDelegate)
        {
            var ret = this.GetPropertyValue("Title", lang, pvDelegate);
            if (ret != null && ret.TermValue != null)
            {
                return ret.TermValue.Label;
            }
            else
            {
                return null;
            }
        }

        public string? GetPreferredTerm(Language lang)
        {
            return GetPreferredTerm(lang, null);
        }

        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID)
        {
            return GetPropertyValues(propertyID, null);
        }

        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID, Language? lang)
        {
            return GetPropertyValues(propertyID, lang, null);
        }

        /// <summary>
        /// Lookup order: "IndexTerm" goes to the linearization's IndexPropertyValues when that is
        /// set, with the given delegate passed along. Otherwise the explicit delegate wins, then
        /// the concept's default lookup when the ontology has no function, and finally the
        /// ontology's GetPropertyValuesFunction.
        /// </summary>
        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID, Language? lang, GetPropertyValuesDelegate? pVDelegateFunction)
        {
            if (TheLinearization.IndexPropertyValues != null
                && propertyID == "IndexTerm")
            {
                return TheLinearization.IndexPropertyValues(this, lang, pVDelegateFunction);
            }
            else if (pVDelegateFunction != null)
            {
                return pVDelegateFunction(this, propertyID, lang);
            }
            else if (((InMemoryOntology)TheConcept.TheOntology).GetPropertyValuesFunction == null)
            {
                return ((InMemoryConcept)TheConcept).DefaultGetPropertyValues(propertyID, lang);
            }
            else
            {
                return ((InMemoryOntology)TheConcept.TheOntology).GetPropertyValuesFunction(this, propertyID, lang);
            }
        }

        /// <summary>
        /// Goes straight to the underlying concept, bypassing the delegates used by
        /// GetPropertyValues.
        /// </summary>
        public IEnumerable<IPropertyValue> GetAllPropertyValues()
        {
            return TheConcept.GetAllPropertyValues();
        }

        /// <summary>
        /// Computed once: a linearization root is a Chapter, a grouping spec gives a Block, and
        /// anything else is a Category. Non-root nodes need exactly one matching spec, because
        /// LinearizationSpec throws otherwise.
        /// </summary>
        public ClassKind TheClassKind
        {
            get
            {
                if (theClassKind == null)
                {
                    if (TheOntology.RootConcepts.Contains(this))
                    {
                        theClassKind = ClassKind.Chapter;
                    }
                    else if (LinearizationSpec.IsGrouping)
                    {
                        theClassKind = ClassKind.Block;
                    }
                    else
                    {
                        theClassKind = ClassKind.Category;
                    }
                }
                return (ClassKind)theClassKind;
            }
        }

        /// <summary>
        /// Can be used to get the depth of each concept from its Foundation class kind parent i.e.
        /// traversing up in the Foundation class hierarchy
        /// </summary>
        public int LocalDepth
        {
            // A chapter has depth 1. Other nodes count themselves plus each consecutive ancestor
            // of the same class kind. Example: a category under a category under a block gives 2.
            get
            {
                if (TheClassKind == ClassKind.NotApplicable)
                {
                    return this.Depth();
                }
                else if (TheClassKind == ClassKind.Chapter)
                {
                    return 1;
                }

                var depth = 1;
                var c = Parent;
                while (c != null && c.TheClassKind == TheClassKind)
                {
                    depth++;
                    c = c.Parent;
                }

                return depth;
            }
        }

        /// <summary>
        /// Linear scan over Siblings by reference. If this node is not found, _rank stays -1 and
        /// the scan is repeated on the next read.
        /// </summary>
        public int Rank
        {
            get
            {
                if (_rank == -1)
                {
                    var i = 0;
                    var s = this.Siblings;
                    foreach (var sibling in s)
                    {
                        if (sibling == this)
                        {
                            _rank = i;
                            break;
                        }

                        i++;
                    }
                }

                return _rank;
            }
        }

        public string TheCode
        {
            get
            {
                if (_theCode == null)
                {
                    throw new RENLARELException("TheCode can be called only after LoadCodes is called from the linearization");
                }
                return _theCode;
            }
        }

        /// <summary>
        /// Stores the code as given, with no checks.
        /// </summary>
        public void SetCode(string code)
        {
            _theCode = code;
        }

        #endregion IConcept implementation - delegate

        internal void GenerateResiduals()
        {
            // Children throws unless the hierarchy is initialized, so this must run after
            // InitializeParent. Nodes without children get no residuals.
            if (!Children.Any()) // if no FE children, don't create residual
            {
                return;
            }
            
            if (!TheConcept.IsOtherResidualSupressed())
            {
                // Residual id is the concept id, the lower-cased linearization id and "other"; for
                // example, "a/1" in "MMS" becomes "a/1/mms/other".
                var id = TheConcept.ConceptID + "/" + TheLinearization.LinearizationID.ToLower() + "/other";
                InMemoryConcept residualOther;
                // An existing concept with this id is reused as it is. Only a newly created
                // concept receives a spec naming this node, titles, and an entry in _childrenIds.
                if (this.TheOntology.GetConcept(id) != null)
                {
                    residualOther = (InMemoryConcept)TheLinearization.TheOntology.GetConcept(id);
                }
                else
                {
                    residualOther = new InMemoryConcept(id, (InMemoryOntology)TheConcept.TheOntology);
                    residualOther.AddLinearizationSpec(TheLinearization.LinearizationID, ConceptID, ConceptID, false, true, false);

                    residualOther.SetPreferredTerm(Language.EN, TheConcept.OtherResidualTextEN(), residualOther.ConceptID
                        + "/Title");
                    SetResidualTitles(residualOther, DefaultResidualTranslations.GetDefaultOtherSpecified);
                    _childrenIds.Add(residualOther.ConceptID);
                }

                // The residual's linearization node is fetched by id and flagged, and its parent
                // id is set directly, so InitializeParent will leave it alone afterwards.
                var residualLin = (InMemoryLinearizationConcept)TheLinearization.GetLinearizationConcept(residualOther.ConceptID);
                residualLin._isResidualOther = true;
                _residualOther = residualLin;
                _residualOther._parentId = ConceptID;
            }

            if (!TheConcept.IsUnspecifiedResidualSupressed())
            {
                // Same procedure as for the "other" residual, with the suffix "unspecified".
                var id = TheConcept.ConceptID + "/" + TheLinearization.LinearizationID.ToLower() + "/unspecified";
                InMemoryConcept residualUS;
                if (this.TheOntology.GetConcept(id) != null)
                {
                    residualUS = (InMemoryConcept)TheLinearization.TheOntology.GetConcept(id);
                }
                else
                {
                    residualUS = new InMemoryConcept(id, (InMemoryOntology)TheConcept.TheOntology);
                    residualUS.AddLinearizationSpec(TheLinearization.LinearizationID, ConceptID, ConceptID, false, true, false);

                    residualUS.SetPreferredTerm(Language.EN, TheConcept.UnspecifiedResidualTextEN(), residualUS.ConceptID
                        + "/Title");
                    SetResidualTitles(residualUS, DefaultResidualTranslations.GetDefaultUnspecified);
                    _childrenIds.Add(residualUS.ConceptID);
                }

                var residualLin = (InMemoryLinearizationConcept)TheLinearization.GetLinearizationConcept(residualUS.ConceptID);
                residualLin._isResidualUnspecified = true;
                _residualUnspecified = residualLin;
                _residualUnspecified._parentId = ConceptID;
            }
        }

        /// <summary>
        /// Titles a generated residual in each language other than English in which its parent
        /// has a title, from the default translation templates.
        /// </summary>
        private void SetResidualTitles(InMemoryConcept residual, Func<Language, string, string> template)
        {
            // Only languages in which the parent has a title get a translated residual title; the
            // English title is set by the caller.
            foreach (var lang in Language.Languages.Where(l => !l.Equals(Language.EN)))
            {
                if (TheConcept.GetPreferredTerm(lang) is string title)
                {
                    residual.SetPreferredTerm(lang, template(lang, title), residual.ConceptID + "/Title");
                }
            }
        }

        /// <summary>
        /// Delegate order: the explicit one, then the ontology's function, then a fallback that
        /// maps a linearization node to its Foundation concept and uses the default lookup. The
        /// linearization's IndexPropertyValues must be set, or the final call fails.
        /// </summary>
        public IEnumerable<IPropertyValue> GetAllIndexTerms(Language lang, GetPropertyValuesDelegate? pvDelegate)
        {
            GetPropertyValuesDelegate theDelegate;
            if (pvDelegate != null)
            {
                theDelegate = pvDelegate;
            }
            else if (((InMemoryOntology)TheConcept.TheOntology).GetPropertyValuesFunction != null)
            {
                theDelegate = ((InMemoryOntology)TheConcept.TheOntology).GetPropertyValuesFunction;
            }
            else
            {
                theDelegate = (con, pId, language) =>
                {
                    InMemoryConcept c;
                    // Any concept type other than the two in-memory classes makes the fallback
                    // throw ArgumentException.
                    if (con is InMemoryLinearizationConcept)
                    {
                        c = (InMemoryConcept)((InMemoryLinearizationConcept)con).TheConcept;
                    }
                    else if (con is InMemoryConcept)
                    {
                        c = ((InMemoryConcept)con);
                    }
                    else
                        throw new ArgumentException("Only InMemoryConcept and InmemoryLinearizationConcept are supported!");

                    return c.DefaultGetPropertyValues(pId, lang);
                };
            }

            return TheLinearization.IndexPropertyValues!(this, lang, theDelegate);
        }

        public IEnumerable<IPropertyValue> GetAllIndexTerms(Language lang)
        {
            return GetAllIndexTerms(lang, null);
        }

        public PostcoordinationAvailabilityEnum GetPostCoordinationAvailability(PostcoordinationAxis axis, bool deep = false)
        {
            // A deep query is NotAllowed for any axis that is not an X-chapter axis.
            if (deep && !axis.IsXChapterPCAxis)
            {
                return PostcoordinationAvailabilityEnum.NotAllowed;
            }

            // The unspecified residual cannot be postcoordinated on the axis its parent splits its
            // children by.
            if (IsResidualUnspecified)
            {
                var p = (InMemoryLinearizationConcept)this.Parent!;
                if (p.AxisOfChildrenSplit?.AxisName == axis.AxisName)
                {
                    return PostcoordinationAvailabilityEnum.NotAllowed;
                }
            }

            // supports differences in the first level of inheritance, but is unable to capture changes
            // in the scales in the deeper levels of the inheritance
            return ((InMemoryOntology)TheLinearization.TheOntology).GetPostcoordinationAvailabilityForLinearization(this, axis);
        }

        public void SetPostCoordinationAvailability(PostcoordinationAxis axis, PostcoordinationAvailabilityEnum availability)
        {
            ((InMemoryOntology)TheLinearization.TheOntology).SetPostcoordinationAvailabilityForLinearization(this, axis, availability);
        }

        public PostcoordinationScale? GetPostcoordinationScale(PostcoordinationAxis axis)
        {
            var conceptToUse = this;

            // An unspecified residual uses its parent's concept scale.
            if (IsResidualUnspecified)
            {
                conceptToUse = (InMemoryLinearizationConcept)this.Parent!;
            }

            if (IsResidualOther)
            {
                var p = (InMemoryLinearizationConcept)this.Parent!;

                // On the parent's split axis, the "other" residual gets the parent's scale
                // entities minus the values its siblings already use in logical definitions on
                // that axis. Example: parent scale {E1, E2, E3} with a sibling whose definition
                // uses E1 gives {E2, E3}.
                if (p.AxisOfChildrenSplit?.AxisName == axis.AxisName)
                {
                    var pcOfOther = ((InMemoryConcept)Parent.TheConcept).GetPostcoordinationScale(axis);
                    if (pcOfOther == null)
                    {
                        return null;
                    }

                    // Only the unspecified residual is filtered out, so this "other" residual is
                    // among the siblings too; it adds a value only if its own concept has a
                    // logical definition on this axis.
                    var siblings = ((InMemoryLinearizationConcept)Parent).Children.Cast<InMemoryLinearizationConcept>()
                        .Where(lc => lc.IsResidualUnspecified == false);
                    var allowedEntities = new List<InMemoryConcept>();
                    foreach (var ch in siblings)
                    {
                        var conceptCh = (InMemoryConcept)ch.TheConcept;

                        if (conceptCh.TheLogicalDefinition != null)
                        {
                            var pvpsUsingThisAxis = conceptCh.TheLogicalDefinition!.LogicalDefinitionPropertyValuePairs.Where(
                                pvp => pvp.Property.AxisName == axis.AxisName);

                            // With several pairs on the axis the error is logged and the first
                            // value is still used.
                            if (pvpsUsingThisAxis.Count() > 1)
                            {
                                Log.Error("Multiple logical definitions using the same axis!");
                            }
                            else if (!pvpsUsingThisAxis.Any())
                            {
                                continue;
                            }

                            // once we exclude a subject from the other residual, it cannot appear in any other category
                            // so we use First because there should be no other categories with this subject
                            allowedEntities.Add(pvpsUsingThisAxis.First().Value!);
                        }
                    }
                    
                    // there should be only the entities listed that are in other categories in the linearization
                    var allExcept = SubsetOperations.AllExceptExcludedList(pcOfOther.GetLinearizationScaleEntities(TheLinearization.LinearizationID).Select(se => se.EntityInHostingLinearization).ToList(), allowedEntities);
                    var theScale = new List<(string entityId, string? qualifierOrConjunction)>();
                    foreach (var e in allExcept)
                    {
                        theScale.Add((e.ConceptID, null));
                    }

                    // Each remaining entity becomes a scale entry with no qualifier or
                    // conjunction.
                    return new PostcoordinationScale((InMemoryOntology)TheLinearization.TheOntology, theScale, axis);
                }
                else
                {
                    // On any other axis, the "other" residual uses its parent's concept scale.
                    conceptToUse = (InMemoryLinearizationConcept)this.Parent!;
                }
            }

            // Availability is checked for this node, not for conceptToUse, so the residual rules
            // in GetPostCoordinationAvailability still apply.
            if (GetPostCoordinationAvailability(axis) == PostcoordinationAvailabilityEnum.NotAllowed)
            {
                return null;
            }

            return ((InMemoryConcept)conceptToUse.TheConcept).GetPostcoordinationScale(axis);
        }

        public IEnumerable<PostcoordinationScale> GetAllPostcoordinationScales()
        {
            var conceptToUse = this;

            if (IsResidualOther || IsResidualUnspecified)
            {
                conceptToUse = (InMemoryLinearizationConcept)this.Parent!;
            }

            // Axes come from the concept's scales (the parent's for residuals), minus those not
            // allowed for this node; each scale is then rebuilt through GetPostcoordinationScale
            // so the residual rules apply.
            var axes = ((InMemoryConcept)conceptToUse.TheConcept).GetAllPostcoordinationScales().Where(s => 
                    this.GetPostCoordinationAvailability(s.PcAxis) != PostcoordinationAvailabilityEnum.NotAllowed)
                .Select(s => s.PcAxis);
            
            foreach (var a in axes)
            {
                yield return GetPostcoordinationScale(a);
            }
        }

        /// <summary>
        /// Lazy: yields each ontology axis that is Required for this node and has a scale.
        /// </summary>
        public IEnumerable<PostcoordinationAxis> GetRequiredAxes()
        {
            var onto = (IPostcoordinationSupportingOntology)TheLinearization.TheOntology;

            foreach (var axis in onto.PostcoordinationAxes)
            {
                if (GetPostCoordinationAvailability(axis) == PostcoordinationAvailabilityEnum.Required &&
                    GetPostcoordinationScale(axis) != null)
                {
                    yield return axis;
                }
            }
        }

        /// <summary>
        /// Lazy: yields each ontology axis that is Allowed for this node and has a scale.
        /// </summary>
        public IEnumerable<PostcoordinationAxis> GetAllowedAxes()
        {
            var onto = (IPostcoordinationSupportingOntology)TheLinearization.TheOntology;

            foreach (var axis in onto.PostcoordinationAxes)
            {
                if (GetPostCoordinationAvailability(axis) == PostcoordinationAvailabilityEnum.Allowed && 
                    GetPostcoordinationScale(axis) != null)
                {
                    yield return axis;
                }
            }
        }

        public bool RetiredOrObsolete
        {
            get
            {
                return TheConcept.RetiredOrObsolete;
            }
        }

        public string GlobalSortingLabel
        {
            get
            {
                if (_globalSortingLabel == null)
                {
                    _globalSortingLabel = CalculateGlobalSortingLabel();
                }
                return _globalSortingLabel;
            }
        }

        /// <summary>
        /// A root gives its rank as 3 digits. A child appends its rank after ":" when the parent is
        /// a category with LocalDepth 1, otherwise after ".". Example: root rank 2 gives "002"; its
        /// child of rank 5 gives "002.005"; if that child is a first-level category, its child of
        /// rank 1 gives "002.005:001".
        /// </summary>
        private string CalculateGlobalSortingLabel()
        {
            if (Parent == null)
            {
                return Rank.ToString("000");
            }
            else
            {
                if (Parent.TheClassKind == ClassKind.Category && Parent.LocalDepth == 1)
                {
                    return
                       Parent.GlobalSortingLabel + ":" + Rank.ToString("000");
                }
                else
                {
                    return
                        Parent.GlobalSortingLabel + "." + Rank.ToString("000");
                }
            }
        }

        public DateTime LastUpdateDate
        {
            get
            {
                // If the ontology returns DateTime.MinValue, the value counts as not loaded and is
                // requested again on every read.
                if (_lastUpdateDate != DateTime.MinValue)
                {
                    return _lastUpdateDate;
                }
                _lastUpdateDate = ((InMemoryOntology)TheLinearization.TheOntology).GetLastUpdateDateFor(this);
                return _lastUpdateDate;
            }
        }

        public bool IsRootConcept
        {
            get
            {
                return TheOntology.RootConcepts.Contains(this);
            }
        }

        /// <summary>
        /// Residuals are always terminal, and this throws before hierarchy initialization, like
        /// Children.
        /// </summary>
        public bool IsTerminal
        {
            get
            {
                return !Children.Any();
            }
        }

        public bool HasNoUnspecifiedResidual
        {
            get
            {
                return ResidualUnspecified == null;
            }
        }

        public string? X_CodingNote
        {
            get
            {
                // The spec may be absent, in which case the result is null.
                InMemoryLinearizationSpec ls = (InMemoryLinearizationSpec)TheConcept.GetLinearizationSpec(TheLinearization.LinearizationID)!;

                if (ls != null)
                {
                    return ls.X_CodingNote;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A residual reads the coding note from its parent; a residual without a parent falls
        /// through to its own value.
        /// </summary>
        public string? GetCodingNote(Language lang)
        {
            // The CodingNote should be accessed via the parent for residual concepts
            if (IsResidualUnspecified || IsResidualOther)
            {
                if (Parent != null)
                {
                    return Parent.GetLinearizationSpecificPropertyValue("CodingNote", lang)?.TermValue?.Label;
                }
            }

            return this.GetLinearizationSpecificPropertyValue("CodingNote", lang)?.TermValue?.Label;
        }

        /// <summary>
        /// Replaces "morbidity" with "mms" inside every stored hierarchy id; null ids are skipped.
        /// Cached values such as _uri are not reset.
        /// </summary>
        internal void CorrectMMS()
        {
            // correct morbidity MMS hierarchy bug

            if (_parentId != null)
            {
                _parentId = _parentId.Replace("morbidity", "mms");
            }

            for (int i = 0; i < _childrenIds.Count(); i++)
            {
                _childrenIds[i] = _childrenIds[i].Replace("morbidity", "mms");
            }

            if (_siblingAfterId != null)
            {
                _siblingAfterId = _siblingAfterId.Replace("morbidity", "mms");
            }

            if (_siblingBeforeId != null)
            {
                _siblingBeforeId = _siblingBeforeId.Replace("morbidity", "mms");
            }
        }
    }
}
