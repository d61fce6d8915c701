/*
 * Builds index entries for concept labels by registering each label and its variants in the shared
 * repository and wrapping the returned shared number in an IndexInfo or IndexInfoLinearization.
 * Both public Create methods are lazy iterators, so no entry is registered and no map is updated
 * until the caller enumerates them. The linearization path also records, per term ID, the shared
 * number of the entry made for it in _maptermIdToSharedIxInfoNo. CreateIndexVirtual later reads
 * that map, so virtual entries can only be built after this same factory instance has indexed the
 * terms their property values point to.
 */
using RENLAREL.Base;
using RENLAREL.ICD11;

namespace RENLAREL.NewIndex;
/// <summary>
/// The index info factory creates the <see cref="IndexInfo"/> classes for an index
/// given concepts from an <see cref="RENLAREL.Ontology.Ontology"/>
/// </summary>
/// <remarks>
/// The index is an inverted index that maps word/concept IDs to the concept instances themselves
/// so <see cref="IndexInfo"/> objects contains a reference to the concept (URI) they are indexing.
/// From these <see cref="IndexInfo"/> object we can create the actual mapping from concepts to concepts as
/// well as mapping from key words to concepts.
/// </remarks>
public class IndexInfoFactory {
    public SingleIndex TheIndex { get; set; }
    /// <summary>
    /// Term ID to shared linearization entry number, filled by InnerCreateIndexInfoLinearization
    /// and read by CreateIndexVirtual, whose dictionary indexer throws KeyNotFoundException for an
    /// ID never registered here.
    /// </summary>
    private Dictionary<string, SharedGenericIndexInfoNumber> _maptermIdToSharedIxInfoNo = new();
    /// <summary>
    /// Per original term ID, the last numeric suffix handed out when a term ID is re-registered
    /// over an entry whose label carries a translation marker.
    /// </summary>
    private readonly Dictionary<string, int> duplicateTermIdNos = [];
    public SharedIndexRepository SharedIndexRepository { get; set; }

    /// <summary>
    /// SharedIndexRepository is copied from the index here, so assigning either property later
    /// leaves the factory and the index pointing at different repositories.
    /// </summary>
    public IndexInfoFactory(SingleIndex theIndex) {
        TheIndex = theIndex;
        SharedIndexRepository = TheIndex.SharedIndexRepo;
    }

    /// <summary>
    /// Create <see cref="IndexInfo"/> objects for a given label and term type.
    /// </summary>
    /// <param name="label">The string to index</param>
    /// <param name="termType">The type of of the term</param>
    /// <param name="foundationURI">The URI of the IndexInfo instance</param>
    /// <param name="ancestors">The ancestors of the IndexInfo instance</param>
    /// <returns></returns>
    public IEnumerable<IndexInfo> CreateIndexInfo(string label,
                                                  TermType termType,
                                                  string foundationURI,
                                                  IEnumerable<IConcept> ancestors) {
        // A synonym with an ancestor whose ConceptID equals ICTMChapterId and whose label has a
        // transliteration yields one entry per piece. The yield break then skips both the whole
        // label and the abbreviation variant.
        if (termType == TermType.Synonym) {
            var ctmAncestors = ancestors.Where(a => a.ConceptID == ICD11RelatedExtensions.ICTMChapterId);
            if (ctmAncestors.Any()) {
                TransliterationHelper t = new TransliterationHelper(label);
                if (t.HasTransliteration) {
                    foreach (var piece in t.Pieces) {
                        yield return InnerCreateIndexInfo(piece, termType, foundationURI, ancestors);
                    }
                    yield break;
                }
            }
        }

        // Otherwise the label itself is always yielded first, whatever the term type.
        yield return InnerCreateIndexInfo(label, termType, foundationURI, ancestors);

        // The abbreviation variant is the label with "@ABBRV@" appended. It is added only for term
        // types in DefaultPropertiesToBeSearched, and a Title variant is filed as Synonym, so it
        // gets no ancestors in InnerCreateIndexInfo.
        if (NewIndexProcessedSearchQuery.DefaultPropertiesToBeSearched.Contains(termType)) {
            AbbreviationHelper ah = new AbbreviationHelper(label);
            if (ah.ContainsAbbreviation && !this.IsAbbreviationAStopWord(ah)) {
                yield return InnerCreateIndexInfo(
                    label + "@ABBRV@",
                    termType == TermType.Title ? TermType.Synonym : termType,
                    foundationURI,
                    ancestors);
            }
        }
    }

    /// <summary>
    /// True as soon as one detected abbreviation is in the index analyzers' stop-word set; false
    /// when none is, including when the abbreviation list is empty.
    /// </summary>
    private bool IsAbbreviationAStopWord(AbbreviationHelper abbrvHelper) {
        var stopWords = this.TheIndex.Analyzers.StopWords;
        foreach (var s in abbrvHelper.Abbreviations) {
            if (stopWords.Contains(s)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The entry holds only the shared number returned for this foundation number, label and term
    /// type; ancestor URIs are stored only on Title entries.
    /// </summary>
    private IndexInfo InnerCreateIndexInfo(string label,
                                          TermType termType,
                                          string foundationURI,
                                          IEnumerable<IConcept> ancestors) {
        int foundationUriNumber = IndexingHelper.GetFoundationUriNumberFromUri(foundationURI);
        var ixInfoNo = SharedIndexRepository.GetOrAddFoundationBasicIndexInfoIndex(foundationUriNumber,
            label, termType);
        IndexInfo IR = new IndexInfo() {
            SharedIndexInfoNo = ixInfoNo
        };
        if (termType == TermType.Title) {
            IR.SetAncestors(ancestors.Select(a => a.URI));
        }
        return IR;
    }

    /// <summary>
    /// Create <see cref="IndexInfoLinearization"/>s for a given label, including transliteration
    /// pieces and abbreviation variants.
    /// </summary>
    /// <param name="label"></param>
    /// <param name="type"></param>
    /// <param name="termType"></param>
    /// <param name="termId"></param>
    /// <param name="linearizationURI"></param>
    /// <param name="foundationURI"></param>
    /// <param name="ancestors"></param>
    /// <param name="isXChapter"></param>
    /// <param name="isQualifier"></param>
    /// <param name="usedInMedicalCodingSearch"></param>
    /// <param name="usedInBrowserStyleSearch"></param>
    /// <param name="foundationAncestors"></param>
    /// <returns></returns>
    public IEnumerable<IndexInfoLinearization> CreateIndexInfoLinearization(string label,
                                                                            PropertyValueTypeEnum type,
                                                                            TermType termType,
                                                                            string termId,
                                                                            string linearizationURI,
                                                                            string foundationURI,
                                                                            IEnumerable<IConcept> ancestors,
                                                                            bool isXChapter,
                                                                            bool isQualifier,
                                                                            bool usedInMedicalCodingSearch,
                                                                            bool usedInBrowserStyleSearch,
                                                                            IEnumerable<IConcept> foundationAncestors) {

        // Same transliteration rule as in CreateIndexInfo: each piece gets its own entry under the
        // same termId, and nothing else is yielded.
        if (termType == TermType.Synonym) {
            var ctmAncestors = ancestors.Where(a => a.ConceptID == ICD11RelatedExtensions.ICTMChapterId);
            if (ctmAncestors.Any()) {
                TransliterationHelper t = new TransliterationHelper(label);
                if (t.HasTransliteration) {
                    foreach (var piece in t.Pieces) {
                        yield return InnerCreateIndexInfoLinearization(piece, type, termType, termId,
                            linearizationURI,
                            foundationURI,
                            ancestors, isXChapter, isQualifier, usedInMedicalCodingSearch,
                            usedInBrowserStyleSearch,
                            foundationAncestors);
                    }
                    yield break;
                }
            }
        }

        yield return InnerCreateIndexInfoLinearization(label, type, termType, termId,
            linearizationURI,
            foundationURI,
            ancestors, isXChapter, isQualifier, usedInMedicalCodingSearch,
            usedInBrowserStyleSearch,
            foundationAncestors);



        // The abbreviation variant reuses termId, so in InnerCreateIndexInfoLinearization it finds
        // the plain label's map entry. When that label has no translation marker, the variant
        // replaces the mapping if usedInMedicalCodingSearch is true and is left out of the map
        // otherwise.
        if (NewIndexProcessedSearchQuery.DefaultPropertiesToBeSearched.Contains(termType)) {
            AbbreviationHelper ah = new AbbreviationHelper(label);
            if (ah.ContainsAbbreviation && !this.IsAbbreviationAStopWord(ah)) {
                yield return InnerCreateIndexInfoLinearization(label + "@ABBRV@",
                    type,
                    termType == TermType.Title ? TermType.Synonym : termType,
                    termId,
                    linearizationURI,
                    foundationURI,
                    ancestors, isXChapter, isQualifier, usedInMedicalCodingSearch,
                    usedInBrowserStyleSearch,
                    foundationAncestors);
            }
        }
    }
    private IndexInfoLinearization InnerCreateIndexInfoLinearization(string label,
                                                                    PropertyValueTypeEnum type,
                                                                    TermType termType,
                                                                    string termId,
                                                                    string linearizationURI,
                                                                    string foundationURI,
                                                                    IEnumerable<IConcept> ancestors,
                                                                    bool isXChapter,
                                                                    bool isQualifier,
                                                                    bool usedInMedicalCodingSearch,
                                                                    bool usedInBrowserStyleSearch,
                                                                    IEnumerable<IConcept> foundationAncestors) {

        int foundationUriNumber = IndexingHelper.GetFoundationUriNumberFromUri(foundationURI);
        ResidualState resState;
        // Residual state comes from the URI suffix: a URI ending in "other" is OtherRes, one
        // ending in "unspecified" is UnspecifiedRes, and anything else is Plain.
        // GetCodableLinearizationURI appends the matching "/other" or "/unspecified" when
        // rebuilding the URI.
        if (linearizationURI.EndsWith("other")) {
            resState = ResidualState.OtherRes;
        } else if (linearizationURI.EndsWith("unspecified")) {
            resState = ResidualState.UnspecifiedRes;
        } else {
            resState = ResidualState.Plain;
        }
        // The URI is stored as a number; the shared record keys on this number together with the
        // foundation number, label, residual state, flags and types.
        var linearizationUriNumber = IndexingHelper.GetLinearizationUriNumberFromUri(linearizationURI);
        var ixInfoNoLin = SharedIndexRepository.GetOrAddLinearizationBasicIndexInfoIndex(foundationUriNumber,
            label, linearizationUriNumber, resState,
            isXChapter, isQualifier, termType, type,
            usedInMedicalCodingSearch,
            usedInBrowserStyleSearch,
            SharedIndexRepository);
        IndexInfoLinearization indexInfo = new IndexInfoLinearization() {
            SharedIndexInfoNo = ixInfoNoLin
        };
        // The type is read back from the shared record rather than from the type parameter. Only
        // logically defined entries keep the raw URI string, because GetLinearizationStemURI and
        // GetCode parse it.
        if (indexInfo.Type(SharedIndexRepository) == PropertyValueTypeEnum.UnderShoreLineLogicallyDefined) {
            indexInfo._linearizationUriAsString = linearizationURI;
        }


        // Only Title entries carry ancestors; foundation ancestors are optional and stay null when
        // none are passed. Other term types resolve them through their title entry in
        // GetFoundationAncestors.
        if (indexInfo.TermType(SharedIndexRepository) == TermType.Title) {
            indexInfo.SetAncestors(ancestors.Select(a => a.URI));
            if (foundationAncestors != null) {
                indexInfo.SetFoundationAncestors(foundationAncestors.Select(a => a.URI));
            }
        }

        // Repeated term IDs: if the first entry mapped for "T" has a label ending in a translation
        // marker, later entries are stored under "T0", "T1", and so on. The check always reads the
        // first mapping, since that branch never overwrites map["T"]. Without a marker, a later
        // entry replaces the mapping only when it is used in medical coding search.
        if (_maptermIdToSharedIxInfoNo.ContainsKey(termId)) {
            var existing = SharedIndexRepository.GetSharedLinearizationIndexInfo(_maptermIdToSharedIxInfoNo[termId]);
            if (existing.Label(SharedIndexRepository).EndsWith("[possible translation]") ||
                existing.Label(SharedIndexRepository).EndsWith("[No translation available]")) {

                if (duplicateTermIdNos.ContainsKey(termId)) {
                    duplicateTermIdNos[termId]++;
                    termId = termId + duplicateTermIdNos[termId];
                } else {
                    duplicateTermIdNos.Add(termId, 0);
                    termId = termId + "0";
                }
                _maptermIdToSharedIxInfoNo.Add(termId, ixInfoNoLin);
            } else if (usedInMedicalCodingSearch) {
                _maptermIdToSharedIxInfoNo[termId] = ixInfoNoLin;
            }
        } else {
            _maptermIdToSharedIxInfoNo.Add(termId, ixInfoNoLin);
        }


        return indexInfo;
    }

    /// <summary>
    /// Creates an index info virtual 
    /// </summary>
    /// <param name="e"></param>
    /// <param name="propertyValues"></param>
    /// <returns></returns>
    public IVirtualIndex CreateIndexVirtual(IndexInfoLinearization e, IEnumerable<IPropertyValue> propertyValues) {
        // Each property value's term ID must already be mapped. The numbers are sorted by Number,
        // so the same set of terms in any order produces the same array and the same virtual
        // record.
        var sharedIxInfoNumbersForVirtual = propertyValues.Select(pv => _maptermIdToSharedIxInfoNo[pv.TermValue.Id]).OrderBy(el => el.Number).ToArray();
        var sharedNoOfBaseIxInfoWhereVirtualOriginates = SharedIndexRepository.GetOrAddBasicIndexInfoVirtualIndex(e.SharedIndexInfoNo, sharedIxInfoNumbersForVirtual);
        var retVal = SharedIndexRepository.GetSharedIndexInfoVirtual(sharedNoOfBaseIxInfoWhereVirtualOriginates);
        // A virtual returned again for an existing record is registered only once, since
        // Dictionary.Add throws on a duplicate key.
        if (!TheIndex._mapINdexInfoVirtualToSharedIndexInfoNumber_BuildTime.ContainsKey(retVal)) {
            TheIndex._mapINdexInfoVirtualToSharedIndexInfoNumber_BuildTime.Add(retVal, sharedNoOfBaseIxInfoWhereVirtualOriginates);
        }
        return retVal;
    }
}
