/*
 * Parses postcoordination expressions into a tree of sets and renders, simplifies and compares
 * them. Each set holds a stem id and a map from simplified axis names to child sets. The static
 * Create methods normalise delimiters and choose a concept lookup, then CreateFromCodeOrUri splits
 * the string and attaches values through AddFlatValueFromOnlyId and AddValue, which pick an axis
 * with GetAxisForScaleValue and apply that axis's multi-value rule. Every string, label and HTML
 * output walks GetAllEntitiesCore, whose first entry is the stem. Simplification replaces a stem
 * plus values that match a logical definition with the defined concept, and results are cached per
 * instance in fields that nothing in this class resets.
 */
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.InMemory;
using RENLAREL.LinearizationsNS;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace RENLAREL.PostCoordination;

public class PostcoordinationCodeSet
{
    /// <summary>
    /// Separator between a stem and its X-chapter extension codes in non-ICF expressions;
    /// GetAmpersandDelims chooses between this array and the ICF one.
    /// </summary>
    public static readonly char[] defaultAmpersandDelims = new[] { '&' };
    /// <summary>
    /// ICF joins qualifiers with '|'; CreateFromCode turns ICF dots into '|' so that a code such as
    /// "a.b" splits into stem "a" and qualifier "b".
    /// </summary>
    public static readonly char[] defaultICFAmpersandDelims = new[] { '|' };

    /// <summary>
    /// The linearization every lookup goes through. The parameterless constructor leaves it null
    /// until SetLinearization assigns it, and TheLinearization, TheOntology, Stem and the output
    /// methods all dereference it.
    /// </summary>
    private ILinearization? _theLin;

    /// <summary>
    /// Only CreateFromCodeOrUri uses this constructor, and it sets stemId afterwards once the stem
    /// part has been resolved.
    /// </summary>
    private PostcoordinationCodeSet(ILinearization lin, PCCSSourceEnum pccsSource)
    {
        _theLin = lin;
        PCCSSource = pccsSource;
    }
    /// <summary>
    /// The given map is stored by reference, not copied, so AddValue calls on the new set change
    /// the caller's lists too. A null map keeps the empty dictionary from the field initializer.
    /// </summary>
    private PostcoordinationCodeSet(ILinearization lin, string stemId, Dictionary<string, List<PostcoordinationCodeSet>>? axisToValueIds, PCCSSourceEnum pccsSource)
    {
        _theLin = lin;
        this.stemId = stemId;
        PCCSSource = pccsSource;
        if (axisToValueIds != null)
        {
            this.axisToValueIds = axisToValueIds;
        }
    }
    /// <summary>
    /// Builds a bare stem with no values. stemId must be a ConceptID that the linearization or its
    /// ontology can resolve, or Stem and StemFoundationEntity fail on first use.
    /// </summary>
    public PostcoordinationCodeSet(ILinearization lin, string stemId, PCCSSourceEnum pccsSource = PCCSSourceEnum.Foundation)
    {
        _theLin = lin;
        this.stemId = stemId;
        PCCSSource = pccsSource;
    }

    public PostcoordinationCodeSet()
    {
    }

    /// <summary>
    /// Codes use '/' as the slash delimiter and the linearization's code lookup for the stem. Value
    /// parts are resolved later by AddFlatValueFromOnlyCode according to their own form.
    /// </summary>
    public static PostcoordinationCodeSetResult CreateFromCode(ILinearization lin, string code, bool flexibleMode = false)
    {
        if (lin.LinearizationID == "ICF")
        {
            code = code.Replace(".", "|");
        }
        return CreateFromCodeOrUri(lin, code, c => lin.GetLinearizationConceptByCode(c), PCCSSourceEnum.Linearization, '/', flexibleMode);
    }

    /// <summary>
    /// Lengths 30 and 33 check the release prefix; what follows the first 33 characters picks the
    /// lookup.
    /// </summary>
    public static PostcoordinationCodeSetResult CreateFromLinUri(ILinearization lin, string linUri, bool flexibleMode = false)
    {
        // Rejecting short strings here also keeps the Substring(33) calls below from throwing.
        if (linUri.Length < 33 || linUri.Substring(0, 30) != "http://id.who.int/icd/release/")
        {
            return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = "invalid linearization Uri " + linUri };
        }

        // If the text after the prefix starts with '2' or "beta/", the stem is looked up with
        // GetLinearizationConceptByLinUri; any other text goes to
        // GetLinearizationConceptByVersionlessLinUri.
        Func<string, IConcept?> getEntityFunction;
        if (linUri.Substring(33).StartsWith('2') || linUri.Substring(33).StartsWith("beta/"))
        {
            getEntityFunction = c => lin.GetLinearizationConceptByLinUri(c);
        }
        else
        {
            getEntityFunction = c => lin.GetLinearizationConceptByVersionlessLinUri(c);
        }

        // URIs contain '/' themselves, so only the spaced " / " counts as a delimiter and is
        // turned into '@'. The spaces around " & " are dropped so that splitting yields bare URIs.
        // Example: "U1 / U2 & U3" becomes "U1@U2&U3", which falls into the mixed branch of
        // CreateFromCodeOrUri.
        linUri = linUri.Replace(" / ", "@").Replace(" & ", "&");
        if (lin.LinearizationID == "ICF")
        {
            // For ICF, the spaced qualifier separator becomes '|', the ICF ampersand delimiter.
            linUri = linUri.Replace(" . ", "|");
        }
        return CreateFromCodeOrUri(lin, linUri, getEntityFunction, PCCSSourceEnum.Linearization, '@', flexibleMode);
    }

    public static PostcoordinationCodeSetResult CreateFromFoundationUri(ILinearization lin, string foundationUri, bool flexibleMode = false)
    {
        // A string without the entity prefix is still accepted if it starts with "a"; anything
        // else is rejected before any lookup.
        if (foundationUri.Length < 30 || foundationUri.Substring(0, 29) != "http://id.who.int/icd/entity/")
        {
            if (!foundationUri.StartsWith("a"))
            {
                return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = "invalid foundation Uri " + foundationUri };
            }
        }

        // The stem and inner stems resolve to ontology concepts rather than linearization
        // entities, which is why these sets are marked with the Foundation source.
        Func<string, IConcept?> getEntityFunction = c => lin.TheOntology.GetConcept(c);

        foundationUri = foundationUri.Replace(" / ", "@").Replace(" & ", "&");
        if (lin.LinearizationID == "ICF")
        {
            foundationUri = foundationUri.Replace(" . ", "|");
        }
        return CreateFromCodeOrUri(lin, foundationUri, getEntityFunction, PCCSSourceEnum.Foundation, '@', flexibleMode);
    }

    private static char[] GetAmpersandDelims(ILinearization lin)
    {
        if (lin.LinearizationID == "ICF")
            return defaultICFAmpersandDelims;
        return defaultAmpersandDelims;
    }

    /// <summary>
    /// Handles four shapes: a lone stem, a stem with slash values, a stem with ampersand values,
    /// and a mixed form where each slash part may carry its own ampersand values. Structural
    /// problems (unknown stem, an X-chapter code in a slash position, a non-X code after an
    /// ampersand) return at once with PCCS null. Value-level problems collected by the AddFlatValue
    /// methods are returned with the partially built set and Error true.
    /// </summary>
    private static PostcoordinationCodeSetResult CreateFromCodeOrUri(ILinearization lin, string codeOrUri, Func<string, IConcept?> getEntityFunction, PCCSSourceEnum pccsSource, char slashDelim = '/', bool flexibleMode = false)
    {
        // Trimming first stops surrounding spaces from reaching the lookup functions or becoming
        // part of the first or last split part.
        codeOrUri = codeOrUri.Trim();
        var pccs = new PostcoordinationCodeSet(lin, pccsSource);
        var errors = new List<string>();

        // With no delimiter of either kind, the whole string is the stem and the set has no
        // values.
        if (!codeOrUri.Contains(slashDelim) && codeOrUri.IndexOfAny(GetAmpersandDelims(lin)) < 0)
        {
            var stem = getEntityFunction(codeOrUri);
            if (stem == null)
            {
                return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = codeOrUri + " does not exist" };
            }
            pccs.stemId = stem.ConceptID;
        }
        else if (codeOrUri.Contains(slashDelim) && codeOrUri.IndexOfAny(GetAmpersandDelims(lin)) < 0)
        {
            var parts = codeOrUri.Split(slashDelim, StringSplitOptions.None);
            var stemCode = parts[0];
            var stem = getEntityFunction(stemCode);
            if (stem == null)
            {
                return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = stemCode + " does not exist" };
            }
            pccs.stemId = stem.ConceptID;

            foreach (var part in parts.Skip(1))
            {
                // X-chapter codes and ICF qualifiers may only follow an ampersand, so finding one
                // after a slash aborts the whole parse.
                if (IsInXChapterOrQualifiers(lin, part))
                {
                    return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = "Not valid code after / " };
                }
                // The value is resolved through GetFromCodeOrUri, by its own form as a code or a
                // recognised URI, rather than through getEntityFunction.
                pccs.AddFlatValueFromOnlyCode(part, errors, flexibleMode);
            }
        }
        else if (codeOrUri.IndexOfAny(GetAmpersandDelims(lin)) >= 0 && !codeOrUri.Contains(slashDelim))
        {
            // Every part after the first is a value, and each one must be an X-chapter or ICF
            // qualifier concept.
            var parts = codeOrUri.Split(GetAmpersandDelims(lin));
            var stemCode = parts[0];
            var stem = getEntityFunction(stemCode);
            if (stem == null)
            {
                return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = stemCode + " does not exist" };
            }
            pccs.stemId = stem.ConceptID;

            foreach (var part in parts.Skip(1))
            {
                // GetFromCodeOrUri returns null for a part it cannot resolve, and such a part
                // counts as not X-chapter, so it is rejected here with the generic message.
                if (!IsInXChapterOrQualifiers(lin, part))
                {
                    return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = "Invalid code after " + string.Join(" or ", GetAmpersandDelims(lin)) };
                }
                pccs.AddFlatValueFromOnlyCode(part, errors, flexibleMode);
            }
        }
        else
        {
            // Mixed form. Example: "A&X1/B&X2" splits into "A&X1" and "B&X2". The first part sets
            // stem A and hangs X1 on A; the second adds B as a flat value of A and hangs X2 on the
            // node whose stem is B.
            var slashParts = codeOrUri.Split(slashDelim, StringSplitOptions.None);
            var isFirst = true;
            foreach (var slashPart in slashParts)
            {
                // The whole slash part, ampersand suffix included, is tested. Only a part that
                // resolves as a whole to an X-chapter or qualifier concept aborts here.
                if (IsInXChapterOrQualifiers(lin, slashPart))
                {
                    var message = "Not valid code after / ";
                    return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = message };
                }

                if (slashPart.IndexOfAny(GetAmpersandDelims(lin)) >= 0)
                {
                    var ampersandParts = slashPart.Split(GetAmpersandDelims(lin));
                    var innerStemCode = ampersandParts[0];
                    var innerStem = getEntityFunction(innerStemCode);
                    if (innerStem == null)
                    {
                        var message = $"Inner stem {innerStemCode} could not be found in the linearization {lin.LinearizationID}. ";
                        return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = message };
                    }

                    // The first slash part becomes the overall stem and later parts become flat
                    // values. This creates the node that AddValue below later finds by
                    // innerStem.ConceptID.
                    if (isFirst)
                        pccs.stemId = innerStem.ConceptID;
                    else
                        pccs.AddFlatValueFromOnlyId(innerStem.ConceptID, errors, flexibleMode);

                    foreach (var valueCode in ampersandParts.Skip(1))
                    {
                        if (!IsInXChapterOrQualifiers(lin, valueCode))
                        {
                            var message = "Not valid code after " + string.Join(" or ", GetAmpersandDelims(lin));
                            return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = message };
                        }

                        var valueConcept = getEntityFunction(valueCode);
                        if (valueConcept == null)
                        {
                            var message = $"Inner value {valueCode} could not be found in the linearization {lin.LinearizationID}.";
                            Log.Error(message);
                            return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = message };
                        }

                        // The axis is chosen against the inner stem, not the overall stem.
                        // AddValue(string, ...) then finds the target node through
                        // GetInnerPostcoordinationCodeSet. If AddFlatValueFromOnlyId recorded an
                        // error instead of creating that node, AddValue only logs the miss.
                        var axis = pccs.GetAxisForScaleValue(innerStem, valueConcept, flexibleMode);
                        if (axis != null)
                        {
                            pccs.AddValue(innerStem.ConceptID, axis, valueConcept.ConceptID);
                        }
                        else if (flexibleMode)
                        {
                            // In flexible mode a value with no matching scale is still kept, under
                            // the catch-all axis.
                            pccs.AddValue(innerStem.ConceptID, PostcoordinationAxis.OtherPostcoordinationAxis, valueConcept.ConceptID);
                        }
                        else
                        {
                            errors.Add("the entity " + valueCode + " does not exist in any valueset for the entity " + innerStemCode);
                        }
                    }
                }
                else
                {
                    var concept = getEntityFunction(slashPart);
                    if (concept == null)
                    {
                        return new PostcoordinationCodeSetResult { PCCS = null, Error = true, ErrorMessage = "Code " + slashPart + " does not exist" };
                    }

                    if (isFirst)
                        pccs.stemId = concept.ConceptID;
                    else
                        pccs.AddFlatValueFromOnlyId(concept.ConceptID, errors, flexibleMode);
                }
                // Cleared after every part, so only the first slash part can set the stem.
                isFirst = false;
            }
        }

        // Error is true exactly when at least one value-level error was collected; the messages
        // are joined with " ; ".
        return new PostcoordinationCodeSetResult { PCCS = pccs, Error = errors.Any(), ErrorMessage = string.Join(" ; ", errors) };
    }

    /// <summary>
    /// Parts are resolved by their own form. An unresolvable part returns false, so it passes
    /// slash-position checks and fails ampersand-position checks.
    /// </summary>
    private static bool IsInXChapterOrQualifiers(ILinearization lin, string codePart)
    {
        var concept = GetFromCodeOrUri(lin, codePart);
        return concept != null && (concept.IsInXChapter() || concept.IsInICFQualifiers());
    }

    /// <summary>
    /// Returns the live dictionary, so changes callers make go straight into this set's tree.
    /// Because the property is public, JSON serialisation also picks it up.
    /// </summary>
    public Dictionary<string, List<PostcoordinationCodeSet>> AxisToValueIds
    {
        get
        {
            return axisToValueIds;
        }
    }

    /// <summary>
    /// Decided only by the first letter of the codable stem's code; a stem whose code is null
    /// counts as non-X.
    /// </summary>
    private bool IsFromXChapter
    {
        get
        {
            if (CodableStem.TheCode != null && CodableStem.TheCode.StartsWith("X"))
                return true;
            return false;
        }
    }

    /// <summary>
    /// Runs the same traversal as GetAllEntities, typed as IConcept; GetLabel,
    /// GetTheFoundationURIString and AreAllEntitiesInTheLinearization use it.
    /// </summary>
    public IEnumerable<IConcept> GetAllFoundationEntities(bool checkForFoundationSimplification = false)
    {
        return GetAllEntitiesCore<IConcept>();
    }

    public IEnumerable<IPostcoordinatableLinearizationConcept> GetAllEntities()
    {
        return GetAllEntitiesCore<IPostcoordinatableLinearizationConcept>();
    }

    /// <summary>
    /// Set by GetAllEntitiesCore; ContainsLogicalDefinition triggers a run first when no run has
    /// happened yet, because _containsLogicalDefinition is only filled during one.
    /// </summary>
    bool _getAllEntitiesRun = false;
    bool _containsLogicalDefinition = false;
    /// <summary>
    /// Set only on sets built by simplification. It makes GetAllEntitiesCore drop definition values
    /// that a nested value already covers through its ancestry.
    /// </summary>
    bool _isReallySimplified = false;

    /// <summary>
    /// Output order matters, because callers treat index 0 as the stem and use Skip(1) for the
    /// rest. The order is: the stem; for foundation-only stems, the values implied by logical
    /// definitions and the re-parsed X-chapter values; then own X-chapter values, re-parsed non-X
    /// values and own non-X values. Recursion into children repeats this order at each level.
    /// </summary>
    private IEnumerable<T> GetAllEntitiesCore<T>() where T : IConcept
    {
        _getAllEntitiesRun = true;
        // T decides whether definition-implied values are emitted as codable linearization
        // projections or not at all. For IConcept, the re-parsed foundation stem is emitted
        // instead.
        var resultAsLinearizationConcepts = typeof(T) == typeof(IPostcoordinatableLinearizationConcept);
        List<T> result = [];
        var isFromFoundationSource = false;
        PostcoordinationCodeSetResult? foundationBasedResult = null;
        // Direct children are snapshotted once, so every pass below sees the same list.
        List<PostcoordinationCodeSet> pccsesToLookAt = PCValues.ToList();
        // A stem present in the linearization contributes its codable form. Otherwise the stem
        // exists only in the foundation and its meaning is rebuilt from logical definitions.
        if (TheLinearization.GetLinearizationConcept(stemId) != null)
            result.Add((T)CodableStem);
        else
        {
            isFromFoundationSource = true;
            // Re-parses the stem id as a foundation expression. On failure the codable stem is
            // added so the output still starts with a stem.
            foundationBasedResult = CreateFromFoundationUri(TheLinearization, stemId, false);
            if (foundationBasedResult.Error)
                result.Add((T)CodableStem);

            // Collects property values from the logical definitions of the stem and its
            // pseudo-linearization ancestors, up to the entity the stem projects onto in this
            // linearization.
            List<PropertyValuePair> allNecessaryPropertyValuePair = new List<PropertyValuePair>();
            if (StemFoundationEntity != null)
            {
                var parent = (ILogicallyDefinedConcept)StemFoundationEntity;

                var projectionEntity = StemFoundationEntity.GetLinearizationProjectionEntity(TheLinearization.LinearizationID);
                // Nearer concepts are visited first and each axis name is accepted once, so a
                // closer definition's value for an axis shadows values further up.
                var forbiddenPCAxisNames = new HashSet<string>();

                // Climbs through pseudo-linearization parents based on foundation parents until
                // reaching the projection entity.
                while (parent.ConceptID != projectionEntity.ConceptID)
                {
                    if (parent.TheLogicalDefinition != null)
                    {

                        // A definition counts only when it has no precoordinated parent, or when
                        // that parent is the concept's linearization parent or one of its
                        // pseudo-linearization ancestors.
                        if (parent.TheLogicalDefinition.PrecoordinatedParent == null || (parent.TheLogicalDefinition.PrecoordinatedParent != null
                        && (((ILinearizableConcept)parent).LinParent(TheLinearization.LinearizationID) == parent.TheLogicalDefinition.PrecoordinatedParent
                        || ((ILinearizableConcept)parent).PseudoLinearizationAncestors(TheLinearization.LinearizationID, PseudoLinearizationTypeEnum.BasedOnFoundationParents).Contains(parent.TheLogicalDefinition.PrecoordinatedParent))))
                        {
                            foreach (var propertyValue in


                            parent.TheLogicalDefinition.AllPropertyValuePairs)

                            // here we only add the ones that are not redundant according to the newly defined hierarchy rules
                            {
                                // Values equal to or beneath the projection entity are already
                                // expressed by the projected stem, so they are skipped.
                                if (propertyValue.Value != projectionEntity.TheConcept && !propertyValue.Value.AncestorsDistinct().Contains(projectionEntity.TheConcept) && !forbiddenPCAxisNames.Contains(propertyValue.Property.AxisName))
                                {
                                    forbiddenPCAxisNames.Add(propertyValue.Property.AxisName);
                                    allNecessaryPropertyValuePair.Add(propertyValue);
                                }
                            }

                            if (allNecessaryPropertyValuePair.Any())
                            {
                                _containsLogicalDefinition = true;
                            }

                            // Climbing stops once a definition is precoordinated directly on the
                            // projection entity, since anything above it is implied by that
                            // entity.
                            if (parent.TheLogicalDefinition.PrecoordinatedParent != null && parent.TheLogicalDefinition.PrecoordinatedParent.ConceptID == projectionEntity.ConceptID)
                            {
                                break;
                            }
                        }
                    }
                    // Each loop step moves up one pseudo-linearization parent; the loop ends when
                    // that parent's ConceptID equals the projection entity's.
                    parent = (ILogicallyDefinedConcept)((ILinearizableConcept)parent).PseudoLinearizationParent(TheLinearization.LinearizationID, PseudoLinearizationTypeEnum.BasedOnFoundationParents);
                }
            }
            else
            {
                result.Add((T)CodableStem);
            }
            if (resultAsLinearizationConcepts)
            {
                // With Error set there is no re-read set: the stem was added above.
                if (!foundationBasedResult.Error)
                    result.Add((T)foundationBasedResult.PCCS.CodableStem);
                foreach (var pv in allNecessaryPropertyValuePair)
                {
                    bool shouldBeSkipped = false;
                    // On simplified sets, a definition value that is an ancestor of some nested
                    // value's foundation stem is skipped, because the nested value is more
                    // specific.
                    if (_isReallySimplified)
                    {
                        foreach (var nestedPccs in pccsesToLookAt)
                        {
                            if (nestedPccs.StemFoundationEntity.AncestorsDistinct().Contains(pv.Value))
                            {
                                shouldBeSkipped = true;
                                break;
                            }
                        }
                    }
                    if (!shouldBeSkipped)
                    {
                        // Each definition value is replaced by its codable projection in this
                        // linearization; values without one are dropped.
                        var castedPV = (IPostcoordinatableLinearizationConcept?)pv.Value.GetCodableLinearizationProjectionEntity(TheLinearization, false);
                        if (castedPV != null)
                            result.Add((T)castedPV);
                    }
                }
            }
            else if (!foundationBasedResult.Error)
                result.Add((T)foundationBasedResult.PCCS.StemFoundationEntity);

            // X-chapter values of the re-parsed set, leaving out any entity already emitted as a
            // definition value.
            foreach (var kv in foundationBasedResult.PCCS?.PCValues.Where(p => p.IsFromXChapter) ?? [])
            {
                foreach (var entity in kv.GetAllEntitiesCore<T>())
                {
                    if (!allNecessaryPropertyValuePair.Any(pv => pv.Value.ConceptID == entity.ConceptID))
                        result.Add(entity);
                }
            }
        }
        // Own X-chapter children come before non-X ones, which places '&' parts ahead of '/' parts
        // in the code and URI strings.
        foreach (var pccs in pccsesToLookAt.Where(p => p.IsFromXChapter))
        {
            foreach (var entity in pccs.GetAllEntitiesCore<T>())
            {
                result.Add(entity);
            }

        }

        // Only foundation-only stems have a re-parsed set; its non-X children are emitted before
        // this set's own non-X children.
        if (isFromFoundationSource)
        {
            foreach (var pccs in foundationBasedResult.PCCS?.PCValues.Where(p => !p.IsFromXChapter) ?? [])
            {
                foreach (var entity in pccs.GetAllEntitiesCore<T>())
                {
                    result.Add(entity);
                }
            }
        }

        foreach (var pccs in pccsesToLookAt.Where(p => !p.IsFromXChapter))
        {
            foreach (var entity in pccs.GetAllEntitiesCore<T>())
            {
                result.Add(entity);
            }
        }

        return result;
    }

    /// <summary>
    /// Re-binds the whole tree recursively; it is needed after the parameterless constructor,
    /// because every lookup goes through the linearization.
    /// </summary>
    public void SetLinearization(ILinearization lin)
    {
        _theLin = lin;
        foreach (var pccs in PCValues)
        {
            pccs.SetLinearization(lin);
        }
    }


    /// <summary>
    /// Lazily built caches for the linearization-based and foundation-based simplifications.
    /// Nothing in this class clears them, so values added after the first simplified call are not
    /// reflected in them.
    /// </summary>
    private PostcoordinationCodeSet? _simplifiedPCCS = null;
    private PostcoordinationCodeSet? _foundationBasedSimplifiedPCCS = null;
    /// <summary>
    /// May return this same instance when nothing could be simplified.
    /// </summary>
    public PostcoordinationCodeSet GetSimplifiedPCCS()
    {
        CreateSimplified();
        return _simplifiedPCCS;
    }
    /// <summary>
    /// Holds a ConceptID, never a code, since every Create path stores the resolved concept's
    /// ConceptID. With the axis map, it is the only state the JSON output carries.
    /// </summary>
    [JsonInclude]
    public string stemId;


    /// <summary>
    /// For foundation-sourced sets, a foundation-based simplification that already exists is reused
    /// instead of being computed again.
    /// </summary>
    private void CreateSimplified()
    {
        if (_simplifiedPCCS == null)
        {
            if (PCCSSource == PCCSSourceEnum.Foundation && _foundationBasedSimplifiedPCCS != null)
            {
                _simplifiedPCCS = _foundationBasedSimplifiedPCCS;
            }
            else
            {
                _simplifiedPCCS = PostcoordinationSimplifyOuter(this);
            }
        }
    }

    /// <summary>
    /// Rebuilds the set from its own foundation URI string so that simplification works on
    /// foundation ids. If that re-parse fails, the error is logged and this set itself serves as
    /// the result.
    /// </summary>
    private void CreateFoundationBasedSimplified()
    {
        if (_foundationBasedSimplifiedPCCS == null)
        {
            if (PCCSSource == PCCSSourceEnum.Foundation && _simplifiedPCCS != null)
            {
                _foundationBasedSimplifiedPCCS = _simplifiedPCCS;
            }

            var foundationUri = GetTheFoundationURIString();

            var foundationSimpleCoded = CreateFromFoundationUri(TheLinearization, foundationUri);

            if (foundationSimpleCoded.Error)
            {
                _foundationBasedSimplifiedPCCS = this;
                Log.Error("Error in creating foundation based simplified PCCS for " + foundationUri);
            }
            else
            {
                _foundationBasedSimplifiedPCCS = PostcoordinationSimplifyOuter(foundationSimpleCoded.PCCS);
            }
        }
    }

    /// <summary>
    /// Simplifies on first use and renders the cached result as a code string.
    /// </summary>
    public string GetSimplifiedCodeString(bool forceTerminal = true)
    {
        CreateSimplified();
        return _simplifiedPCCS.GetTheCodeString(forceTerminal);
    }

    public string GetSimplifiedLinUriString(bool forceTerminal = true)
    {
        CreateSimplified();
        return _simplifiedPCCS.GetTheURIString(forceTerminal);
    }

    public string GetSimplifiedFoundationUriString()
    {
        CreateFoundationBasedSimplified();
        return _foundationBasedSimplifiedPCCS.GetTheFoundationURIString();
    }

    public string GetSimplifiedLabel(Language lang, bool forceTerminal = true)
    {
        CreateSimplified();
        return _simplifiedPCCS.GetLabel(lang, forceTerminal);
    }

    /// <summary>
    /// Separators depend on each entity: '&amp;' before codes starting with X, '.' before ICF codes
    /// starting with q, '/' otherwise. Example: stem A with values X1 and B renders "A&amp;X1/B",
    /// because X-chapter entities come first. With forceTerminal, non-terminal values are replaced
    /// by the code of their terminal entity.
    /// </summary>
    public string GetTheCodeString(bool forceTerminal = true)
    {
        var allEntities = GetAllEntities().ToList();
        string result;
        if (forceTerminal)
            result = TerminalCodableStem.TheCode;
        else
            result = CodableStem.TheCode;

        foreach (var entity in allEntities.Skip(1))
        {
            var code = entity.TheCode;
            if (code.StartsWith("X"))
                result = result + "&" + code;
            else if (TheLinearization.LinearizationID == "ICF" && code.StartsWith("q"))
                result = result + "." + code;

            else if (entity.IsTerminal || forceTerminal == false)
                result = result + "/" + code;
            else result = result + "/" + entity.GetTerminalEntity().Item2.TheCode;
        }
        return result;
    }
    /// <summary>
    /// Uses linearization terms when every entity is in the linearization or
    /// forceLinearizationLabel is set; otherwise uses foundation terms. X-chapter and qualifier
    /// values go in brackets and others follow " / ", giving for example "Stem [Extension] /
    /// Other".
    /// </summary>
    public string GetLabel(Language lang, bool forceTerminal = true, bool forceLinearizationLabel = false)
    {
        if (AreAllEntitiesInTheLinearization || forceLinearizationLabel)
        {

            string result;
            if (forceTerminal)
                result = TerminalCodableStem.GetPreferredTerm(lang);
            else
                result = CodableStem.GetPreferredTerm(lang);

            var allEntities = GetAllEntities().ToList();
            foreach (var entity in allEntities.Skip(1))
            {
                var code = entity.GetTerminalEntity().Item2.GetPreferredTerm(lang);
                if (forceTerminal == false)
                {
                    code = entity.GetPreferredTerm(lang);
                }
                if (entity.IsInXChapter() || entity.IsInICFQualifiers())
                    result = result + " [" + code + "]";
                else
                    result = result + " / " + code;

            }
            return result;
        }
        else
        {

            var allEntities = GetAllFoundationEntities().ToList();
            var result = StemFoundationEntity.GetPreferredTerm(lang);

            foreach (var entity in allEntities.Skip(1))
            {
                var code = entity.GetPreferredTerm(lang);
                if (entity.IsInXChapter() || entity.IsInICFQualifiers())
                    result = result + " [" + code + "]";
                else
                    result = result + " / " + code;
            }
            return result;
        }
    }

    /// <summary>
    /// Computed from the foundation entity list on first read and cached in
    /// _allEntitiesInTheLinearization; a single entity missing from the linearization makes it
    /// false.
    /// </summary>
    [JsonIgnore]
    public bool AreAllEntitiesInTheLinearization
    {
        get
        {
            if (_allEntitiesInTheLinearization == null)
            {
                var result = true;
                foreach (var entity in GetAllFoundationEntities())
                {
                    if (TheLinearization.GetLinearizationConcept(entity.ConceptID) == null)
                        result = false;
                }
                _allEntitiesInTheLinearization = result;
            }

            return (bool)_allEntitiesInTheLinearization;
        }
    }

    /// <summary>
    /// Follows the same choice as GetLabel: the linearization term when every entity is in the
    /// linearization, otherwise the foundation stem's term.
    /// </summary>
    public string GetStemLabel(Language lang, bool forceTerminal = true)
    {
        if (AreAllEntitiesInTheLinearization)
        {
            if (forceTerminal)
                return TerminalCodableStem.GetPreferredTerm(lang);
            else
                return CodableStem.GetPreferredTerm(lang);
        }
        else
            return StemFoundationEntity.GetPreferredTerm(lang);
    }

    /// <summary>
    /// Uses the same separators as GetTheCodeString but with spaces around them, which is the
    /// spaced form CreateFromLinUri turns back into delimiters.
    /// </summary>
    public string GetTheURIString(bool forceTerminal = true, bool withoutMinorVersion = false)
    {
        var allEntities = GetAllEntities().ToList();
        string result;
        if (forceTerminal)
            result = withoutMinorVersion ? (TerminalCodableStem.UriWithoutMinorVersion) : TerminalCodableStem.URI;
        else
            result = withoutMinorVersion ? (CodableStem.UriWithoutMinorVersion) : CodableStem.URI;

        foreach (var entity in allEntities.Skip(1))
        {
            var uri = withoutMinorVersion ? (entity.UriWithoutMinorVersion) : entity.URI;
            if (entity.TheCode.StartsWith("X"))
                result = result + " & " + uri;
            else if (TheLinearization.LinearizationID == "ICF" && entity.TheCode.StartsWith("q"))
                result = result + " . " + uri;

            else if (entity.IsTerminal || forceTerminal == false)
                result = result + " / " + uri;
            else result = result + " / " + (withoutMinorVersion ? (entity.GetTerminalEntity().Item2.UriWithoutMinorVersion) : entity.GetTerminalEntity().Item2.URI);
        }
        return result;
    }

    /// <summary>
    /// Residual entities are written as their parent's concept id, and that parent also decides the
    /// separator: " &amp; " for X-chapter, " . " for ICF qualifiers, " / " otherwise. The result is
    /// the spaced form CreateFromFoundationUri accepts.
    /// </summary>
    public string GetTheFoundationURIString()
    {
        var allEntities = GetAllFoundationEntities().ToList();
        var result = StemFoundationEntity.ConceptID;
        foreach (var entity in allEntities.Skip(1))
        {
            IConcept nameSpaceCheck = entity;


            if (entity is ILinearizationConcept linConceptWithTheResidialStatus && (linConceptWithTheResidialStatus.IsResidualOther || linConceptWithTheResidialStatus.IsResidualUnspecified))
            {
                nameSpaceCheck = linConceptWithTheResidialStatus.Parent.TheConcept;
            }
            else if (entity is not ILinearizationConcept)
            {
                if (entity.IsResidualConcept())
                {
                    // A non-linearization residual concept is mapped through its linearization
                    // entity to that entity's parent.
                    nameSpaceCheck = TheLinearization.GetLinearizationConcept(entity.ConceptID).Parent.TheConcept;
                }
            }

            var uri = nameSpaceCheck.ConceptID;

            if (nameSpaceCheck.IsInXChapter())
                result = result + " & " + uri;
            else if (TheLinearization.LinearizationID == "ICF" && nameSpaceCheck.IsInICFQualifiers())
                result = result + " . " + uri;
            else result = result + " / " + uri;
        }
        return result;
    }
    /// <summary>
    /// Only '&amp;' and '/' separators are produced; ICF qualifiers are rendered after a slash
    /// here. The first entity gets the stem style.
    /// </summary>
    public string HtmlFormatedCodeString(string stemCodeStyle, string xChapterCodeStyle, string otherCodeStyle, string slashStyle, string ampStyle)
    {
        var allEntities = GetAllEntities().ToList();
        var result = $"<span class='{stemCodeStyle}' >{allEntities.First().TheCode}</span>";
        foreach (var entity in allEntities.Skip(1))
        {
            var code = entity.TheCode;
            if (code.StartsWith("X"))
                result = $"{result}<span class='{ampStyle}'>&</span><span class='{xChapterCodeStyle}'>{code}</span>";
            else
            {
                result = $"{result}<span class='{slashStyle}'>/</span><span class='{otherCodeStyle}'>{code}</span>";
            }
        }
        return result;
    }
    /// <summary>
    /// Keys with no matching axis in the ontology are skipped without notice.
    /// </summary>
    public IEnumerable<PostcoordinationAxis> GetAxes()
    {
        foreach (var key in axisToValueIds.Keys)
        {
            var axis = TheOntology.GetPostcoordinationAxisBySimplifiedName(key);
            if (axis != null)
                yield return axis;
        }
    }
    /// <summary>
    /// Adds the value directly to this set's own axis map, not to a nested node.
    /// </summary>
    public void AddFlatValue(PostcoordinationAxis axis, string valueId)
    {
        AddValue(this, axis, valueId);
    }

    /// <summary>
    /// The value must exist in this linearization. Its axis is found against this set's Stem, and
    /// in flexible mode an unmatched value falls back to the catch-all axis.
    /// </summary>
    public void AddFlatValueFromOnlyId(string valueId, List<string> errors, bool flexibleMode)
    {
        var concept = (IPostcoordinatableLinearizationConcept)TheLinearization.GetLinearizationConcept(valueId);
        if (concept == null)
        {
            errors.Add("The id " + valueId + " does not exist in the linearization");
            return;
        }

        var axis = GetAxisForScaleValue(Stem, concept, flexibleMode);
        if (axis != null)
        {
            AddFlatValue(axis, valueId);
        }
        else
        {
            if (flexibleMode)
            {
                AddValue(this, PostcoordinationAxis.OtherPostcoordinationAxis, valueId);
            }
            else
            {
                // The error names the code when there is one, otherwise the ConceptID.
                var errorCode = concept.TheCode != "" ? concept.TheCode : concept.ConceptID;
                errors.Add("the entity " + errorCode + " does not exist in any valueset for the entity " + StemFoundationEntity.ConceptID);
            }
        }
    }

    /// <summary>
    /// Intersects the value's ancestor ids and its own id with each scale's root ids in this
    /// linearization; the first scale that matches gives the axis. Example: value V with ancestors
    /// P and R, and a scale rooted at R, yields that scale's axis. For residual values the parent's
    /// ancestry is used and the residual's own id is added.
    /// </summary>
    public PostcoordinationAxis? GetAxisForScaleValue(IConcept stem, IConcept value, bool flexibleMode = false)
    {
        IEnumerable<string> valueAncestors;
        if (stem is IPostcoordinatableLinearizationConcept linStem && value is IPostcoordinatableLinearizationConcept linStemValue)
        {
            var parentToFindByPC = linStemValue;
            if (linStemValue.IsResidualUnspecified || linStemValue.IsResidualOther)
                parentToFindByPC = (IPostcoordinatableLinearizationConcept)linStemValue.Parent;
            valueAncestors = parentToFindByPC.TheConcept.TraverseAncestors().Select(a => a.ConceptID).Append(parentToFindByPC.ConceptID);
            if (linStemValue.IsResidualUnspecified || linStemValue.IsResidualOther)
            {
                valueAncestors = valueAncestors.Append(value.ConceptID);
            }
            foreach (var scale in linStem.GetAllPostcoordinationScales())
            {
                var allRoots = scale.GetLinearizationScaleEntities(TheLinearization.LinearizationID).Select(r => r.Id);
                if (valueAncestors.Intersect(allRoots).Any())
                {
                    return scale.PcAxis;
                }
            }
        }
        else if (stem is IPostcoordinatableConcept nonLinStem)
        {
            valueAncestors = value.TraverseAncestors().Select(a => a.ConceptID).Append(value.ConceptID);

            foreach (var scale in nonLinStem.GetAllPostcoordinationScales())
            {
                var allRoots = scale.GetLinearizationScaleEntities(TheLinearization.LinearizationID).Select(r => r.Id);
                if (valueAncestors.Intersect(allRoots).Any())
                {
                    return scale.PcAxis;
                }
            }
        }
        else
            return null;

        // Flexible fallback: any X-chapter axis whose first root is not the X-chapter root itself
        // and whose roots contain an ancestor of the value.
        if (flexibleMode)
        {
            foreach (var pcAxis in TheOntology.PostcoordinationAxes)
            {
                if (pcAxis.IsXChapterPCAxis && pcAxis.HierarchyRootIds.FirstOrDefault() != ICD11RelatedExtensions.ICDXChapterId)
                {
                    if (valueAncestors.Intersect(pcAxis.HierarchyRootIds).Any())
                    {
                        return pcAxis;
                    }
                }
            }
        }

        return null;
    }
    /// <summary>
    /// Resolves the part by its own form, then delegates. An unresolved part is both logged and
    /// recorded as an error.
    /// </summary>
    public void AddFlatValueFromOnlyCode(string codeOrUri, List<string> errors, bool flexibleMode)
    {
        var concept = GetFromCodeOrUri(TheLinearization, codeOrUri);
        if (concept == null)
        {
            Log.Error($"The code or uri {codeOrUri} does not exist in the linearization {TheLinearization.LinearizationID}.");

            errors.Add("The code or uri " + codeOrUri + " does not exist in the linearization ");
            return;
        }
        AddFlatValueFromOnlyId(concept.ConceptID, errors, flexibleMode);
    }

    /// <summary>
    /// Strings starting with "http" must match one of three recognised URI forms; any other such
    /// string yields null. Everything else is treated as a linearization code.
    /// </summary>
    private static IConcept? GetFromCodeOrUri(ILinearization lin, string codeOrUri)
    {
        IConcept? result = null;
        if (codeOrUri.StartsWith("http"))
        {
            if (ICD11Helper.IsValidPlainFoundationUri(codeOrUri))
            {
                result = lin.TheOntology.GetConcept(codeOrUri);
            }
            else
            if (ICD11Helper.IsValidPlainLinearizationUriVersioned(codeOrUri))
            {
                result = lin.GetLinearizationConceptByLinUri(codeOrUri);
            }
            else
            if (ICD11Helper.IsValidPlainLinearizationUriVersionless(codeOrUri))
            {
                result = lin.GetLinearizationConceptByVersionlessLinUri(codeOrUri);
            }
        }
        else
        {
            result = lin.GetLinearizationConceptByCode(codeOrUri);
        }

        return result;
    }

    /// <summary>
    /// Targets the nested node whose stemId matches. When no node matches, the value is dropped and
    /// only a log entry records it.
    /// </summary>
    public void AddValue(string stemCodeId, PostcoordinationAxis axis, string valueId)
    {
        var thePoCoordSet = GetInnerPostcoordinationCodeSet(stemCodeId);
        if (thePoCoordSet != null)
        {
            AddValue(thePoCoordSet, axis, valueId);
        }
        else
        {
            Log.Error("Could not find the deeper pccs with the stem code {0}", stemCodeId);
        }
    }

    /// <summary>
    /// If a value of pccs already has innerPccs's stem, innerPccs's axis lists are merged into
    /// pccs's top-level map. Missing keys receive the inner list itself, so the two sets then share
    /// it. innerPccs is then added under the axis found for its stem, or under "associatedWith"
    /// when none is found.
    /// </summary>
    public void AddInnerPostcoordinationCodeSetAsOtherPostcoordination(PostcoordinationCodeSet pccs, PostcoordinationCodeSet innerPccs)
    {
        if (pccs.AxisToValueIds.SelectMany(v1 => v1.Value).Where(p => p.stemId == innerPccs.stemId).FirstOrDefault() != null)
        {
            foreach (var v2 in innerPccs.AxisToValueIds)
            {
                if (pccs.axisToValueIds.ContainsKey(v2.Key))
                {
                    (pccs.axisToValueIds[v2.Key]).AddRange(v2.Value);
                }
                else
                {
                    pccs.axisToValueIds.Add(v2.Key, v2.Value);

                }
            }
        }

        var axis = GetAxisForScaleValue(pccs.Stem, innerPccs.Stem);
        if (axis == null)
        {
            axis = TheOntology.GetPostcoordinationAxisBySimplifiedName("associatedWith");
        }
        if (pccs.AxisToValueIds.ContainsKey(axis.SimplifiedAxisName))
        {
            pccs.AxisToValueIds[axis.SimplifiedAxisName].Add(innerPccs);
        }
        else
        {
            pccs.AxisToValueIds.Add(axis.SimplifiedAxisName, new List<PostcoordinationCodeSet> { innerPccs });
        }
    }
    /// <summary>
    /// A value already present on the axis is ignored. An existing axis goes through the axis's
    /// multi-value rule in AddValueToAxis; a new axis gets a one-element list.
    /// </summary>
    public void AddValue(PostcoordinationCodeSet pccs, PostcoordinationAxis axis, string valueId)
    {
        var axisName = axis.SimplifiedAxisName;
        if (pccs.axisToValueIds != null && pccs.axisToValueIds.ContainsKey(axisName))
        {
            if (pccs.axisToValueIds[axisName].Select(c => c.stemId).Contains(valueId))
            {
                return;
            }
            pccs.AddValueToAxis(pccs, axisName, valueId);
        }
        else
        {
            if (pccs.axisToValueIds == null)
            {
                pccs.axisToValueIds = new Dictionary<string, List<PostcoordinationCodeSet>>();
            }

            var value = new List<PostcoordinationCodeSet>();

            PostcoordinationCodeSet pcs = new PostcoordinationCodeSet(_theLin, valueId, null, pccs.PCCSSource);
            value.Add(pcs);
            pccs.axisToValueIds.Add(axisName, value);
        }
    }

    /// <summary>
    /// Applies the axis's multi-value rule: AllowAlways appends and NotAllowed replaces.
    /// AllowedExceptFromSameBlock appends non-categories, while a category replaces any earlier
    /// value from the same block. For any other setting, "associatedWith" appends and every other
    /// axis replaces.
    /// </summary>
    private void AddValueToAxis(PostcoordinationCodeSet pccs, string axisName, string valueId)
    {
        var axis = TheOntology.GetPostcoordinationAxisBySimplifiedName(axisName);
        if (axis == null)
        {
            Log.Error("The axis {0} could not be found", axisName);
            return;
        }

        if (axis.AllowMultipleValues == PostcoordinationMultiValueTypeEnum.AllowAlways)
        {
            pccs.axisToValueIds[axisName].Add(new PostcoordinationCodeSet(_theLin, valueId, null, pccs.PCCSSource));
        }
        else if (axis.AllowMultipleValues == PostcoordinationMultiValueTypeEnum.NotAllowed)
        {
            pccs.axisToValueIds[axisName].Clear();
            pccs.axisToValueIds[axisName].Add(new PostcoordinationCodeSet(_theLin, valueId, null, pccs.PCCSSource));
        }
        else if (axis.AllowMultipleValues == PostcoordinationMultiValueTypeEnum.AllowedExceptFromSameBlock)
        {
            var valueConcept = TheOntology.GetConcept(valueId);
            if (valueConcept == null)
            {
                Log.Error("The concept {0} referred in post coordination code set could not be found", valueId);
                return;
            }
            var linConcept = TheLinearization.GetLinearizationConcept(valueId);
            if (linConcept == null)
            {
                Log.Error("The concept {0} referred in post coordination code set does not exist in the linearization", valueId);
                return;
            }

            // Only categories are limited to one value per block; other class kinds are appended
            // directly.
            if (linConcept.TheClassKind != ClassKind.Category)
            {
                pccs.axisToValueIds[axisName].Add(new PostcoordinationCodeSet(_theLin, valueId, null, pccs.PCCSSource));
                return;
            }
            else
            {
                // The nearest block ancestor defines the group whose earlier values the new
                // category replaces.
                var block = linConcept.TraverseAncestors().Where(a => ((ILinearizationConcept)a).TheClassKind == ClassKind.Block).FirstOrDefault();
                if (block == null)
                {
                    Log.Error("The concept {0} referred in post coordination code set does not have a block above it", valueId);
                    return;
                }
                var allInBlock = block.TraverseDescendants().Select(c => c.ConceptID);

                // Removes every existing value anywhere under that block before the new value is
                // appended below.
                pccs.axisToValueIds[axisName].RemoveAll(c => allInBlock.Contains(c.stemId));
            }

            pccs.axisToValueIds[axisName].Add(new PostcoordinationCodeSet(_theLin, valueId, null, pccs.PCCSSource));
        }

        else if (axis.SimplifiedAxisName == "associatedWith")
        {
            pccs.axisToValueIds[axisName].Add(new PostcoordinationCodeSet(_theLin, valueId, null, pccs.PCCSSource));
        }
        else
        {
            pccs.axisToValueIds[axisName].Clear();
            pccs.axisToValueIds[axisName].Add(new PostcoordinationCodeSet(_theLin, valueId, null, pccs.PCCSSource));

        }
    }

    /// <summary>
    /// Depth-first search returning the first match; this set is returned when its own stem
    /// matches.
    /// </summary>
    public PostcoordinationCodeSet? GetInnerPostcoordinationCodeSet(string stemCodeId)
    {
        if (stemId == stemCodeId)
        {
            return this;
        }

        foreach (var key in axisToValueIds.Keys)
        {
            foreach (var pcset in axisToValueIds[key])
            {
                var inner = pcset.GetInnerPostcoordinationCodeSet(stemCodeId);
                if (inner != null)
                {
                    return inner;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Looks up stemId as a linearization concept first. Otherwise stemId is a foundation id and
    /// its codable projection in this linearization is used.
    /// </summary>
    [JsonIgnore]
    public IPostcoordinatableLinearizationConcept Stem
    {
        get
        {
            var stem = (IPostcoordinatableLinearizationConcept?)TheLinearization.GetConcept(stemId);
            if (stem != null) { return stem; }

            return (IPostcoordinatableLinearizationConcept)((ILinearizableConcept)TheOntology.GetConcept(stemId)).GetCodableLinearizationProjectionEntity(TheLinearization.LinearizationID, false);
        }
    }

    /// <summary>
    /// Blocks carry no code, so a block stem is represented by its residual unspecified child when
    /// it has one.
    /// </summary>
    [JsonIgnore]
    public IPostcoordinatableLinearizationConcept CodableStem
    {
        get
        {
            if (Stem.TheClassKind == ClassKind.Block && Stem.ResidualUnspecified != null)
            {
                return (IPostcoordinatableLinearizationConcept)Stem.ResidualUnspecified;
            }
            return Stem;
        }
    }

    /// <summary>
    /// A residual foundation concept is replaced by the concept behind its linearization stem's
    /// parent.
    /// </summary>
    [JsonIgnore]
    public IPostcoordinatableConcept StemFoundationEntity
    {
        get {
            var stem = (IPostcoordinatableConcept?)TheLinearization.TheOntology.GetConcept(stemId);
            if (stem.IsResidualConcept())
            {
                stem = (IPostcoordinatableConcept)Stem.Parent.TheConcept;
            }


            return stem; }
    }

    /// <summary>
    /// The terminal entity under the stem, used whenever forceTerminal is set.
    /// </summary>
    [JsonIgnore]
    public IPostcoordinatableLinearizationConcept TerminalCodableStem
    {
        get
        {
            return (IPostcoordinatableLinearizationConcept)Stem.GetTerminalEntity().Item2;
        }
    }

    private PCCSSourceEnum PCCSSource;

    /// <summary>
    /// Each axis list is copied before its items are yielded, so adding to that list during
    /// enumeration does not throw; adding a new axis key would. A null map yields nothing.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<PostcoordinationCodeSet> PCValues
    {
        get
        {
            if (axisToValueIds != null)
            {
                foreach (var key in axisToValueIds.Keys)
                {
                    foreach (var pcs in axisToValueIds[key].ToList())
                    {
                        yield return pcs;
                    }
                }
            }
        }
    }

    [JsonIgnore]
    public ILinearization TheLinearization
    {
        get
        {
            return _theLin;
        }
    }

    [JsonIgnore]
    public IPostcoordinationSupportingOntology TheOntology
    {
        get { return (IPostcoordinationSupportingOntology)_theLin.TheOntology; }
    }

    /// <summary>
    /// Depends on a prior run of GetAllEntitiesCore, which sets the flag as a side effect.
    /// </summary>
    [JsonIgnore]
    public bool ContainsLogicalDefinition
    {
        get
        {
            if (!_getAllEntitiesRun)
                GetAllEntities();
            return _containsLogicalDefinition;
        }
    }

    /// <summary>
    /// Wraps the set with a "pc" data type and uses camelCase names. Only stemId and the axis map
    /// are written, since the other members are either marked JsonIgnore or private fields.
    /// </summary>
    public string ConvertToUrlData()
    {

        return JsonSerializer.Serialize(new AllPostcoordinationData
        {
            dataType = "pc",
            postcoordinationCodeSet = this
        },
        new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            ReferenceHandler = ReferenceHandler.IgnoreCycles
        });
    }

    /// <summary>
    /// Values that hung on definition-matched children and are lost when those children are
    /// consumed. PostcoordinationSimplifyOuter reattaches them to the simplified result.
    /// </summary>
    private List<(string systemId, string axisName, string linkValueId)>? axisToValueIdsRemainderForSimplified;
    private Dictionary<string, List<PostcoordinationCodeSet>> axisToValueIds = new();

    private bool? _allEntitiesInTheLinearization;

    /// <summary>
    /// Tries each logically defined concept registered for this stem. A match needs the stem to be
    /// the definition's precoordinated parent, or a residual child of it, and every definition
    /// value to be covered by a child equal to it or below it. The stem is then replaced by the
    /// defined concept and unused children are kept. Example: stem S with values V1 and V2, where D
    /// is defined as S plus V1, becomes stem D with value V2.
    /// </summary>
    private static PostcoordinationCodeSet PostcoordinationSimplify(PostcoordinationCodeSet pccs, bool initialCall = true)
    {

        if (pccs.axisToValueIds == null || !pccs.axisToValueIds.Any())
        {
            return pccs;
        }

        IEnumerable<ILogicallyDefinedConcept> parentStemsForLogicalDefinition;
        // The definition lookup is keyed by the linearization stem when the foundation stem is in
        // the linearization, and by the foundation entity otherwise.
        if (pccs.TheLinearization.GetLinearizationConcept(pccs.StemFoundationEntity.ConceptID) != null)
            parentStemsForLogicalDefinition = pccs.TheOntology.GetLogicallDefinedConceptsByStem(pccs.Stem);
        else
            parentStemsForLogicalDefinition = pccs.TheOntology.GetLogicallDefinedConceptsByFoundationEntity(pccs.StemFoundationEntity);

        foreach (var logDefConcept in parentStemsForLogicalDefinition)
        {
            // Linearization-sourced sets only accept defined concepts that exist in the
            // linearization.
            if (pccs.PCCSSource != PCCSSourceEnum.Linearization || pccs.TheLinearization.GetLinearizationConcept(logDefConcept.ConceptID) != null)
            {
                // if the stemId in not a logical definition class in its own right, it might just be the parent that is a logical definition.
                bool stemIdMatchesDefinition = pccs.stemId == logDefConcept.TheLogicalDefinition.PrecoordinatedParent.ConceptID;
                if (!stemIdMatchesDefinition)
                {
                    if (pccs.Stem.IsResidualOther || pccs.Stem.IsResidualUnspecified)
                    {
                        if (pccs.Stem.Parent.ConceptID == logDefConcept.TheLogicalDefinition.PrecoordinatedParent.ConceptID)
                        {
                            stemIdMatchesDefinition = true;
                        }
                    }
                }
                bool shouldReduceTheImplicitPostCoordValues = false;
                if (stemIdMatchesDefinition)
                {
                    var rest = pccs.PCValues.Select(c => c.Stem.ConceptID).ToList();
                    shouldReduceTheImplicitPostCoordValues = true;
                    var axisToValueInRemainder = new List<(string systemId, string axisName, string linkValueId)>();

                    foreach (var pair in logDefConcept.TheLogicalDefinition.LogicalDefinitionPropertyValuePairs.Select(v => v.Value))
                    {
                        var foundMatch = false;
                        foreach (var pcset in pccs.PCValues)
                        {
                            var allValuesToOmit = pcset.Stem.AncestorsDistinct().Select(lcc=>lcc.ConceptID);

                            // A child matches when it is the definition value itself or a
                            // descendant of it.
                            if (pcset.Stem.ConceptID == pair.ConceptID || allValuesToOmit.Contains(pair.ConceptID))
                            {
                                    foundMatch = true;
                                    // A descendant child covers the definition value but stays in
                                    // rest with its own values, since it says more than the
                                    // definition.
                                    if (!(pcset.Stem.ConceptID == pair.ConceptID))
                                    {
                                        break;
                                    }
                                    foreach (var postCoord in pcset.axisToValueIds)
                                    {
                                        foreach (var v in postCoord.Value)
                                        {
                                            // An exact match is consumed, so its nested values are
                                            // saved as remainder for PostcoordinationSimplifyOuter
                                            // to reattach.
                                            axisToValueInRemainder.Add((pcset.stemId, postCoord.Key, v.stemId));
                                        }
                                    }
                                    // List.Remove drops only the first occurrence, so a duplicate
                                    // child with the same stem survives into the result.
                                    rest.Remove(pcset.Stem.ConceptID);

                                    break;
                            }
                        }
                        if (!foundMatch)
                        {
                            shouldReduceTheImplicitPostCoordValues = false;
                            break;
                        }
                    }
                    if (shouldReduceTheImplicitPostCoordValues)
                    {


                        var axisToValueIds = new Dictionary<string, List<PostcoordinationCodeSet>>();

                        foreach (var axisName in pccs.axisToValueIds.Keys)
                        {
                            // Only unconsumed children are carried over, and axes left empty are
                            // omitted.
                            var rangeEnum = pccs.axisToValueIds[axisName].Where(p => rest.Contains(p.Stem.ConceptID));
                            if (rangeEnum.Any())
                            {
                                var valueList = new List<PostcoordinationCodeSet>(rangeEnum);
                                axisToValueIds.Add(axisName, valueList);
                            }
                        }
                        var result = new PostcoordinationCodeSet(pccs.TheLinearization, logDefConcept.ConceptID, axisToValueIds, pccs.PCCSSource);
                        result.axisToValueIdsRemainderForSimplified = axisToValueInRemainder;
                        result._isReallySimplified = true;
                        // One more pass lets a second definition build on the first; the recursive
                        // call passes false, so at most two replacements happen.
                        if (initialCall)
                        {
                            return PostcoordinationSimplify(result, false);
                        }
                        return result;
                    }
                }
            }
        }
        return pccs;
    }

    /// <summary>
    /// True only when a direct child has children of its own.
    /// </summary>
    public bool IsDeep()
    {
        foreach (var pccs in PCValues)

        {
            if (pccs.PCValues.Any())
                return true;
        }
        return false;
    }

    /// <summary>
    /// For deep sets, each child is simplified first, keeping one child per stem on each axis; then
    /// the top level is simplified. Afterwards the remainder values are reattached: to a child
    /// whose stem matches the remainder's source stem, otherwise to the result itself.
    /// </summary>
    public static PostcoordinationCodeSet PostcoordinationSimplifyOuter(PostcoordinationCodeSet pccs)
    {
        if (pccs.axisToValueIds == null || !pccs.axisToValueIds.Any())
        {
            return pccs;
        }
        PostcoordinationCodeSet newFirstLevel;
        if (!pccs.IsDeep())
        {
            newFirstLevel = pccs;
        }
        else
        {
            var newAxisToValueIds = new Dictionary<string, List<PostcoordinationCodeSet>>();
            var hasAtLeastOneSimplification = false;
            foreach (var axisKey in pccs.axisToValueIds.Keys)
            {
                var newAxis = new List<PostcoordinationCodeSet>();
                foreach (var pcset in pccs.axisToValueIds[axisKey])
                {
                    // A second child with the same stem on the same axis is dropped before
                    // simplification.
                    if (!newAxis.Where(e => e.stemId == pcset.stemId).Any())
                    {
                        var newPcset = PostcoordinationSimplify(pcset);
                        if (newPcset != pcset)
                            hasAtLeastOneSimplification = true;
                        newAxis.Add(newPcset);
                    }
                }
                newAxisToValueIds.Add(axisKey, newAxis);
            }

            if (hasAtLeastOneSimplification)
            {
                newFirstLevel = new PostcoordinationCodeSet(pccs.TheLinearization, pccs.stemId, newAxisToValueIds, pccs.PCCSSource);
                newFirstLevel._isReallySimplified = true;
            }
            else
                newFirstLevel = pccs;
        }
        var result = PostcoordinationSimplify(newFirstLevel);
        var removedIndices = new List<int>();
        // Remainders exist only when the top-level pass actually replaced the stem.
        if (result != newFirstLevel)
        {
            if (result.axisToValueIdsRemainderForSimplified != null)
            {
                for (var i = 0; i < result.axisToValueIdsRemainderForSimplified.Count; i++)
                {
                    var remainder = result.axisToValueIdsRemainderForSimplified[i];
                    var axis = pccs.TheOntology.GetPostcoordinationAxisBySimplifiedName(remainder.axisName);

                    foreach (var x in result.PCValues)
                    {
                        if (x.stemId == remainder.systemId)
                        {
                            x.AddFlatValue(axis, remainder.linkValueId);
                            removedIndices.Add(i);
                        }
                    }
                }

                foreach (var remainder in result.axisToValueIdsRemainderForSimplified.Where((r1, ix) => !(removedIndices.Contains(ix))).ToList())
                {
                    var axis = pccs.TheOntology.GetPostcoordinationAxisBySimplifiedName(remainder.axisName);
                    result.AddFlatValue(axis, remainder.linkValueId);

                }
            }

        }
        return result;
    }

    /// <summary>
    /// Subsumption test: every slash group of this set must be a flat superset of some slash group
    /// of pccs2. With no values here only the stems are compared; values here with none in pccs2
    /// return false.
    /// </summary>
    public bool IsSupersetOf(PostcoordinationCodeSet pccs2)
    {
        if (!PCValues.Any())
        {
            return Stem.IsSupersetOf(pccs2.Stem);
        }

        if (!pccs2.PCValues.Any())
        {
            return false;
        }
        var mySlashGroups = GetSlashGroups();
        var secondSlashGroups = pccs2.GetSlashGroups();

        foreach (var grp1 in mySlashGroups)
        {
            bool foundSatisfiedGrps = false;
            foreach (var grp2 in secondSlashGroups)
            {
                if (grp1.IsFlatSupersetOf(grp2))
                {
                    foundSatisfiedGrps = true;
                    break;
                }
            }
            if (!foundSatisfiedGrps)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The first group is a copy of the stem with the X-chapter values attached flat in flexible
    /// mode, with errors discarded. Each non-X value becomes a group of its own, unchanged.
    /// </summary>
    private List<PostcoordinationCodeSet> GetSlashGroups()
    {
        var result = new List<PostcoordinationCodeSet>();
        var stem = new PostcoordinationCodeSet(TheLinearization, stemId, PCCSSource);

        result.Add(stem);
        var err = new List<string>();
        foreach (var kv in this.axisToValueIds.Values)
        {
            foreach (var pco in kv)
            {
                if (pco.CodableStem.TheCode.StartsWith("X"))
                {
                    stem.AddFlatValueFromOnlyId(pco.stemId, err, true);
                }
                else
                {
                    result.Add(pco);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The stems must subsume, and every value here must subsume at least one value of pccs2. Extra
    /// values in pccs2 do not prevent a match.
    /// </summary>
    private bool IsFlatSupersetOf(PostcoordinationCodeSet pccs2)
    {
        if (Stem.IsSupersetOf(pccs2.Stem))
        {
            foreach (var pccs in PCValues)
            {
                bool matchedAny = false;
                foreach (var others in pccs2.PCValues)
                {
                    if (pccs.Stem.IsSupersetOf(others.Stem))
                    {
                        matchedAny = true;
                        break;
                    }
                }
                if (!matchedAny)
                {
                    return false;
                }
            }
            return true;
        }
        return false;
    }
}
