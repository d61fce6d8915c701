using System.Text;
using System.Text.Json;
using ProtoBuf;
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.LinearizationsNS;

namespace RENLAREL.PostCoordination;

/// <summary>
/// A Postcoordination scale is really defined by entities in the ontology (not in the  linearization). It is a postcoordination 
/// axis with a specific meaning, such as etiology. For the Etiology postcoordination axis (axis 3) in ICD-11, the two root level
/// entities are "CAUSE OR ORIGIN IN CATEGORY CODE" and "Underlying cause extension code". Now it happens that the former one has
/// many descendants in its own linearization (Mortality or Morbidity). In this cases, for postcoordiation, both the aggregation
/// point and its descendants in that linearization can be considered as children for the etiologic axis. So postocoordination
/// scales are not a linearization hierarchy, but a derived hierarchy on top of linearization entities. You can let RENLAREL include
/// descendants of the aggregation point entities by setting a boolean flag (see GetLinearizationScaleEntities() method).
/// </summary>
[ProtoContract(AsReferenceDefault =true)]
[Serializable]
public class PostcoordinationScale
{
	//***** Serialization variables 
	[ProtoMember(3)]
	private (string foundationEntityId, string? definition)[]? _rootScaleEntityInfo;

	[ProtoMember(4, AsReference = true)]
	private readonly RENLAREL.InMemory.InMemoryOntology? _theOntology;

	[ProtoMember(5, AsReference = true)]
	private PostcoordinationAxis? _oldPcAxis;

	[NonSerialized]
	private PostcoordinationAxis? _pcAxis;

	[ProtoMember(7)]
	public string? _axisName;

	//***** Actual member variables

	[NonSerialized]
	private List<ScaleEntity>? _scaleEntities;

	[NonSerialized]
	private Dictionary<string, IList<ScaleEntity>>? _linScaleEntities;

	/// <summary>
	/// Used for linearization scale entities and their descendants to determine if a code that is derived
	///  from an adopted child should be considered a descendant or not.
	/// </summary>
	public Func<string, bool> LinearizationDescendantsShouldIncludeAdoptedChildrenFunction { get; set; }

    public PostcoordinationScale()
    {
        LinearizationDescendantsShouldIncludeAdoptedChildrenFunction = LinearizationDescendantsShouldIncludeAdoptedChildren;
    }


    /// <summary>
    /// This method handles scales that are stored in LinearizationNameValue object and were
    /// implemented using PostcoordinationAxis object and not axisName. We detect if entry is new 
    /// and update it. 
    /// </summary>
    [ProtoAfterDeserialization]
    void OnDeSerialized()
    {
        // indication for old stuff
        if (_oldPcAxis != null && _axisName == null)
        {
            // Old serialized data stored the axis object; it is turned into the axis name and
            // dropped so that PcAxis resolves it by name.
            _axisName = _oldPcAxis!.AxisName;
            _oldPcAxis = null;
        }
    }

    public PostcoordinationScale(InMemory.InMemoryOntology theOnt, IEnumerable<(string foundationEntityId, string? definition)> entityInfos, PostcoordinationAxis pcAxis)
    {
        LinearizationDescendantsShouldIncludeAdoptedChildrenFunction = LinearizationDescendantsShouldIncludeAdoptedChildren;
        _theOntology = theOnt;
        _pcAxis = pcAxis;
        _axisName = _pcAxis.AxisName;
        _rootScaleEntityInfo = entityInfos.ToArray();
    }

    public bool LinearizationDescendantsShouldIncludeAdoptedChildren(string linearizationId)
    {
        bool result;

        // The result is negated on return: true here means some scale entity sits outside the X
        // chapter, so adopted children are not included; any other linearization ends up false.
        if (linearizationId == "MMS")
        {
            // MMS - do not count any MMS chapter as part of the scale.
            result = GetLinearizationScaleEntities(linearizationId, false).Where(s => ((ILinearizationConcept)s.EntityInHostingOntology).Chapter().ConceptID != ICD11RelatedExtensions.ICDXChapterId).Any();
        }
        else if ( linearizationId == "ICHI")
        {
            // ICHI - do not count any ICHI chapter as part of the scale.
            result = GetLinearizationScaleEntities(linearizationId, false).Where(s => ((ILinearizationConcept)s.EntityInHostingOntology).Chapter().ConceptID != ICD11RelatedExtensions.ICHIXChapterId).Any();
        }
        else
        {
			// Makes the method return false, so linearizations other than MMS and ICHI never
			// include adopted children.
			result = true;
        }
        return !result;
    }


    public IList<ScaleEntity> ScaleEntities
    {
		get 
		{
			if (_scaleEntities == null)
			{
				_scaleEntities = new List<ScaleEntity>();
				foreach ((string foundationEntityId, string? definition) sElement in _rootScaleEntityInfo!) 
				{
					string conceptId = sElement.foundationEntityId;
					IConcept? concept = _theOntology!.GetConcept(conceptId);
					string? definition = sElement.definition;

					if (concept != null && conceptId != null)
					{
						_scaleEntities.Add(new ScaleEntity(this, concept, definition));
					}
				}
			}
			return _scaleEntities;
		}
    }

	public IList<ScaleEntity> GetLinearizationScaleEntities(string linearizationId)
	{
		// The cache is made once and read and written only under its lock.
		if (_linScaleEntities == null)
		{
			Interlocked.CompareExchange(ref _linScaleEntities, new Dictionary<string, IList<ScaleEntity>>(), null);
		}

		IList<ScaleEntity> linEntities;
		bool cached;
		lock (_linScaleEntities)
		{
			cached = _linScaleEntities.TryGetValue(linearizationId, out linEntities);
		}
		if (!cached)
		{
			// The private overload is called directly; going through the cache here would recurse,
			// because the adopted-children decision itself reads the linearization entities.
			var linearizationScaleEntities = GetLinearizationScaleEntities(linearizationId, LinearizationDescendantsShouldIncludeAdoptedChildrenFunction(linearizationId));

			if (!linearizationScaleEntities.Any())
			{
				// An empty result is cached too, so a missing linearization is not recomputed on
				// every call.
				linEntities = Array.Empty<ScaleEntity>();
			}
			else
			{
				linEntities = linearizationScaleEntities.ToList();
            }
            // The entity list is built outside the lock, so two threads can compute it at once;
            // only the first result stored is kept, and every caller returns that one.
            lock (_linScaleEntities)  // Lock the dictionary for thread-safe writing after loading _linScaleEntities.
            {
                if (!_linScaleEntities.ContainsKey(linearizationId)) // Double-check to
                                                                     // prevent race condition
                {
                    _linScaleEntities.Add(linearizationId, linEntities);
                }
                else
                {
                    linEntities = _linScaleEntities[linearizationId];
                }
            }
            return linEntities;
        }
        return linEntities;
	}

	/// <summary>
	/// Why not just use GetPostcoordiationScaleDescendants() from the ILinearization object? Because here we do not
	/// want to have descendant from the description and definition a concept. The reason is that an entity might be
	/// in the scale (e.g., primary codable category has several children  such as other than..., specifed in ..., etc)
	/// but if we allow to have children of those entities in the postcoordination scale, we will end up with way too
	/// many concepts and they will be weirder and weirder.
	/// </summary>
	private IEnumerable<ScaleEntity> GetLinearizationScaleEntities(string linearizationId, bool includeAdopted)
	{
		ILinearization? linearization = _theOntology!.GetLinearization(linearizationId);

		if (linearization == null)
		{
			return [];
		}

		var theEntityList = new List<ScaleEntity>();

        (string foundationEntityId, string? definition)[] ValuesToTraverse = _rootScaleEntityInfo!;
		// A single root entity is treated as an aggregation point: its children, rather than the
		// root itself, become the scale entities.
		if (_rootScaleEntityInfo!.Count() == 1) // Check if there is only one element.
		{
			string conceptId = _rootScaleEntityInfo.First().foundationEntityId;
			IConcept? foundationEntity = _theOntology!.GetConcept(conceptId);
			ILinearizationConcept? foundationEntityInLinearization = linearization.GetLinearizationConcept(conceptId);

			if (foundationEntity != null)
			{
				if (foundationEntityInLinearization != null)
				{
					// For a non-Category root the linearization children (plus adopted children
					// when asked) replace the root; a Category root keeps itself as the only value
					// to traverse.
					if (foundationEntityInLinearization.TheClassKind != ClassKind.Category)
					{
						//It is okay to use all of this since we are dealing with root scale entities we know is okay to take beyond the liniearizaton.
						var x = includeAdopted 
							? foundationEntityInLinearization.Children.Union(foundationEntityInLinearization.AdoptedChildren) 
							: foundationEntityInLinearization.Children;

						ValuesToTraverse = x.Select(c => (c.ConceptID, (string?)null)).ToArray();
					}
					//else - it is already set all its children
				}
				else
				{
					// The root is not in this linearization, so its foundation children are
					// traversed instead, each then resolved against the linearization below.
					ValuesToTraverse = foundationEntity.Children.Select(c => (c.ConceptID, (string?)null)).ToArray();
				}
			}
			// else - there is an error
		}

		foreach (var sElement in ValuesToTraverse)
		{
			string conceptId = sElement.foundationEntityId;
			if (conceptId != null)
			{
				// Entities missing from the linearization fall through to their nearest linearized
				// descendants, or else to their codable aggregation point.
				IConcept? foundationEntity = linearization.GetConcept(conceptId);
				if (foundationEntity != null)
				{
					string? definition = sElement.definition;
					theEntityList.Add(new ScaleEntity(this, foundationEntity, definition));
				}
				else
				{
					//We know we have a problem if the linearization is what is causing the null here.
					//The root entity must be in the foundation.
					ILinearizableConcept? theConcept = (ILinearizableConcept)_theOntology!.GetConcept(conceptId);
					if (theConcept != null)
					{
						//If it is a primaryCodableconcept, the child entity should be included is the primary scale entity.
						var scaleEntities = theConcept.FirstLevelFoundationDescendantsInTheLinearization(linearization.LinearizationID);
						if (scaleEntities.Any())
						{
							foreach (var linearizableConcept in scaleEntities)
							{
								var theIConcept = linearization.GetConcept(linearizableConcept.ConceptID);
								if (theIConcept != null)
								{
									theEntityList.Add(new ScaleEntity(this, theIConcept, null));
								}
							}
						}
						else
						{
							var aggregationPoint = theConcept.GetCodableLinearizationProjectionEntity(linearization.LinearizationID);
							// Several roots can project onto the same aggregation point, so it is
							// added only once; ids added by the branches above are not checked.
							if (aggregationPoint != null && !theEntityList.Where(lsce => lsce.Id == aggregationPoint.ConceptID).Any())
							{
								theEntityList.Add(new ScaleEntity(this, aggregationPoint, null));
							}
						}
					}
				}
			}
		}
		return theEntityList;
	}

    public IEnumerable<ScaleEntity> DescendantLinearizationScaleEntities(string linearizationId)
    {
        var scaleEntities = GetLinearizationScaleEntities(linearizationId);
        // The per-entity filter only runs when at least one scale entity has descendants;
        // otherwise every scale entity is returned unfiltered, even one with an unspecified
        // residual.
        if (scaleEntities.SelectMany(c => c.LinearizationDescendants(LinearizationDescendantsShouldIncludeAdoptedChildrenFunction(linearizationId))).Any())
        {
            foreach (var se in scaleEntities)
            {
                // Outside the X chapter, an entity is exposed only when it has no unspecified
                // residual.
                if (se.EntityInHostingLinearization.IsInXChapter() || se.EntityInHostingLinearization.HasNoUnspecifiedResidual)
                {
                    yield return se;
                }
                foreach (var e in se.LinearizationDescendants(LinearizationDescendantsShouldIncludeAdoptedChildrenFunction(linearizationId)))
                {
                    if (e.EntityInHostingLinearization.IsInXChapter() || e.EntityInHostingLinearization.HasNoUnspecifiedResidual)
                    {
                        yield return e;
                    }
                }
            }
        }
        else
        {
            foreach (var se in scaleEntities)
            {
                yield return se;
            }
        }
    }
    /// <summary>
    /// This method is used to check which atoms on a second axis should be exposed when a main entity on the core axis is selected.
    /// For a specific linearization, it means that any of its descendants or an adopted child of any of its descendants. If the linearization
    /// is MMS, all descendants of MMS chapters should not be counted. Also, if a ClassKind is Category and it is not the special categories
    /// DIRECTIVE or the residual categories --- they should be counted. 
    /// </summary>
    /// <param name="linearizationId"></param>
    /// <param name="linEntity"></param>
    /// <returns></returns>
    public bool Contains(string linearizationId, ILinearizationConcept linEntity)
    {
        // The scale entities here are foundation concepts, so membership is tested against
        // ontology ancestors and not linearization parents.
        if (LinearizationDescendantsShouldIncludeAdoptedChildrenFunction(linearizationId))
        {
            if (linEntity.IsResidualOther || linEntity.IsResidualUnspecified)
            {
                // A residual ("other" or "unspecified") belongs to the scale when its parent is a
                // scale entity; otherwise the check continues from the parent.
                if (ScaleEntities.Select(e => e.EntityInHostingOntology).Contains(linEntity.Parent.TheConcept))
                {
                    return true;
                }
                else
                {
                    linEntity = linEntity.Parent;
                }

            }
            // With exactly one root, a non-Category entity that equals the root is not itself a
            // member; only its descendants count, matching how the single root is expanded above.
            if (ScaleEntities.Count != 1 || linEntity.TheClassKind == ClassKind.Category)
            {
                if (ScaleEntities.Select(e => e.EntityInHostingOntology).Contains(linEntity.TheConcept)) // Main scale entity action 
                {
                    return true;
                }
            }

            if (linEntity.TheConcept.TraverseAncestors().Intersect(ScaleEntities.Select(e=>e.EntityInHostingOntology)).Any()) // Main scale entity action 
            {
                return true;
            }

            return false;
        }
        else
        {
            // Linearization path: the entity counts when it, or any of its linearization
            // ancestors, is one of the cached linearization scale entities.
            return linEntity.TraverseAncestors().Append(linEntity).Intersect(GetLinearizationScaleEntities(linearizationId).Select(e => e.EntityInHostingLinearization)).Any();
        }
    }

    public string JsonScaleEntityIds => JsonSerializer.Serialize(_rootScaleEntityInfo!.Select(t => t.foundationEntityId));

    public string JsonLinearizationScaleEntityIds(string linearizationId)
    {
        return JsonSerializer.Serialize(GetLinearizationScaleEntities(linearizationId).Select(t=>t.Id));
    }

    public PostcoordinationAxis PcAxis
    {
        get
        {
            // After deserialization only _axisName is set, so the axis is looked up lazily from
            // the ontology and cached.
            if (_pcAxis != null)
            {
                return _pcAxis;
            }
            else if (_axisName != null)
            {
                _pcAxis = _theOntology!.GetPostcoordinationAxis(_axisName);
            }
            else
            {
                throw new RENLAREL.Base.RENLARELException("Serialziation error in PostcoordinationScale");
            }
            return _pcAxis;
        }
    }

	public (string scaleEntityId, string? definition)[] RootScaleEntityInfo
	{
		get
		{
			return _rootScaleEntityInfo!;
		}
		set
		{
			_rootScaleEntityInfo = value;
		}
	}

	/// <summary>
	/// This creates a hash that is used as the key in a dictionary. The reason is that
	/// you can have the same concept in the scale definition but one with a definition and the other not. This methid checks that.
	/// We need it to be protected against the define and not-defined versions.
	/// </summary>
	/// <returns></returns>
	public string GetScaleHash()
	{
		var bld = new StringBuilder();
		// Ids and definitions are concatenated without separators, so different tuple lists can
		// produce the same hash string.
		bld.Append(_axisName);

		foreach(var tuple in _rootScaleEntityInfo!)
		{
			bld.Append(tuple.foundationEntityId);
			if(tuple.definition != null)
			{
				bld.Append(tuple.definition);
			}
		}
		return bld.ToString();

	}
}

public class ScaleEntity(PostcoordinationScale pcScale, IConcept entityInHostingOntology, string? definition)
{
    private readonly string _id = entityInHostingOntology.ConceptID;
    /// <summary>
    /// With no explicit definition, the English "Definition" property of the concept is used, and
    /// null when it is absent.
    /// </summary>
    private readonly string? _definition = definition ?? entityInHostingOntology.GetPropertyValue("Definition", Language.EN)?.TermValue?.Label;
    private readonly IConcept _entityInHostingOntology = entityInHostingOntology;
    private readonly PostcoordinationScale _pcScale = pcScale;

    public IEnumerable<ScaleEntity> Children
    {
        get
        {
            foreach (var c in EntityInHostingOntology.Children)
            {
                yield return new ScaleEntity(this._pcScale, c, null);
            }
        }
    }

    public IEnumerable<IConcept> LinearizationDescendantsInHostingOntology(bool includeAdopted)
    {
        if (EntityInHostingOntology is ILinearizationConcept classInLin)
        {
            if (includeAdopted)
            {
                foreach (var c in classInLin.LinearizationDescendants(includeFoundationDescendants: false))
                {
                    yield return c.Item1;
                }
            }
            else
            {
                foreach (var c in classInLin.TraverseDescendants())
                {
                    yield return c;
                }
            }
        }
        else
        {
            // Only entities taken from a linearization can be expanded; plain foundation scale
            // entities cause this exception.
            throw new RENLAREL.Base.RENLARELException("This works only when EntityInHostingOntology is a ILinearizationConcept!!! ");
        }
    }

    public IEnumerable<ScaleEntity> LinearizationDescendants(bool includeAdopted)
    {
        foreach (var c in LinearizationDescendantsInHostingOntology(includeAdopted))
        {
            yield return new ScaleEntity(this._pcScale, c, null);
        }
    }

    public string? Definition { get { return _definition; } }

    public string Id { get { return _id; } }

    public IConcept EntityInHostingOntology { get { return _entityInHostingOntology; } }

    public ILinearizationConcept EntityInHostingLinearization
    {
        get
        {
            if (EntityInHostingOntology is ILinearizationConcept lClass)
            {
                return lClass;
            }
            else
            {
                throw new RENLAREL.Base.RENLARELException("This scale entity is not initialized with a ILinearizationConcept!");
            }
        }
    }
}
