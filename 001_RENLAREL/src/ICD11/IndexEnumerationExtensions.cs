/*
 * Builds search-index records for an ontology or for one of its linearizations.
 * GetIndexAllIndexInformation turns each term of the chosen properties on each traversable concept
 * into index records. GetAllIndexInformationForLinearization walks the foundation's
 * pseudo-linearization and sends each concept's terms to the block, category, residual or
 * logically defined code they belong to, then adds residual titles.
 * GetAllIndexInformationForLinearizationWithVirtualIndex groups that output per linearization
 * entity and, for title-like records, adds virtual records that join the title with rubrics of
 * eligible post-coordination values. GetEligiblePCScales, GetCombinations and CartesianProduct
 * supply the value sets, axis combinations and rubric combinations for that step, and all records
 * are created through the shared IndexInfoFactory.
 */
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using RENLAREL.NewIndex;
using RENLAREL.PostCoordination;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;

namespace RENLAREL.ICD11;

public static class IndexEnumerationExtensions
{
    /// <summary>
    /// Because this is an iterator, the defaults and the linearization check run only when
    /// enumeration starts, so passing an ILinearization fails at the first MoveNext rather than at
    /// the call.
    /// </summary>
    public static IEnumerable<IndexInfo> GetIndexAllIndexInformation(this IOntology ont, Language lang, IndexInfoFactory indexInfoFactory, string[] propertiesForIndex = null, string[] otherProperties = null)
    {
        if (propertiesForIndex is null)
        {
            propertiesForIndex = IndexAndRelatedExtensions.DefaultPropertiesForIndex;
        }

        if (otherProperties is null)
        {
            otherProperties = _defaultPropertiesToBeUsedOtherThanInIndex;
        }

        if (ont is ILinearization)
        {
            throw new ArgumentException("For linearizations call the function GetIndexAllIndexInformationForLinearization");
        }

        // Index and other properties are treated alike here: both feed the same CreateIndexInfo
        // call, so the split between them only matters in the linearization path.
        var allProperties = propertiesForIndex.Concat(otherProperties).ToArray();

        foreach (var e in ont.TraversableConcepts())
        {
            var terms = e.GetTerms(lang, null, allProperties).ToArray();

            foreach (var d in terms)
            {
                // Each term's property ID is parsed by name as a TermType, so a property whose ID
                // is not a TermType member makes Enum.Parse throw and ends the enumeration.
                var ixs = indexInfoFactory.CreateIndexInfo(d.TermValue.Label, Enum.Parse<TermType>(d.TheProperty.PropertyID), e.URI, e.TraverseAncestors());
                foreach (var i in ixs)
                {
                    yield return i;
                }
            }
        }
    }

    /// <summary>
    /// Empty by default, so unless a caller passes otherProperties, allProperties holds just the
    /// index properties. It is a public mutable static, so changing it changes the default for
    /// every later call of both producers.
    /// </summary>
    public static string[] _defaultPropertiesToBeUsedOtherThanInIndex = new string[0];

    /// <summary>
    /// Records are created with the term's label, type and id, the target entity URI, then the
    /// foundation entity URI, the target's linearization ancestors, X and q flags, a boolean pair
    /// and foundation ancestors. The boolean pair is (true,false) for terms copied onto a residual,
    /// (false,true) for a concept's other terms, and (true,true) for a category's index terms
    /// without residual, for logically defined entries and for residual titles.
    /// </summary>
    public static IEnumerable<IndexInfoLinearization> GetAllIndexInformationForLinearization(this ILinearization lin, Language lang, IndexInfoFactory indexInfoFactory, string[] propertiesForIndex = null, string[] otherProperties = null)
    {
        if (propertiesForIndex is null)
        {
            propertiesForIndex = IndexAndRelatedExtensions.DefaultPropertiesForIndex;
        }

        if (otherProperties is null)
        {
            otherProperties = _defaultPropertiesToBeUsedOtherThanInIndex;
        }

        // Some branches below query only propertiesForIndex and others allProperties, so index and
        // other properties are kept apart here.
        var allProperties = propertiesForIndex.Concat(otherProperties).ToArray();
        var ont = lin.TheOntology;

        //The order of the adition, first block and then category is important, otherwise rubrics become entity types
        foreach (var pe in ont.TraversePseudoLinearization(lin.LinearizationID))
        {
            // Null when the foundation entity has no concept in this linearization; such entities
            // fall through to the logically defined branch or yield nothing.
            var inmms = lin.GetLinearizationConcept(pe.ConceptID);

            // A block, or a concept whose class kind is NotApplicable, that has a residual
            // unspecified: its non-title index terms are also attached to the residual, and all of
            // its terms go to the block itself.
            if (inmms is not null && (inmms.TheClassKind is ClassKind.Block || inmms.TheClassKind is ClassKind.NotApplicable))
            {
                if (inmms.ResidualUnspecified is not null)
                {
                    var terms = inmms.GetTerms(lang, null, propertiesForIndex).ToArray();

                    foreach (var d in terms)
                    {
                        // The title is left out, so records attached to the residual never carry
                        // the block's title.
                        if (d.TheProperty.PropertyID != "Title")
                        {
                            // The X and q flags are derived from whether the residual's code
                            // starts with "X" or "q".
                            var ixs = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, PropertyValueTypeEnum.Real, Enum.Parse<TermType>(d.TheProperty.PropertyID), d.TermValue.Id, inmms.ResidualUnspecified.URI, pe.URI, inmms.ResidualUnspecified.TraverseAncestors().Cast<ILinearizationConcept>(), inmms.ResidualUnspecified.TheCode.StartsWith("X"), inmms.ResidualUnspecified.TheCode.StartsWith("q"), true, false, inmms.TheConcept.TraverseAncestors());
                            foreach (var i in ixs)
                            {
                                yield return i;
                            }
                        }
                    }

                    var terms2 = inmms.GetTerms(lang, null, allProperties).ToArray();

                    foreach (var d in terms2)
                    {
                        // The block's own records also take their X and q flags from the
                        // residual's code, not from the block.
                        var ixs = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, PropertyValueTypeEnum.Real, Enum.Parse<TermType>(d.TheProperty.PropertyID), d.TermValue.Id, inmms.URI, pe.URI, inmms.TraverseAncestors().Cast<ILinearizationConcept>(), inmms.ResidualUnspecified.TheCode.StartsWith("X"), inmms.ResidualUnspecified.TheCode.StartsWith("q"), false, true, inmms.TheConcept.TraverseAncestors());
                        foreach (var i in ixs)
                        {
                            yield return i;
                        }
                    }
                    continue;
                }
                else
                {
                    var terms = inmms.GetTerms(lang, null, allProperties).ToArray();

                    foreach (var d in terms)
                    {
                        // Without a residual, the X and q flags come from IsInXChapter and
                        // IsInICFQualifiers instead of code prefixes.
                        var ixs = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, PropertyValueTypeEnum.Real, Enum.Parse<TermType>(d.TheProperty.PropertyID), d.TermValue.Id, inmms.URI, pe.URI, inmms.TraverseAncestors().Cast<ILinearizationConcept>(), inmms.IsInXChapter(), inmms.IsInICFQualifiers(), false, true, inmms.TheConcept.TraverseAncestors());
                        foreach (var i in ixs)
                        {
                            yield return i;
                        }
                    }
                    continue;
                }

            }
            else if (inmms is not null && inmms.TheClassKind is ClassKind.Category)
            {
                // A category with a residual unspecified has its index-property terms copied onto
                // the residual, then all of its terms, those index terms included, emitted again
                // for the category itself.
                if (inmms.ResidualUnspecified is not null)
                {
                    var usch = inmms.ResidualUnspecified;

                    //Block residuals unspecified,  as TitleOfOtherEntity
                    var blockterms = inmms.GetTerms(lang, null, propertiesForIndex).ToArray();

                    foreach (var d in blockterms)
                    {
                        // The category's title is recorded for the residual as
                        // TermType.TitleOfOtherEntity instead of Title; the continue skips the
                        // generic record below so the title is not emitted twice for the residual.
                        if (d.TheProperty.PropertyID == "Title")
                        {
                            var ixs1 = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, PropertyValueTypeEnum.Real, TermType.TitleOfOtherEntity, d.TermValue.Id, usch.URI, pe.URI, usch.TraverseAncestors().Cast<ILinearizationConcept>(), usch.TheCode.StartsWith("X"), usch.TheCode.StartsWith("q"), true, false, inmms.TheConcept.TraverseAncestors());
                            foreach (var i in ixs1)
                            {
                                yield return i;
                            }
                            continue;
                        }
                        var ixs = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, PropertyValueTypeEnum.Real, Enum.Parse<TermType>(d.TheProperty.PropertyID), d.TermValue.Id, usch.URI, pe.URI, usch.TraverseAncestors().Cast<ILinearizationConcept>(), usch.TheCode.StartsWith("X"), usch.TheCode.StartsWith("q"), true, false, inmms.TheConcept.TraverseAncestors());
                        foreach (var i in ixs)
                        {
                            yield return i;
                        }

                    }

                    var terms = inmms.GetTerms(lang, null, allProperties).ToArray();

                    //Residuals unspecified, as Categories 
                    foreach (var d in terms)
                    {
                        var ixs = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, PropertyValueTypeEnum.Real, Enum.Parse<TermType>(d.TheProperty.PropertyID), d.TermValue.Id, inmms.URI, pe.URI, inmms.TraverseAncestors().Cast<ILinearizationConcept>(), inmms.TheCode.StartsWith("X"), inmms.TheCode.StartsWith("q"), false, true, inmms.TheConcept.TraverseAncestors());
                        foreach (var i in ixs)
                        {
                            yield return i;
                        }
                    }
                    continue;
                }
                else
                {
                    // Without a residual, index-property terms get the pair (true,true) and
                    // other-property terms the pair (false,true), both attached to the category.
                    var terms = inmms.GetTerms(lang, null, propertiesForIndex).ToArray();

                    foreach (var d in terms)
                    {
                        var ixs = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, PropertyValueTypeEnum.Real, Enum.Parse<TermType>(d.TheProperty.PropertyID), d.TermValue.Id, inmms.URI, pe.URI, inmms.TraverseAncestors().Cast<ILinearizationConcept>(), inmms.TheCode.StartsWith("X"), inmms.TheCode.StartsWith("q"), true, true, inmms.TheConcept.TraverseAncestors());
                        foreach (var i in ixs)
                        {
                            yield return i;
                        }
                    }

                    var terms2 = inmms.GetTerms(lang, null, otherProperties).ToArray();

                    foreach (var d in terms2)
                    {
                        var ixs = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, PropertyValueTypeEnum.Real, Enum.Parse<TermType>(d.TheProperty.PropertyID), d.TermValue.Id, inmms.URI, pe.URI, inmms.TraverseAncestors().Cast<ILinearizationConcept>(), inmms.TheCode.StartsWith("X"), inmms.TheCode.StartsWith("q"), false, true, inmms.TheConcept.TraverseAncestors());
                        foreach (var i in ixs)
                        {
                            yield return i;
                        }
                    }
                    continue;
                }
            }
            else if (pe is ILogicallyDefinedConcept lde)
            {
                // When this returns null, the logically defined entity yields no records.
                var codableEntity = pe.GetCodableLinearizationProjectionEntity(lin.LinearizationID);

                if(codableEntity is not null)
                {
                    var pccs = PostcoordinationCodeSet.CreateFromFoundationUri(lin, lde.ConceptID);
                    var pccsContent = pccs.PCCS;
                    var tcs = pccsContent.GetTheCodeString(true);
                    string linUri;
                    var indexEntityType = PropertyValueTypeEnum.UnderShoreLine;

                    // The post-coordinated code string and URI are used only when the code set has
                    // a logical definition and the code really combines parts: it contains "&" or
                    // "/", or, in the ICF linearization, a dot. Otherwise the record points at the
                    // codable entity's own code and URI and keeps type UnderShoreLine.
                    if((pccsContent.ContainsLogicalDefinition && ((tcs.Contains("&") || tcs.Contains("/") || (lin.LinearizationID == "ICF" && tcs.Contains("."))))))
                    {
                        tcs = pccsContent.GetTheCodeString(true);
                        linUri = pccsContent.GetTheURIString(true);
                        indexEntityType = PropertyValueTypeEnum.UnderShoreLineLogicallyDefined;
                    }
                    else
                    {
                        tcs = codableEntity.TheCode;
                        linUri = codableEntity.URI;
                    }

                    if (pccsContent is not null)
                    {
                        // Only index properties are used; the linearization ancestors come from
                        // the codable entity, the final argument uses the logically defined
                        // concept's foundation ancestors, and the X and q flags follow the code
                        // string chosen above.
                        var terms = lde.GetTerms(lang, null, propertiesForIndex).ToArray();

                        foreach (var d in terms)
                        {
                            //Type is "UnderShoreline", which do NOT imply that it is logical definition,
                            //although it surely means that it is an under-shoreLIne concept that is preferentially indexed

                            var ixs = indexInfoFactory.CreateIndexInfoLinearization(d.TermValue.Label, indexEntityType, Enum.Parse<TermType>(d.TheProperty.PropertyID), d.TermValue.Id, linUri, pe.URI, codableEntity.TraverseAncestors().Cast<ILinearizationConcept>(), tcs.StartsWith("X"), tcs.StartsWith("q"), true, true, lde.TraverseAncestors());
                            foreach (var i in ixs)
                            {
                                yield return i;
                            }
                        }
                    }
                }
            }
        }

        //The lacking residuals from the linearization
        foreach (ILinearizationConcept concept in lin.TraversableConcepts())
        {
            // The walk above reaches residuals only through a parent's ResidualUnspecified; this
            // pass gives every residual other or unspecified concept a Title record, with its
            // parent's foundation concept as the second URI. Each such concept needs a parent and
            // a Title value in lang.
            if (concept.IsResidualOther || concept.IsResidualUnspecified)
            {
                // Only the title is used.
                var titleterm = concept.GetPropertyValue("Title", lang).TermValue;
                var ixs = indexInfoFactory.CreateIndexInfoLinearization(titleterm.Label, PropertyValueTypeEnum.Real, TermType.Title, titleterm.Id, concept.URI, concept.Parent.TheConcept.URI, concept.TraverseAncestors().Cast<ILinearizationConcept>(), concept.TheCode.StartsWith("X"), concept.TheCode.StartsWith("q"), true, true, concept.Parent.TheConcept.TraverseAncestors());
                foreach (var i in ixs)
                {
                    yield return i;
                }
            }
        }
    }

    /// <summary>
    /// Non-stemming indexing: get textual information from linarization which will be used by users to access linearization
    /// </summary>
    /// <param name="lin"></param>
    /// <param name="lang"></param>
    /// <param name="indexInfoFactory"></param>
    /// <param name="propertiesForIndex"></param>
    /// <param name="otherProperties"></param>
    /// <returns></returns>
    public static IEnumerable<IIndexInfo> GetAllIndexInformationForLinearizationWithVirtualIndex(this ILinearization lin, Language lang, Func<string, HashSet<string>> normalizer, IndexInfoFactory indexInfoFactory, PostCoordinatedIndexingConfig conf = null, string[] propertiesForIndex = null, string[] otherProperties = null)
    {
        // When the linearization has no index property selector it is assigned GetAllIndexTerms,
        // and it stays set on lin after this call; like the checks below, this happens only once
        // enumeration begins.
        if (lin.IndexPropertyValues is null)
        {
            lin.IndexPropertyValues = IndexAndRelatedExtensions.GetAllIndexTerms;
        }

        // An ontology without post-coordination support is rejected at the first MoveNext, before
        // any record is yielded.
        if (lin.TheOntology is not IPostcoordinationSupportingOntology pcsOnt)
        {
            throw new ArgumentException("The ontology should be a post-coordination supporting ontology");
        }

        conf ??= PostCoordinatedIndexingConfig.GetDefaultConfig(lin.LinearizationID);

        var sharedRepo = indexInfoFactory.SharedIndexRepository;
        // Real records are fully materialized and grouped by the linearization URI they resolve to
        // in the shared repository, so each group holds all records of one linearization entity;
        // every real record is yielded before any virtual one.
        var allixInfos = GetAllIndexInformationForLinearization(lin, lang, indexInfoFactory, propertiesForIndex, otherProperties).GroupBy(i => i.GetLinearizationURI(lin.URI, sharedRepo)).ToDictionary(e => e.Key, group => group.ToList());
        var alluris1 = lin.TraversableConcepts().Select(e => e.URI).ToList();
        var alluris2 = allixInfos.Select(i => i.Key).ToList();

        foreach (var rsltR in allixInfos.Values.SelectMany(e => e))
        {
            yield return rsltR;
        }

        // Virtual entity logic
        foreach (var rslts in allixInfos.Values)
        {
            // Stem labels are tracked per linearization entity: two records of the same entity
            // with matching normalized labels are expanded only once, while the same label on
            // another entity is expanded again.
            var normalizedStemTerms = new List<HashSet<string>>();

            foreach (var ix in rslts.ToArray())
            {
                if (ix.UsedInMedicalCodingSearch(sharedRepo))
                {
                    //defines if the index is a stem and should not be included as a stem again
                    var alreadyPresentAsStem = false;

                    // Only records whose term type is in _propertiesToBeUsedInVirtualIndex and
                    // that are used in medical coding search get virtual records.
                    if (_propertiesToBeUsedInVirtualIndex.Contains(ix.TermType(sharedRepo))
                        && ix.Type(sharedRepo) != PropertyValueTypeEnum.UnderShoreLineLogicallyDefined //Note: we treat underShoreLines (LDE's) and underShoreline logically defined (the LD within them) as separate entities - no stems
                        )
                    {
                        IConcept anchor;
                        // Under-shoreline records take their scales from the foundation anchor,
                        // others from the linearization anchor; a null anchor, including a
                        // linearization anchor that is not IPostcoordinatableLinearizationConcept,
                        // aborts the whole enumeration.
                        if (ix.Type(sharedRepo) == PropertyValueTypeEnum.UnderShoreLine)
                        {
                            anchor = ix.GetFoundationAnchor(lin.TheOntology, sharedRepo);
                        }
                        else
                        {
                            anchor = ix.GetLinearizationAnchor(lin, sharedRepo) as IPostcoordinatableLinearizationConcept;
                        }

                        if (anchor is null)
                        {
                            throw new ArgumentException($"Anchor concept could not be found {ix.FoundationUriNo(sharedRepo)}");
                        }

                        // Distinct axes that have an eligible value set under conf; an anchor with
                        // none gives this record no virtual records.
                        var axes = anchor.GetEligiblePCScales(conf, lin.LinearizationID).Select(c => c.axis).Distinct();

                        if (axes.Any())
                        {
                            // One list of (axis, value) pairs per axis, built by re-running
                            // GetEligiblePCScales and filtering on that axis; these lists are the
                            // input to GetCombinations.
                            var list = axes.Select(axis => GetEligiblePCScales(anchor, conf, lin.LinearizationID).Where(ax => ax.axis == axis).ToList()).ToList();
                            var label = ix.GetLabel(sharedRepo);
                            var current = ix.GetLinearizationAnchor(lin, sharedRepo).URI;

                            var normalizedLabel = normalizer(label);

                            //Check did the stem has been generated already
                            foreach(var n in normalizedStemTerms)
                            {
                                if(n.SequenceEqual(normalizedLabel))
                                {
                                    alreadyPresentAsStem = true;
                                    break;
                                }
                            }

                            if (!alreadyPresentAsStem)
                            {
                                normalizedStemTerms.Add(normalizedLabel);
                            }

                            if (!alreadyPresentAsStem)
                            {
                                List<List<(PostcoordinationAxis axis, ScaleEntity val)>> combinationsR = null;
                                int nm = conf.NumberOfPCAxesThatCanBeCombinedTogether;
                                // Tries the configured number of combined axes first and lowers it
                                // until the combination count fits MaxCombinationPerEntity.
                                // Example: axes with 3 and 1 values and a limit of 4: m = 2 gives
                                // 3+1+3·1 = 7, too many; m = 1 gives 4, which fits. If even m = 1
                                // exceeds the limit, or the configured number is below 1 so
                                // combinationsR stays null, nothing is generated.
                                for (int m = conf.NumberOfPCAxesThatCanBeCombinedTogether; m >= 1; m--)
                                {
                                    combinationsR = GetCombinations(list, m);
                                    if (combinationsR.Count <= conf.MaxCombinationPerEntity)
                                    {
                                        break;
                                    }
                                    nm--;
                                }

                                if (combinationsR is not null && combinationsR.Count <= conf.MaxCombinationPerEntity)
                                {
                                    foreach (var comb in combinationsR)
                                    {
                                        // Values not present in this linearization are dropped; a
                                        // combination left empty yields nothing.
                                        var comb2 = comb.Where(c => lin.GetConcept(c.val.Id) is not null).ToArray();
                                        if (comb2.Any())
                                        {
                                            var rubricConceptsAtTheLevels = new List<IConcept>();

                                            foreach (var ecp in comb2)
                                            {
                                                // Only values that are categories in the
                                                // linearization supply rubric text; other values add
                                                // no level.
                                                if (lin.GetLinearizationConcept(ecp.val.Id).TheClassKind is ClassKind.Category)
                                                {
                                                    rubricConceptsAtTheLevels.Add(ecp.val.EntityInHostingOntology);
                                                }
                                            }

                                            var rubricsPerLevel = new List<List<IPropertyValue>>();
                                            // Declared outside the level loop, so a token set
                                            // accepted on one level is rejected on every later
                                            // level of the same combination.
                                            var rubicsAlreadyAddedlist = new List<HashSet<string>>();

                                            //for each level add all the different local list rubrics - we need all the possible informations 
                                            foreach (var rubC in rubricConceptsAtTheLevels)
                                            {
                                                var rubricsPerLevelConcrete = new List<IPropertyValue>();

                                                // Residual unspecified values contribute all their
                                                // index terms, other values all terms from GetTerms
                                                // with no property list.
                                                var rubricTerms = ((ILinearizationConcept)rubC).IsResidualUnspecified ? ((ILinearizationConcept)rubC).GetAllIndexTerms(lang) : rubC.GetTerms(lang, null, null);

                                                // Terms with fewer tokens are considered first;
                                                // among terms with identical token sets the first in
                                                // original order wins, as OrderBy is stable.
                                                var linearTermValueSorted = rubricTerms.Select(pv => (pv, normalizer(pv.TermValue.Label))).OrderBy(p => p.Item2.Count).ToList();

                                                foreach (var rubric in linearTermValueSorted)
                                                {
                                                    var alreadyAdded = false;
                                                    // A term is kept only if it adds a token missing
                                                    // from the title's normalized tokens and its set
                                                    // differs from every set kept so far. Example: title
                                                    // tokens {acute, fracture}: {fracture} is skipped,
                                                    // {open, fracture} is kept.
                                                    if (rubric.Item2.Except(normalizedLabel).Any())
                                                    {
                                                        foreach (var alreadyAddedSubhash in rubicsAlreadyAddedlist)
                                                        {
                                                            if (alreadyAddedSubhash.SetEquals(
                                                                rubric.Item2
                                                                ))
                                                            {
                                                                alreadyAdded = true;
                                                                break;
                                                            }
                                                        }
                                                        if (!alreadyAdded)
                                                        {
                                                            rubicsAlreadyAddedlist.Add(rubric.Item2);
                                                            rubricsPerLevelConcrete.Add(rubric.pv);
                                                        }
                                                    }
                                                }
                                                // Levels with no new term are dropped rather than
                                                // kept empty, because an empty level would make the
                                                // Cartesian product empty.
                                                if (rubricsPerLevelConcrete.Any())
                                                {
                                                    rubricsPerLevel.Add(rubricsPerLevelConcrete);
                                                }
                                            }

                                            // Each result picks one rubric term per remaining
                                            // level; with no levels the product is a single empty
                                            // sequence, which the Any check discards.
                                            var result = CartesianProduct(rubricsPerLevel).ToArray();

                                            foreach (var tokensseq in result)
                                            {
                                                if (tokensseq.Any())
                                                {
                                                    // Each virtual record is derived from the real
                                                    // record ix plus the chosen rubric terms.
                                                    var le = indexInfoFactory.CreateIndexVirtual(ix, tokensseq);
                                                    yield return le;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Yields the post-coordination values an entity may be expanded with under conf. Scales come
    /// from the linearization concept when pe is one, otherwise from the foundation concept, which
    /// then needs an explicit linearizationId; axes without an ExpandedAxes entry are never
    /// expanded.
    /// </summary>
    public static IEnumerable<(PostcoordinationAxis axis, ScaleEntity val)> GetEligiblePCScales(this IConcept pe, PostCoordinatedIndexingConfig conf, string linearizationId = null)
    {
        IEnumerable<PostcoordinationScale> scales;
        IPostcoordinatableLinearizationConcept linConcept;

        IEnumerable<string> mandatoryAxes = null;

        if (pe is IPostcoordinatableLinearizationConcept plc)
        {
            scales = plc.GetAllPostcoordinationScales();
            // For a linearization concept, an explicit linearizationId takes precedence over the
            // concept's own linearization.
            linearizationId ??= plc.TheLinearization.LinearizationID;
            linConcept = plc;
        }
        else if (pe is IPostcoordinatableConcept pc)
        {
            scales = pc.GetAllPostcoordinationScales();
            if (linearizationId is null)
            {
                throw new ArgumentException("linearizationId must be provided if pe is not IPostcoordinatableLinearizationConcept");
            }

            linConcept = null;

        }
        else
        {
            throw new ArgumentException("pe can only be IPostcoordinatableLinearizationConcept or IPostcoordinatableConcept");
        }

        foreach (var scale in scales)
        {
            // SingleOrDefault throws if two ExpandedAxes entries share this axis name.
            var expaxes = conf.ExpandedAxes.Where(a => a.AxisName == scale.PcAxis.AxisName).SingleOrDefault();

            if (expaxes is not null)
            {
                // The mandatory-axes restriction applies only to linearization concepts; for a
                // foundation concept every configured axis passes. Required axis names are fetched
                // once, for the first axis that needs them.
                if (expaxes.ExpandOnlyMandatory && linConcept is not null)
                {
                    if (mandatoryAxes is null)
                    {
                        mandatoryAxes = linConcept.GetRequiredAxes().Select(a => a.AxisName);
                    }
                    if (!mandatoryAxes.Contains(expaxes.AxisName))
                    {
                        continue; //since we do not analyze expansion if it is not mandatory!
                    }
                }
                if (scale.DescendantLinearizationScaleEntities(linearizationId).Any())
                {
                    // In scope needs both a non-null ScopeURIs and a positive IsInScope check.
                    // Taking one more than the limit is enough to tell whether the value set is
                    // too large without enumerating all of it.
                    var isInScope = linConcept is not null ? (expaxes.ScopeURIs is not null && expaxes.IsInScope(linConcept)) : (expaxes.ScopeURIs is not null && expaxes.IsInScope((ILinearizableConcept)pe, linearizationId));                    var scales2 = isInScope ? scale.DescendantLinearizationScaleEntities(linearizationId).Take(expaxes.MaxValueSetSizeInScope + 1).ToList() :
                                    scale.DescendantLinearizationScaleEntities(linearizationId).Take(expaxes.MaxValueSetSize + 1).ToList();

                    // An oversized value set drops the whole axis instead of truncating it.
                    // Example: MaxValueSetSize 10 and 25 descendants: Take(11) returns 11, 11 >
                    // 10, so nothing is yielded for this scale.
                    if (scales2.Count() <= (isInScope ? expaxes.MaxValueSetSizeInScope : expaxes.MaxValueSetSize))
                    {
                        foreach (var scale2 in scales2)
                        {
                            yield return (scale.PcAxis, scale2);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Enumerates every choice of at most one element per sublist by mixed-radix counting, where
    /// each sublist has one extra digit meaning "none"; choices longer than
    /// numberOfPCAxesThatCanBeCombinedTogether and the all-none choice are discarded, and the first
    /// sublist varies fastest.
    /// </summary>
    public static List<List<T>> GetCombinations<T>(List<List<T>> list, int numberOfPCAxesThatCanBeCombinedTogether)
    {
        // count is the product of (size + 1) over all sublists; an empty list gives 1 and returns
        // no combinations.
        int count = 1;
        foreach (var sublist in list)
        {
            int lengthPlusEmptyElement = sublist.Count() + 1;
            count *= lengthPlusEmptyElement;
        }

        var results = new List<List<T>>();

        for (int i = 0; i < count; i++)
        {
            var subresult = new List<T>();

            var remainder = i;
            for (int j = 0; j < list.Count(); j++)
            {
                int lengthPlusEmptyElement = list[j].Count() + 1;
                // Example with [a1,a2], [b1] and a limit of 1: count is 3·2 = 6; i = 3 gives
                // digits 0 and 1, i.e. a1 and none, so [a1]; i = 0 gives a1 then b1, over the
                // limit, so it is cleared; the results are [b1], [a1], [a2].
                int divider = remainder % lengthPlusEmptyElement;
                remainder /= lengthPlusEmptyElement;

                // The last digit value, equal to the sublist's length, means this sublist
                // contributes nothing.
                if (divider != (lengthPlusEmptyElement - 1))
                {
                    if (subresult.Count() < numberOfPCAxesThatCanBeCombinedTogether)
                    {
                        subresult.Add(list[j][divider]);
                    }
                    else
                    {
                        // Clearing empties the over-limit choice so the Any check below drops it.
                        subresult.Clear();
                        break;
                    }
                }
            }

            if (subresult.Any())
            {
                results.Add(subresult);
            }
        }

        return results;
    }

    /// <summary>
    /// Lazily builds every sequence that takes one item from each input in order; zero inputs give
    /// one empty sequence, and any empty input makes the whole product empty.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> CartesianProduct<T>(IEnumerable<IEnumerable<T>> sequences)
    {
        IEnumerable<IEnumerable<T>> seed = [Enumerable.Empty<T>()]; //normalize the startin value!
        return sequences.Aggregate(seed, (accumulator, sequence) =>
            from accseq in accumulator
            from item in sequence
            select accseq.Concat([item]));
    }

    /// <summary>
    /// Term types eligible for virtual records; it is public and mutable, so adding a type here
    /// widens virtual indexing for every caller.
    /// </summary>
    public static HashSet<TermType> _propertiesToBeUsedInVirtualIndex = new()
    {
        TermType.Title,
        TermType.TitleOfOtherEntity,
        TermType.FullySpecifiedName,
    };
}
