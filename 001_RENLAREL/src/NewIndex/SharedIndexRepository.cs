/*
 * Keeps the data that every built index shares: a token table, three pools of index entries
 * (foundation, linearization and virtual), the postings of each token, and prefix lookups over the
 * not-normalized surface tokens. In build mode, the SingleIndex objects created by BuildIndex call
 * the GetOrAdd methods. These deduplicate entries through string-keyed caches and return numbers
 * whose range (plain, LINEARIZATION_INDEXINFO_OFFSET or VIRTUAL_INDEXINFO_OFFSET) picks the pool.
 * The protobuf callbacks freeze the build lists into arrays and flatten jagged arrays to bytes,
 * then rebuild them after loading. Loading opens the decompressed postings file for GetIndexInfos,
 * and Initialize then attaches ontologies and analyzers to each index.
 */
using Genbox.CSharpFastPFOR.Differential;
using SearchableIndex.Lucene;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Fr;
using Lucene.Net.Analysis.Ru;
using Lucene.Net.Util;
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.InMemory;
using RENLAREL.LinearizationsNS;
using ProtoBuf;
using System.IO.Compression;
using System.Runtime;
using System.Text.Json;

namespace RENLAREL.NewIndex
{
    /// <summary>
    /// Serialized with protobuf-net. Only fields that carry a ProtoMember number are written.
    /// Build-time caches and lists are carried over by the ProtoBeforeSerialization and
    /// ProtoAfterDeserialization hooks.
    /// </summary>
    [ProtoContract]
    public class SharedIndexRepository
    {
        /// <summary>
        /// Opens the decompressed postings file read-only and keeps it open for the life of the
        /// repository. Stream.Synchronized makes each single call thread-safe, but a seek followed
        /// by reads is still two calls, which is why GetIndexInfos also takes a lock.
        /// </summary>
        public void SetExtensionFileName(String fileName)
        {
            var strm = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            _extensionStream = Stream.Synchronized(strm);
        }
        /// <summary>
        /// Holds the postings as consecutive 4-byte integers in the order of
        /// _allIndexInfosRefferedByTokenInfos. Offsets into it count integers, not bytes.
        /// </summary>
        protected Stream _extensionStream;
        /// <summary>
        /// Null while building. Once it is assigned, SharedIndexInfos and
        /// LinearizationBasicIndexInfo both switch from their build lists to the frozen arrays.
        /// </summary>
        [ProtoMember(10)]
        SharedIndexInfo[] _sharedIndexInfosArr;
        [ProtoMember(11)]
        SharedIndexInfoLinearization[] _linearizationBasicIndexInfoArr;
        [ProtoMember(12)]
        SharedIndexInfoVirtualStruct[] _basicIndexInfoVirtualArr;
        public bool IndexBuildMode { get; set; }


        /// <summary>
        /// Reads the postings slice described by an (offset, size) pair from
        /// AddIndexInfosForTokenInfo. For example, offset 10 and size 3 seek to byte 40 and read
        /// the integers at bytes 40–51. The lock keeps another thread from moving the shared stream
        /// between the seek and the reads. The BinaryReader is not disposed, because disposing it
        /// would also close the shared stream.
        /// </summary>
        public SharedGenericIndexInfoNumber[] GetIndexInfos(int offset, int size)
        {
            lock (this)
            {
                // Multiplying by 4L makes the byte position a long, so offsets above about 536
                // million integers do not overflow int.
                _extensionStream.Seek(offset * 4L, SeekOrigin.Begin);
                BinaryReader br = new BinaryReader(_extensionStream);
                SharedGenericIndexInfoNumber[] ret = new SharedGenericIndexInfoNumber[size];
                ret[0] = new SharedGenericIndexInfoNumber();
                for (int i = 0; i < size; i++)
                {
                    ret[i].Number = br.ReadInt32();
                }
                return ret;
            }
        }

        /// <summary>
        /// A flat concatenation of every token's postings. The position of each element here is its
        /// integer position in the annex file written by ProtoSerialize.
        /// </summary>
        protected List<SharedGenericIndexInfoNumber> _allIndexInfosRefferedByTokenInfos = new List<SharedGenericIndexInfoNumber>();
        protected Dictionary<TokenInfo, SharedGenericIndexInfoNumber[]> _indexInfosByTokenInfo = new Dictionary<TokenInfo, SharedGenericIndexInfoNumber[]>();
        /// <summary>
        /// Appends a token's postings to the flat list and returns where they start and how many
        /// there are. For example, if the list holds 100 entries and 5 are added, the result is
        /// (100, 5). Pass a materialized collection, because indexInfos is enumerated twice.
        /// </summary>
        public (int, int) AddIndexInfosForTokenInfo(IEnumerable<SharedGenericIndexInfoNumber> indexInfos)
        {
            var offset = (_allIndexInfosRefferedByTokenInfos).Count();
            var len = indexInfos.Count();
            _allIndexInfosRefferedByTokenInfos.AddRange(indexInfos);
            return (offset, len);
        }
        /// <summary>
        /// Collects postings per token while building. A repeated call for the same token merges
        /// the new entries with Union, which drops duplicates and keeps the order in which entries
        /// were first seen. CalculateIdfVector reads this map, and ProtoBeforeSerialization hands
        /// it to each token.
        /// </summary>
        public void AddIndexInfosForTokenInfoBuildTime(TokenInfo tinfo, IEnumerable<SharedGenericIndexInfoNumber> indexInfos)
        {
            if (_indexInfosByTokenInfo.ContainsKey(tinfo))
            {
                _indexInfosByTokenInfo[tinfo] = _indexInfosByTokenInfo[tinfo].Union(indexInfos).ToArray();
            }
            else
            {
                _indexInfosByTokenInfo[tinfo] = indexInfos.ToArray();
            }
        }
        #region BasicIndexInfo
        /// <summary>
        /// Maps SharedIndexInfo.GetKey of (foundation URI number, label, term type) to the entry
        /// number, so that identical foundation entries share one number.
        /// </summary>
        protected Dictionary<string, SharedGenericIndexInfoNumber> _basicIndexInfoBuildCache = new Dictionary<string, SharedGenericIndexInfoNumber>();
        protected List<SharedIndexInfo> _sharedIndexInfosList = new List<SharedIndexInfo>();
        /// <summary>
        /// Returns the build list until serialization and the frozen array afterwards. Add on the
        /// array-backed IList throws NotSupportedException, so entries can be added only before
        /// ProtoBeforeSerialization runs.
        /// </summary>
        public IList<SharedIndexInfo> SharedIndexInfos
        {
            get
            {
                if (_sharedIndexInfosArr == null)
                {
                    return (_sharedIndexInfosList);
                }
                else
                {
                    return (_sharedIndexInfosArr);
                }

            }
        }
        public int NonVirtualIndexEntryCount
        {
            get { return (SharedIndexInfos.Count); }
        }
        /// <summary>
        /// Foundation entry numbers are used directly as positions, with no offset.
        /// </summary>
        public SharedIndexInfo GetSharedIndexInfo(SharedGenericIndexInfoNumber ixNo)
        {
            return (SharedIndexInfos[ixNo.Number]);
        }
        #endregion BasicIndexInfo
        #region LinearizatonBasicIndexInfo
        //used for ontologies and linearizations, caching is done separately for the two kinds of lin. items since they have different attributes
        protected Dictionary<string, SharedGenericIndexInfoNumber> _linearizationBasicIndexInfoBuildCache = new Dictionary<string, SharedGenericIndexInfoNumber>();
        /// <summary>
        /// Holds linearization entries in creation order. Position p corresponds to entry number
        /// LINEARIZATION_INDEXINFO_OFFSET + p.
        /// </summary>
        protected List<SharedIndexInfoLinearization> _linearizationBasicIndexInfoList = new List<SharedIndexInfoLinearization>();
        /// <summary>
        /// Switches on _sharedIndexInfosArr rather than its own array. ProtoBeforeSerialization
        /// assigns both arrays in the same step, so the two properties always change storage
        /// together.
        /// </summary>
        public IList<SharedIndexInfoLinearization> LinearizationBasicIndexInfo
        {
            get
            {
                if (_sharedIndexInfosArr == null)
                {
                    return (_linearizationBasicIndexInfoList);
                }
                else
                {
                    return (_linearizationBasicIndexInfoArr);
                }
            }
        }
        /// <summary>
        /// Removes the linearization offset before indexing. For example, entry number
        /// LINEARIZATION_INDEXINFO_OFFSET + 3 reads element 3.
        /// </summary>
        public SharedIndexInfoLinearization GetSharedLinearizationIndexInfo(SharedGenericIndexInfoNumber ixNo)
        {
            return (LinearizationBasicIndexInfo[ixNo.Number - SharedGenericIndexInfoNumber.LINEARIZATION_INDEXINFO_OFFSET]);
        }
        #endregion LinearizatonBasicIndexInfo
        #region VirtualIndexInfos
        /// <summary>
        /// The first cache is keyed by the stem entry together with its post-coordination list, and
        /// dedupes whole virtual entries. The second is keyed by the list alone, so that virtual
        /// entries with equal lists share one stored array.
        /// </summary>
        protected Dictionary<string, SharedGenericIndexInfoNumber> _basicIndexInfoVirtualBuildCache = new Dictionary<string, SharedGenericIndexInfoNumber>();
        protected Dictionary<string, int> _basicIndexInfoVirtualBuildCacheForPCArrays = new Dictionary<string, int>();
        protected List<SharedIndexInfoVirtual> _basicIndexInfoVirtualList = new List<SharedIndexInfoVirtual>();
        /// <summary>
        /// Byte form of _pcEntitiesListOfIndexInfosJaggedArray. It is filled only just before
        /// serialization and cleared right after loading.
        /// </summary>
        [ProtoMember(17)]
        byte[] _pcEntitiesListOfIndexInfosByteArray;
        /// <summary>
        /// Flat array form of _prefixes used for serialization. It is set to null once the
        /// dictionary has been rebuilt.
        /// </summary>
        [ProtoMember(26)]
        KeyValuePair<string, LocationAndSize>[] _prefixesArr;
        /// <summary>
        /// Distinct surface tokens sorted by OrderBy. The position of a token in this array is the
        /// number stored in NotNormalizedTokenNos and the Location used in _prefixes.
        /// </summary>
        [ProtoMember(28)]
        public string[] _allNotNormalizedTokens;
        [ProtoMember(30)]
        byte[] _normalizedOfNotNormalizedTokensByteArray;
        /// <summary>
        /// Post-coordination entity lists, indexed by the PcEntitiesListOfIndexInfosNo stored in
        /// each virtual entry.
        /// </summary>
        protected IList<SharedGenericIndexInfoNumber[]> _pcEntitiesListOfIndexInfosJaggedArray = new List<SharedGenericIndexInfoNumber[]>();
        public int VirtualIndexEntryCount
        {
            get
            {
                return (_basicIndexInfoVirtualArr == null) ? (_basicIndexInfoVirtualList.Count) : (_basicIndexInfoVirtualArr.Length);
            }
        }
        /// <summary>
        /// Accepts a virtual entry number and subtracts VIRTUAL_INDEXINFO_OFFSET. It reads the
        /// build list before serialization and the struct array after.
        /// </summary>
        public IVirtualIndex GetSharedIndexInfoVirtual(SharedGenericIndexInfoNumber ixNo)
        {
            return ((_basicIndexInfoVirtualArr == null) ? _basicIndexInfoVirtualList[ixNo.Number - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET] : _basicIndexInfoVirtualArr[ixNo.Number - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET]);
        }
        public IVirtualIndex GetSharedIndexInfoVirtual(int ixNo)
        {
            return ((_basicIndexInfoVirtualArr == null) ? _basicIndexInfoVirtualList[ixNo - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET] : _basicIndexInfoVirtualArr[ixNo - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET]);
        }
        /// <summary>
        /// Takes the list number held in a virtual entry, not an entry number, so no offset is
        /// applied.
        /// </summary>
        public SharedGenericIndexInfoNumber[] GetPCntitiesListOfIndexInfosArrayFromIndexNo(int ixNo)
        {
            return _pcEntitiesListOfIndexInfosJaggedArray[ixNo];
        }
        /// <summary>
        /// Row i lists, without duplicates, the token numbers produced by analyzing
        /// _allNotNormalizedTokens[i]. The row is empty when none of those tokens is in the token
        /// table.
        /// </summary>
        public int[][] NormalizedOfNotNormalizedTokens { get; set; }
        #endregion VirtualIndexInfos
        /// <summary>
        /// retrieves token by its number.Not efficient, used for testing
        /// </summary>
        /// <param name="tokenNo"></param>
        /// <returns></returns>
        public string GetTokenForTokenNo(int tokenNo)
        {
            // Token numbers are handed out one per new token, so at most one key matches. The
            // result is null when the number is unknown.
            var kv = _mapTokenToTokenNo.Where(kv => kv.Value == tokenNo);
            if (kv.Any())
                return kv.First().Key;
            return null;
        }

        #region IndexAccess
        /// <summary>
        /// The position of an index in this list is the value stored for its id in
        /// _indexIdToIndexNo.
        /// </summary>
        [ProtoMember(90)]
        List<SingleIndex> _indices = new List<SingleIndex>();
        /// <summary>
        /// Keys have the form minorVersion + "_" + linearization id, or minorVersion +
        /// "_foundation" for foundation indices.
        /// </summary>
        [ProtoMember(93)]
        Dictionary<string, int> _indexIdToIndexNo = new Dictionary<string, int>();
        /// <summary>
        /// For testing purposes, get an index
        /// </summary>
        /// <param name="ix"></param>
        /// <returns></returns>
        public SingleIndex GetIndex(int ix)
        {
            return _indices[ix];
        }
        /// <summary>
        /// An unknown id makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public SingleIndex GetIndexByIndexId(string indexId)
        {
            return _indices[_indexIdToIndexNo[indexId]];
        }
        /// <summary>
        /// Builds the key the same way BuildIndex stores it.
        /// </summary>
        public SingleIndex GetIndexByVersionAndLinId(string version, string linIdOrFoundation)
        {
            return _indices[_indexIdToIndexNo[version + "_" + linIdOrFoundation]];
        }
        #endregion IndexAccess
        #region TokenInfo

        /// <summary>
        /// The position of a token in this list is its token number.
        /// </summary>
        [ProtoMember(20)]
        List<TokenInfo> _tokenInfos = new List<TokenInfo>();
        public List<TokenInfo> AllTokenInfos
        {
            get => _tokenInfos;
        }
        /// <summary>
        /// Maps a token string to its position in _tokenInfos.
        /// </summary>
        [ProtoMember(25)]
        Dictionary<string, int> _mapTokenToTokenNo = new Dictionary<string, int>();
        //label of prefix (<=12) to location and size;
        public Dictionary<string, LocationAndSize> _prefixes = new Dictionary<string, LocationAndSize>();
        /// <summary>
        /// Maps an index entry number to the surface tokens recorded for it.
        /// PrepareNotNormalizedTokens turns these strings into positions in
        /// _allNotNormalizedTokens.
        /// </summary>
        public Dictionary<SharedGenericIndexInfoNumber, List<string>> _mapIInfosToNotNormalizedTokens = new Dictionary<SharedGenericIndexInfoNumber, List<string>>();
        /// <summary>
        /// 
        /// </summary>
        /// <param name="token"></param>
        /// <returns>True if tokenInfo exists and False if index not created yet</returns>
        public bool ExistsBasicTokenInfo(string token)
        {
            return _mapTokenToTokenNo.ContainsKey(token);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="token"></param>
        /// <returns>index of token info</returns>
        public Int32 GetOrAddBasicTokenInfo(string token)
        {
            // Each new token gets the current count as its number, so numbers run without gaps
            // from 0. For example, with 5 tokens stored, a new token gets 4+1 = 5 and the count
            // becomes 6.
            if (!this.IndexBuildMode)
            {
                throw new RENLARELException("This method can only be used at the build index mode");
            }
            if (_mapTokenToTokenNo.TryGetValue(token, out int ix))
            {
                return ix;
            }
            int retVal = _tokenInfos.Count();
            _tokenInfos.Add(new TokenInfo());
            _mapTokenToTokenNo.Add(token, retVal);
            return retVal;
        }
        /// <summary>
        /// Obtain the index of the TokenInfo
        /// </summary>
        /// <returns>index, -1 if not found</returns>
        public Int32 GetBasicTokenInfoNo(string token)
        {
            // Works in any mode, unlike GetOrAddBasicTokenInfo.
            if (_mapTokenToTokenNo.TryGetValue(token, out int ix))
            {
                return ix;
            }
            return -1;
        }
        public Int32 NumberOfTokens
        {
            get => _tokenInfos.Count;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="tokenNo"></param>
        /// <returns>a copy of the basicTokeInfos</returns>
        public TokenInfo GetBasicTokeInfo(Int32 tokenNo)
        {
            // Returns the instance held in _tokenInfos itself, since TokenInfo is a reference type
            // (the string overload returns null for it). Changes such as the Idf set by
            // CalculateIdfVector are therefore seen by every caller.
            return _tokenInfos[tokenNo];
        }
        public TokenInfo GetBasicTokeInfo(string token)
        {
            int ix = GetBasicTokenInfoNo(token);
            if (ix == -1)
            {
                return null;
            }
            return _tokenInfos[ix];
        }
        #endregion TokenInfo
        #region Calculation
        /// <summary>
        /// Sets idf = ln(N / df). N is the number of foundation entries, and df is the number of
        /// non-virtual entries in the token's postings. For example, N = 1000 and df = 10 give
        /// ln(100) ≈ 4.605. Every token in _tokenInfos must have postings in
        /// _indexInfosByTokenInfo, or the lookup throws KeyNotFoundException.
        /// </summary>
        public void CalculateIdfVector()
        {
            var totalNumber = this.SharedIndexInfos.Count;
            foreach (var token in _tokenInfos)
            {
                // noIndices is a double, so the division in the next step is done in floating
                // point, not integer division.
                var noIndices = (double)Convert.ToDouble(_indexInfosByTokenInfo[token].Where(i => (!i.IsVirtualIndexInfo)).Count());
                token.Idf = Math.Log(totalNumber / noIndices);
            }
        }
        #endregion Calculation
        #region Build

        #region AddBasicIndexInfo

        #endregion AddBasicIndexInfo
        #region AddLinearizationBasicIndexInfo

        /// <summary>
        /// Returns the existing number when an equal foundation entry was already added. Otherwise
        /// the entry is appended and its list position becomes its number. The lookup uses the
        /// static SharedIndexInfo.GetKey while the store uses indexInfo.GetKey(), so both must
        /// produce the same string for hits to occur.
        /// </summary>
        public SharedGenericIndexInfoNumber GetOrAddFoundationBasicIndexInfoIndex(int foundationUriNo, string label, TermType termType)
        {
            if (!this.IndexBuildMode)
            {
                throw new RENLARELException("This method can only be used at the build index mode");
            }
            if (_basicIndexInfoBuildCache.TryGetValue(SharedIndexInfo.GetKey(foundationUriNo, label, termType), out SharedGenericIndexInfoNumber ix))
            {
                return ix;
            }
            var indexInfo = new SharedIndexInfo() { FoundationUriNo = foundationUriNo, Label = label, TermType = termType };
            this.SharedIndexInfos.Add(indexInfo);
            var retVal = new SharedGenericIndexInfoNumber() { Number = SharedIndexInfos.Count - 1 };
            _basicIndexInfoBuildCache.Add(indexInfo.GetKey(), retVal);
            return (retVal);



        }
        #endregion AddLinearizationBasicIndexInfo

        #region GetIndexNo
        /// <summary>
        /// Turns an ontology or linearization into the key under which BuildIndex registered its
        /// index. For example, a linearization with MinorVersion "v1" and id "MMS" gives "v1_MMS".
        /// A linearizable ontology gives "&lt;minor version of its first
        /// linearization&gt;_foundation".
        /// </summary>
        public int GetIndexNo(IOntology ont)
        {
            string LinearizationId;
            string MinorVersion;
            // The ILinearizableOntology check runs first, so an object that implements both
            // interfaces is treated as a foundation.
            var c = ont as ILinearizableOntology;
            if (c != null)
            {
                LinearizationId = "foundation";
                MinorVersion = c.Linearizations.First().MinorVersion;
            }
            else
            {
                var lin = ont as ILinearization;
                if (lin != null)
                {
                    LinearizationId = lin.LinearizationID;
                    MinorVersion = lin.MinorVersion;
                }
                else
                {
                    throw new RENLARELException("Index generation is supported only for ILinearizabeOntology or ILinearization");
                }
            }

            var indexKey = MinorVersion + "_" + LinearizationId;
            if (this._indexIdToIndexNo.ContainsKey(indexKey))
            {
                return (this._indexIdToIndexNo[indexKey]);
            }
            else
            {
                throw new RENLARELException("Could not find index " + indexKey);
            }
        }
        #endregion GetIndexNo
        #region Analyzers
        /// <summary>
        /// Serialized with the repository, so a loaded repository has its analyzers without calling
        /// InitializeAsync.
        /// </summary>
        [ProtoMember(94)]
        AnalyzerResourcesRepository _analyzers;
        public AnalyzerResourcesRepository Analyzers
        {
            get => _analyzers;
            set => _analyzers = value;
        }
        #endregion Analyzers
        /// <summary>
        /// Build-time inputs, not serialized. BuildIndex loops over _indicesCompositionBuildTime,
        /// so InitializeAsync must run before it.
        /// </summary>
        IndexCompositionEntity[] _indicesCompositionBuildTime;
        RENLAREL.Base.Language _theLanguageBuildTime;

        /// <summary>
        /// Prepares a fresh repository for building. It loads the analyzers for the language,
        /// stores the composition and language, and turns on IndexBuildMode, which every GetOrAdd
        /// method checks.
        /// </summary>
        public async Task InitializeAsync(IndexCompositionEntity[] indicesComposition, RENLAREL.Base.Language lang, string confFolder = null, string localConfFolder = null)
        {
            _analyzers = new AnalyzerResourcesRepository();
            await _analyzers.InitializeAsync(confFolder, localConfFolder, lang.LanguageCode);
            this._indicesCompositionBuildTime = indicesComposition;
            this._theLanguageBuildTime = lang;
            this.IndexBuildMode = true;
        }

        /// <summary>
        /// Attaches the ontology, analyzers and this repository to each loaded index. Each index
        /// key is split at '_' and only the first two pieces are used, so minor versions and
        /// linearization ids must not contain '_'. The ontology is matched by the minor version of
        /// its first linearization.
        /// </summary>
        public void Initialize(
            IEnumerable<RENLAREL.InMemory.InMemoryOntology> ontolgies,
            bool checkAndInitializeSortingLabel = true

            )
        {
            foreach (var indexMap in _indexIdToIndexNo)
            {
                var indexIdSplit = indexMap.Key.Split('_');
                var minorVersion = indexIdSplit[0];
                var linearizationNameOrFoundation = indexIdSplit[1];
                var ont = ontolgies.Where(o => o.Linearizations.First().MinorVersion == minorVersion).FirstOrDefault();
                if (ont == null)
                {
                    throw new RENLAREL.Base.RENLARELException("Could not find minor version:" + minorVersion + " in the ontologies array");
                }
                if (linearizationNameOrFoundation == "foundation")
                {
                    _indices[indexMap.Value].TheOntology = ont;
                    _indices[indexMap.Value].Analyzers = this._analyzers;
                    _indices[indexMap.Value].SharedIndexRepo = this;
                    // A foundation index still gets the MMS code map when its ontology has an MMS
                    // linearization. A null result means there is none, and the map is skipped.
                    var mms = ont.GetLinearization("MMS");
                    if (mms != null)
                    {
                        _indices[indexMap.Value].InitializeMMSCodeUriMap(mms);
                    }
                }
                else
                {
                    var lin = ont.GetLinearization(linearizationNameOrFoundation);
                    if (lin == null)
                    {
                        throw new RENLAREL.Base.RENLARELException("Could not find linearization:" + linearizationNameOrFoundation + " in the ontology " + minorVersion);
                    }
                    if (lin.LinearizationID == "MMS")
                    {
                        _indices[indexMap.Value].InitializeMMSCodeUriMap(lin);
                    }
                    _indices[indexMap.Value].TheOntology = lin;
                    _indices[indexMap.Value].Analyzers = this._analyzers;
                    _indices[indexMap.Value].SharedIndexRepo = this;
                }
                // Runs once per index entry, so an ontology backing several indices is passed in
                // several times.
                if (checkAndInitializeSortingLabel)
                {
                    IndexingHelper.CheckAndInitializeSortingLabel(ont);
                }
            }
        }

        /// <summary>
        /// Builds indices in composition order. For each composition it builds an optional
        /// foundation index, then one index per listed linearization. Numbers follow creation
        /// order: a composition with a foundation and two linearizations gets 0, 1 and 2, and the
        /// next composition starts at 3. Every SingleIndex fills the shared pools through the
        /// GetOrAdd methods. Label markers are then stripped and IDF values computed.
        /// </summary>
        public void BuildIndex(bool includeVirtual, Func<string, string, PostCoordinatedIndexingConfig> pCConfByLinAndReleaseId = null, string[] propertiesForIndex = null, string[] otherProperties = null)
        {
            var indexIndex = 0;
            foreach (var indexComposition in _indicesCompositionBuildTime)
            {
                if (indexComposition.IncludeFoundation)
                {
                    var index = new SingleIndex(indexComposition.TheOntology, this._theLanguageBuildTime, this._analyzers, this);
                    // Dictionary.Add throws ArgumentException when the same minor version and
                    // foundation appear twice.
                    _indexIdToIndexNo.Add(indexComposition.TheOntology.Linearizations.First().MinorVersion + "_foundation", indexIndex++);
                    this._indices.Add(index);
                    Console.WriteLine(indexComposition.TheOntology.Date.ToString("yyyy-MM-dd") + " foundation");
                    // Foundation indices are always built without virtual entries or a
                    // post-coordination config.
                    index.BuildIndex(false, null, propertiesForIndex, otherProperties);
                }
                var tOnt = indexComposition.TheOntology;
                if (tOnt != null)
                {
                    foreach (var linId in indexComposition.Linearizations)
                    {
                        var tLin = tOnt.GetLinearization(linId);
                        if (tLin == null)
                        {
                            throw new RENLARELException("linearization Id invalid " + linId + " in ont " + indexComposition.TheOntology.OntologyID);
                        }
                        var index = new SingleIndex(tLin, this._theLanguageBuildTime, this._analyzers, this);
                        this._indices.Add(index);
                        _indexIdToIndexNo.Add(tLin.MinorVersion + "_" + linId, indexIndex++);
                        Console.WriteLine(tLin.MinorVersion + " " + tLin.LinearizationID);
                        // The post-coordination config is chosen per linearization id and minor
                        // version.
                        if (pCConfByLinAndReleaseId != null)
                        {
                            index.BuildIndex(includeVirtual, pCConfByLinAndReleaseId(tLin.LinearizationID, tLin.MinorVersion), propertiesForIndex, otherProperties);
                        }
                        else
                        {
                            index.BuildIndex(includeVirtual, null, propertiesForIndex, otherProperties);
                        }

                    }
                }
            }
            // "@ABBRV@" is 7 characters long, so the Substring removes exactly the marker:
            // "ABC@ABBRV@" becomes "ABC". This runs after all indices are built, so the build
            // caches keep keys computed with the marker.
            foreach (var sii in this._sharedIndexInfosList)
            {
                if (sii.Label.EndsWith("@ABBRV@"))
                {
                    sii.Label = sii.Label.Substring(0, sii.Label.Length - 7);
                }
            }
            // Runs last, once every token's postings are complete.
            this.CalculateIdfVector();


        }

        /// <summary>
        /// Numbers the surface tokens, gives each index entry its token numbers, and maps each
        /// surface token to the analyzed tokens found in the token table. Entries that already have
        /// NotNormalizedTokenNos keep them.
        /// </summary>
        public void PrepareNotNormalizedTokens()
        {
            // Sorting puts tokens that share a prefix next to each other, which PrepearePreFixes
            // relies on when it counts runs.
            _allNotNormalizedTokens = _mapIInfosToNotNormalizedTokens.SelectMany(e => e.Value).Distinct().OrderBy(e => e).ToArray();
            Dictionary<string, int> nntokenToarrayindex = new Dictionary<string, int>();
            for (var i = 0; i < _allNotNormalizedTokens.Length; i++)
            {
                var tk = _allNotNormalizedTokens[i];
                nntokenToarrayindex.Add(tk, i);
            }
            //Filldown the indexinfos.
            foreach (var ind in _mapIInfosToNotNormalizedTokens.Keys)
            {
                // IsFoundationIndexInfo picks the pool. Linearization entries store their numbers
                // through SetNotNormalizedTokenNos, which takes this repository.
                if (ind.IsFoundationIndexInfo)
                {
                    SharedIndexInfo ii = GetSharedIndexInfo(ind);
                    if (ii.NotNormalizedTokenNos == null)
                    {
                        ii.NotNormalizedTokenNos = _mapIInfosToNotNormalizedTokens[ind].Select(e => nntokenToarrayindex[e]).ToArray();
                    }
                }
                else
                {
                    SharedIndexInfoLinearization ii = GetSharedLinearizationIndexInfo(ind);
                    if (ii.NotNormalizedTokenNos(this) == null)
                    {
                        ii.SetNotNormalizedTokenNos(this, _mapIInfosToNotNormalizedTokens[ind].Select(e => nntokenToarrayindex[e]).ToArray());
                    }
                }
            }
            //Calculate the "Normalized of the notNormalized Tokens


            int totSize = 0;
            // totSize serves as the position of the current surface token and keys tmpDict. For
            // example, if the token at position 3 analyzes to tokens numbered 12 and 40, row 3
            // becomes [12, 40]. A repeated number is stored once.
            Dictionary<int, List<int>> tmpDict = new Dictionary<int, List<int>>();
            foreach (var ntkn in _allNotNormalizedTokens)
            {
                var toks = Analyzers.Tokenize(ntkn, "icdanalyzer");
                foreach (var tok in toks)
                {
                    var intNo = GetBasicTokenInfoNo(tok);
                    if (intNo != -1)
                    {
                        if (!tmpDict.ContainsKey(totSize))
                        {
                            tmpDict.Add(totSize, new List<int> { intNo });
                        }
                        else if (!tmpDict[totSize].Contains(intNo))
                        {
                            tmpDict[totSize].Add(intNo);
                        }
                    }
                }
                totSize++;
            }
            // totSize now equals _allNotNormalizedTokens.Length. Positions that never got a key in
            // tmpDict become empty arrays, not null.
            NormalizedOfNotNormalizedTokens = new int[totSize][];
            for (var i = 0; i < totSize; i++)
            {
                if (tmpDict.ContainsKey(i))
                {
                    NormalizedOfNotNormalizedTokens[i] = tmpDict[i].ToArray();
                }
                else
                {
                    NormalizedOfNotNormalizedTokens[i] = Array.Empty<int>();
                }
            }
        }

        /// <summary>
        /// Runs after protobuf has filled the fields. It rebuilds _prefixes from the flat array,
        /// skipping an element only when the next one has the same key, so the last of a run of
        /// equal keys wins. It then rebuilds the jagged arrays from their byte form and drops the
        /// serialized copies to free memory.
        /// </summary>
        [ProtoAfterDeserialization]
        void ProtoAfterDeserialization()
        {
            for (var i = 0; i < _prefixesArr.Length; i++)
            {
                if (i == _prefixesArr.Length - 1 || _prefixesArr[i].Key != _prefixesArr[i + 1].Key)
                {
                    _prefixes.Add(_prefixesArr[i].Key, _prefixesArr[i].Value);
                }
            }
            _prefixesArr = null;
            //as arrays
            _pcEntitiesListOfIndexInfosJaggedArray = IndexingHelper.ConvertToJaggedSharedGenericIndexInfoNumber(_pcEntitiesListOfIndexInfosByteArray);
            this.NormalizedOfNotNormalizedTokens = IndexingHelper.ConvertToJagged(this._normalizedOfNotNormalizedTokensByteArray);
            _pcEntitiesListOfIndexInfosByteArray = null;
            _normalizedOfNotNormalizedTokensByteArray = null;
        }

        /// <summary>
        /// Runs when Serializer.Serialize is called. PrepareNotNormalizedTokens must come before
        /// PrepearePreFixes, because prefixes are computed over _allNotNormalizedTokens. The method
        /// nulls the lists it reads, so it can run only once per instance, and the GetOrAdd methods
        /// cannot be used afterwards.
        /// </summary>
        [ProtoBeforeSerialization]
        void ProtoBeforeSerialization()
        {
            this.PrepareNotNormalizedTokens();
            this.PrepearePreFixes();

            _pcEntitiesListOfIndexInfosByteArray = IndexingHelper.ConvertToByteArray(_pcEntitiesListOfIndexInfosJaggedArray);
            _normalizedOfNotNormalizedTokensByteArray = IndexingHelper.ConvertToByteArray(this.NormalizedOfNotNormalizedTokens);
            //list instead of array, the additons into list have been finished.
            _sharedIndexInfosArr = this._sharedIndexInfosList.ToArray();
            //virtual indexinfo
            _basicIndexInfoVirtualArr = new SharedIndexInfoVirtualStruct[(this._basicIndexInfoVirtualList).Count()];
            for (int i = 0; i < _basicIndexInfoVirtualList.Count(); i++)
            {
                // A virtual entry is kept only as its two numbers: the stem entry and the list
                // number.
                _basicIndexInfoVirtualArr[i] = new RENLAREL.NewIndex.SharedIndexInfoVirtualStruct() { StemEnityIndeexInfoNo = _basicIndexInfoVirtualList[i].StemEnityIndeexInfoNo, PcEntitiesListOfIndexInfosNo = _basicIndexInfoVirtualList[i].PcEntitiesListOfIndexInfosNo };
            }
            _linearizationBasicIndexInfoArr = _linearizationBasicIndexInfoList.ToArray();
            //now empty out the list, and set them to null to make sure we don't use them erroneously
            _sharedIndexInfosList = null;
            _basicIndexInfoVirtualList = null;
            _linearizationBasicIndexInfoList = null;

            // Passes each token's merged postings to the token, together with this repository.
            foreach (var kv in _indexInfosByTokenInfo)
            {
                kv.Key.RealSetIndexInfoNosBuildTime(kv.Value, this);
            }
            _prefixesArr = _prefixes.ToArray();

        }

        /// <summary>
        /// For each prefix of each sorted surface token, records the first position holding that
        /// prefix and how many consecutive tokens share it. For example, with ["card", "cardiac",
        /// "care"]: "car" gives (0, 3), "card" gives (0, 2) and "care" gives (2, 1). Because the
        /// tokens are sorted, the first position met is the lowest one.
        /// </summary>
        private void PrepearePreFixes()
        {
            for (var ix = 0; ix < _allNotNormalizedTokens.Count(); ix++)
            {
                var label = _allNotNormalizedTokens[ix];
                var lcnt = label.Length;
                for (int i = 1; i <= lcnt; i++)
                {
                    var sstr = label.Substring(0, i);
                    if (!_prefixes.ContainsKey(sstr))
                    {
                        _prefixes.Add(sstr, new LocationAndSize { Location = ix, Size = 0 });
                    }
                }
            }
            // Keys are copied to an array first, because the loop replaces dictionary values while
            // it iterates.
            foreach (var prefix in _prefixes.Keys.ToArray())
            {
                var pl = _prefixes[prefix].Location;
                while (pl < _allNotNormalizedTokens.Length)
                {
                    if (_allNotNormalizedTokens[pl].StartsWith(prefix))
                    {
                        pl++;
                    }
                    else
                    {
                        break;
                    }
                }
                var sz = pl - _prefixes[prefix].Location;
                // Size is stored as a UInt16, so runs longer than 65535 tokens are recorded as
                // 65535.
                if (sz > 65535)
                {
                    sz = 65535;
                }
                _prefixes[prefix] = new LocationAndSize { Location = _prefixes[prefix].Location, Size = (UInt16)sz };
            }
        }

        /// <summary>
        /// Always ensures the foundation entry first, even when the linearization entry is already
        /// cached. It then builds a candidate entry and dedupes it by the key computed with
        /// sharedRepo. A new entry at list position p gets number LINEARIZATION_INDEXINFO_OFFSET +
        /// p. For example, with 4 entries stored, the new one gets offset + 4.
        /// </summary>
        public SharedGenericIndexInfoNumber GetOrAddLinearizationBasicIndexInfoIndex(
            int foundationUriNo,
            string label,
            int linearizationUriNo,
            ResidualState residualState,
            bool isXChapter,
            bool isQualifier,
            TermType termType,
            PropertyValueTypeEnum type,
            bool usedInMedicalCodingSearch,
            bool usedInBrowserStyleSearch,
            SharedIndexRepository sharedRepo
            )
        {
            if (!this.IndexBuildMode)
            {
                throw new RENLARELException("This method can only be used at the build index mode");
            }
            var basicIixNo = GetOrAddFoundationBasicIndexInfoIndex(foundationUriNo, label, termType);
            var linInfo = new SharedIndexInfoLinearization()
            {
                BasicIndexInfoNo = basicIixNo,
                LinearizationUriNo = linearizationUriNo,
                ResidualState = residualState,
                IsXChapter = isXChapter,
                IsQualifier = isQualifier,
                UsedInMedicalCodingSearch = usedInMedicalCodingSearch,
                UsedInBrowserStyleSearch = usedInBrowserStyleSearch,
                Type = type
            };
            var key = linInfo.GetKey(sharedRepo);
            if (_linearizationBasicIndexInfoBuildCache.TryGetValue(key, out SharedGenericIndexInfoNumber ix))
            {
                return ix;
            }
            LinearizationBasicIndexInfo.Add(linInfo);
            var retVal = new SharedGenericIndexInfoNumber() { Number = LinearizationBasicIndexInfo.Count + SharedGenericIndexInfoNumber.LINEARIZATION_INDEXINFO_OFFSET - 1 };
            _linearizationBasicIndexInfoBuildCache.Add(key, retVal);
            return (retVal);
        }
        #region Add BasicIndexInfo Virtual index

        /// <summary>
        /// Returns the cached number when the same stem and list were added before. Otherwise it
        /// reuses or stores the list, appends the virtual entry and numbers it
        /// VIRTUAL_INDEXINFO_OFFSET + position. The lookup key comes from
        /// VirtualIndexExtensions.GetKey, while the stored key comes from indexInfo.GetKey(this),
        /// so both must produce the same string.
        /// </summary>
        public SharedGenericIndexInfoNumber GetOrAddBasicIndexInfoVirtualIndex(SharedGenericIndexInfoNumber stemEnityIndeexInfoNo, SharedGenericIndexInfoNumber[] pcEntitiesListOfIndexInfos)
        {
            if (!this.IndexBuildMode)
            {
                throw new RENLARELException("This method can only be used at the build index mode");
            }
            if (_basicIndexInfoVirtualBuildCache.TryGetValue(VirtualIndexExtensions.GetKey(stemEnityIndeexInfoNo, pcEntitiesListOfIndexInfos), out SharedGenericIndexInfoNumber ix))
            {
                return ix;
            }
            var key = VirtualIndexExtensions.GetKeyForPCEntities(pcEntitiesListOfIndexInfos);
            int pcEntitiesListOfIndexInfosNo;
            if (_basicIndexInfoVirtualBuildCacheForPCArrays.TryGetValue(key, out int ix1))
            {
                pcEntitiesListOfIndexInfosNo = ix1;
            }
            else
            {
                this._pcEntitiesListOfIndexInfosJaggedArray.Add(pcEntitiesListOfIndexInfos);
                pcEntitiesListOfIndexInfosNo = this._pcEntitiesListOfIndexInfosJaggedArray.Count - 1;
                _basicIndexInfoVirtualBuildCacheForPCArrays.Add(key, pcEntitiesListOfIndexInfosNo);
            }
            var indexInfo = new SharedIndexInfoVirtual()
            {
                PcEntitiesListOfIndexInfosNo = pcEntitiesListOfIndexInfosNo,
                StemEnityIndeexInfoNo = stemEnityIndeexInfoNo
            };
            _basicIndexInfoVirtualList.Add(indexInfo);
            var retVal = new SharedGenericIndexInfoNumber() {
                Number = (SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET + this._basicIndexInfoVirtualList.Count - 1)
            };
            _basicIndexInfoVirtualBuildCache.Add(indexInfo.GetKey(this), retVal);

            return (retVal);
        }



        #endregion Add BasicIndexInfo Virtual indeexInfos

        #endregion Build
        #region Serialize/DeSerialize

        /// <summary>
        /// Writes a zip with two entries. The entry name is the zip file name minus its last 4
        /// characters, so "index.pbf.zip" gives "index.pbf", and the annex entry replaces ".pbf"
        /// with ".annex". The protobuf entry is written first, which also runs
        /// ProtoBeforeSerialization. The annex therefore holds the flat postings as they stand
        /// after that callback, compressed as integers.
        /// </summary>
        public void ProtoSerialize(string zipFile)
        {
            var intComp = new IntegratedIntCompressor();
            var fi = new FileInfo(zipFile);
            using (var tempStream = new MemoryStream())
            {
                var pbfFile = fi.Name.Substring(0, fi.Name.Length - 4);
                var annotFile = pbfFile.Replace(".pbf", ".annex");
                // leaveOpen is true so that tempStream survives disposal of the archive, which
                // writes the zip directory. The finished bytes are then copied to disk.
                using (var zip = new ZipArchive(tempStream, ZipArchiveMode.Create, true))
                {
                    using (var pbfStream = zip.CreateEntry(pbfFile).Open())
                    {
                        Serializer.Serialize(pbfStream, this);
                    }
                    using (var annotStream = zip.CreateEntry(annotFile).Open())
                    {
                        int[] intRefferedbyTokenInfosInInts = this._allIndexInfosRefferedByTokenInfos.Select(i => i.Number).ToArray();
                        int[] intRefferedbyTokenInfosInIntsZipped = intComp.compress(intRefferedbyTokenInfosInInts);
                        var intacc1 = new byte[intRefferedbyTokenInfosInIntsZipped.Length * 4];
                        // BlockCopy copies the compressed integers byte for byte in the machine's
                        // own byte order, and the loader reads them back as Int32 values.
                        System.Buffer.BlockCopy(intRefferedbyTokenInfosInIntsZipped, 0, intacc1, 0, intacc1.Length);
                        annotStream.Write(intacc1);
                    }
                }
                using (FileStream fileStream = new FileStream(zipFile, FileMode.Create))
                {
                    // Rewinds the stream, because writing the archive left the position at its
                    // end.
                    tempStream.Seek(0, SeekOrigin.Begin);
                    tempStream.CopyTo(fileStream);
                }
            }

        }
        /// <summary>
        /// Loads an extracted .pbf; deserializing runs ProtoAfterDeserialization. The compressed
        /// annex next to it is decompressed into a ".annexu" file only when that file is missing or
        /// older than the annex. That file is then opened as the postings stream for GetIndexInfos.
        /// </summary>
        public static SharedIndexRepository ProtoCreateFromUncompressedSerialization(string pbfFile)
        {
            if (!pbfFile.EndsWith(".pbf"))
            {
                throw new ArgumentException("This method should be called with an uncompressed filename .pbf");
            }
            var annotFile = pbfFile.Replace(".pbf", ".annex");
            var newAnnotFile = pbfFile.Replace(".pbf", ".annexu");
            SharedIndexRepository tmpRep;
            using (Stream pbfStream = new FileStream(pbfFile, FileMode.Open))
            {
                tmpRep = Serializer.Deserialize<SharedIndexRepository>(pbfStream);
            }
            var annotFileInfo = new FileInfo(annotFile);
            var newAnnotFileInfo = new FileInfo(newAnnotFile);
            if (!newAnnotFileInfo.Exists || (annotFileInfo.LastWriteTimeUtc > newAnnotFileInfo.LastWriteTimeUtc))
            {
                //uncompressed file is not there or outdated
                var intComp = new IntegratedIntCompressor();
                var accList = new List<int>();
                using (var fstream = new FileStream(annotFile, FileMode.Open))
                {
                    using var intacc = new BinaryReader(fstream);
                    // Reads Int32 values until EndOfStreamException marks the end of the file.
                    // Trailing bytes fewer than four are not read.
                    while (true)
                    {
                        try
                        {
                            var i = intacc.ReadInt32();
                            accList.Add(i);
                        }
                        catch (EndOfStreamException)
                        {
                            fstream.Close();
                            break;
                        }
                    }
                };
                // Decompressing gives back one integer per posting, in the order of
                // _allIndexInfosRefferedByTokenInfos at save time.
                var res = intComp.uncompress(accList.ToArray());
                using (var fstream = new FileStream(newAnnotFile, FileMode.Create))
                {
                    using var intacc2 = new BinaryWriter(fstream);
                    foreach (var i in res)
                    {
                        intacc2.Write(i);
                    }
                }
                ;

            }
            tmpRep.SetExtensionFileName(newAnnotFile);

            // Requests that the large object heap be compacted once, at the next blocking full
            // garbage collection. This is skipped on macOS and Mac Catalyst.
            if (!OperatingSystem.IsMacCatalyst() && !OperatingSystem.IsMacOS())
            {
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            }
            return tmpRep;
        }

        #endregion

    }
}
