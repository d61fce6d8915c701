/*
 * Keeps a per-ontology Azure table that records, for each linearization concept, the history of
 * codes assigned to it, which codes are reserved, and which codes have been released. Concept ids
 * become row keys through CleanId, and each row key gets a reversed-tick suffix, so the newest row
 * for a concept sorts first and GetCodeForAsync reads only that row, caching it per concept id.
 * AddOrUpdateCodeAsync validates a code through CheckCodeValidityAsync, then writes the new
 * history row and the reserved-code bookkeeping in one batch. InitializeAsync rebuilds the table
 * from the current tree, SetReleasedAsync marks the latest rows as released, and
 * SaveReleasedCodesAsync stores the released set in fixed-size chunks. SuggestedCodeAsync proposes
 * codes for categories from sibling, parent and residual rules, plus XCodeGenerator for the X
 * chapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Azure.Cosmos.Table;
using RENLAREL.Base;
using RENLAREL.ICD11;
using Serilog;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// Rows use three layouts in one table: concept history rows (partition "PK", key cleaned id +
    /// "_" + 19-digit reversed ticks), reserved-code rows (partition "PK", key "USEDCODES" + code),
    /// and released-code chunks (partition "RELEASEDCODES", keys "000", "001", …).
    /// </summary>
    public class AzureTableIdToCodeMapper : ILinearizationCodeAssigner
    {
        private readonly CloudTable _idToCodeMapTable;
        /// <summary>
        /// Keyed by ConceptID and holding the latest table row, or the shared no-code sentinel.
        /// Only AddOrUpdateCodeAsync removes entries, so writes made by anything else are not seen
        /// until this instance is recreated.
        /// </summary>
        private readonly Dictionary<string, IdToCodeMapEntity> _cache = new Dictionary<string, IdToCodeMapEntity>();
        /// <summary>
        /// Replaced by ChangeToANewVersion without clearing _cache or _releasedCodes, so cached
        /// rows and the released set carry over to the new linearization.
        /// </summary>
        private ILinearization _theLinearization;
        private readonly string _idToCodeMapTableName;

        public AzureTableIdToCodeMapper(string azureStorageUri, string azureStorageAccount, string azureStorageKey, ILinearization lin)
        {
            _theLinearization = lin;
            _idToCodeMapTableName = GetTableName(lin);
            StorageCredentials storageCredentials = new StorageCredentials(azureStorageAccount, azureStorageKey);
            CloudTableClient cloudTableClient = new CloudTableClient(new Uri(azureStorageUri), storageCredentials);
            _idToCodeMapTable = cloudTableClient.GetTableReference(_idToCodeMapTableName);
            // A single shared instance, so GetCodeInfoAsync can spot "no row found" by comparing
            // references with what GetCodeForAsync returned.
            _entity_NOCODEASSIGNED = new IdToCodeMapEntity { Code = _NOCODEASSIGNED, Released = false };
            // A brand-new table has no released chunks to load, so the generator is seeded only
            // when the table is already there.
            if (_idToCodeMapTable.Exists())
            {
                RefreshReleasedCodes();
            }
        }

        private void RefreshReleasedCodes()
        {
            // Blocks synchronously on the async read, because a constructor cannot await.
            XCodeGenerator.Instance.InitializeReleased(GetReleasedCodesAsync().GetAwaiter().GetResult());
        }

        public void ChangeToANewVersion(ILinearization lin)
        {
            // Only the linearization reference changes; the table name stays the one derived from
            // the linearization given to the constructor.
            _theLinearization = lin;
        }

        /// <summary>
        /// Ordered (search, replacement) pairs used by CleanId and, in reverse, by
        /// RevertFromCleanId; the static constructor fills it once per process.
        /// </summary>
        private static readonly List<Tuple<string, string>> map = new List<Tuple<string, string>>();
        public static string _NOCODEASSIGNED = "_NOCODEASSIGNED";
        private static readonly string _PARTITION_KEY_FOR_RELEASED_CODES = "RELEASEDCODES";
        private static readonly string _COMMONPARTITION_KEY_FOR_ENTITIES = "PK";
        private static readonly string _ROW_KEY_HEADER_FOR_USED_CODES = "USEDCODES";
        /// <summary>
        /// Code is _NOCODEASSIGNED and Released is false; it is never written to the table.
        /// </summary>
        private readonly IdToCodeMapEntity _entity_NOCODEASSIGNED;

        static AzureTableIdToCodeMapper()
        {
            // The map must be filled before any row key is built, which a static constructor
            // guarantees.
            InitCleaningMap();
        }

        /// <summary>
        /// Null until first loaded from the table; InitializeAsync(true) replaces it with an empty
        /// set it then fills.
        /// </summary>
        private HashSet<string> _releasedCodes;

        public async Task<HashSet<string>> GetReleasedCodesAsync()
        {
            // Lazy load: the first call reads the chunks, and later calls return the same set,
            // including any codes added since by InitializeAsync or SetReleasedAsync.
            if (_releasedCodes == null)
            {
                HashSet<string> releasedCodes = await ReadReleasedCodesAsync().ConfigureAwait(false);
                _releasedCodes = releasedCodes;
            }

            return _releasedCodes;
        }

        internal static void InitCleaningMap()
        {
            // The prefix pair comes first because the prefix contains slashes; if "/" were
            // replaced first the prefix would no longer match. For example, "a/b#c" becomes
            // "a@3b@5c".
            map.Add(new Tuple<string, string>("http://id.who.int/icd/entity/", "@1"));
            map.Add(new Tuple<string, string>("/", "@3"));
            map.Add(new Tuple<string, string>("\\", "@4"));
            map.Add(new Tuple<string, string>("#", "@5"));
            map.Add(new Tuple<string, string>("?", "@6"));
        }

        internal static string GetTableName(ILinearization lin)
        {
            // Underscores become "0" because Azure table names may hold only letters and digits;
            // an OntologyID of "ab_c" yields "IdToCodeMapTable000ab0c".
            return "IdToCodeMapTable" + "000" + lin.OntologyID.Replace("_", "0");
        }

        /// <summary>
        /// Call this one to initialize the coding table for the entire tree.
        /// </summary>
        /// <param name="released">send true if you want the release process to be initialized too</param>
        public async Task InitializeAsync(bool released)
        {
            // With released set, every category code written below is also collected as released
            // and saved as chunks at the end.
            if (released)
            {
                _releasedCodes = new HashSet<string>();
            }

            // The whole table is dropped, so every earlier code history and released chunk is lost
            // before the tree is written again.
            bool tableExists = await _idToCodeMapTable.ExistsAsync().ConfigureAwait(false);
            if (tableExists)
            {
                Log.Information("The table exists. Will remove it");
                try
                {
                    await _idToCodeMapTable.DeleteAsync().ConfigureAwait(false);
                    Log.Information("Table " + _idToCodeMapTableName + " deleted succesfully!");
                }
                catch (StorageException e)
                {
                    Log.Fatal(e, "Couldn't remove the existing table " + _idToCodeMapTableName);
                    throw;
                }
            }

            // Azure can refuse creation with a conflict while a just-deleted table with the same
            // name is still being removed, so creation is retried up to 100 times, 4 seconds
            // apart.
            int retries = 100;
            while (retries > 0)
            {
                retries--;
                try
                {
                    Log.Information("Creating table " + _idToCodeMapTableName);
                    await _idToCodeMapTable.CreateAsync().ConfigureAwait(false);
                    break;
                }
                catch (StorageException e)
                {
                    // Only conflict messages are retried; any other storage error is wrapped and
                    // thrown at once.
                    if (e.Message.Contains("Conflict"))
                    {
                        Log.Warning("Conflict occurred. Will retry again...");
                        await Task.Delay(4000).ConfigureAwait(false);
                        continue;
                    }
                    else
                    {
                        throw new Exception("Exception occurred", e);
                    }
                }
            }

            Log.Information("Table created successfully");

            // One history row per traversable concept, blocks included, inserted one at a time.
            // All rows get the same Released flag.
            foreach (ILinearizationConcept lcon in _theLinearization.TraversableConcepts().Cast<ILinearizationConcept>())
            {
                // Only categories count toward the released set, even though other kinds get
                // history rows too.
                if (released && lcon.TheClassKind == ClassKind.Category)
                {
                    _releasedCodes.Add(lcon.TheCode);
                }

                // Each row key carries the current reversed ticks, so rows written later in this
                // loop sort before earlier ones that share an id prefix.
                IdToCodeMapEntity entity = new IdToCodeMapEntity
                {
                    Code = lcon.TheCode,
                    Id = lcon.ConceptID,
                    Released = released,
                    RowKey = GetRowKey(lcon),
                    PartitionKey = GetPartionKey()
                };

                await _idToCodeMapTable.ExecuteAsync(TableOperation.Insert(entity)).ConfigureAwait(false);
            }
            // Chunks are saved only after all inserts, so a failure during the loop leaves no
            // released chunks in the new table.
            if (released)
            {
                await SaveReleasedCodesAsync().ConfigureAwait(false);
            }
        }

        private async Task<HashSet<string>> ReadReleasedCodesAsync()
        {
            // Reads a single query segment, then splits each chunk's "|"-joined Code back into
            // single codes. For example, a chunk "1A00|1A01" yields 1A00 and 1A01.
            TableQuery<IdToCodeMapEntity> query = new TableQuery<IdToCodeMapEntity>().Where(
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, _PARTITION_KEY_FOR_RELEASED_CODES));
            TableContinuationToken token = null;
            TableQuerySegment<IdToCodeMapEntity> rowKeys = await _idToCodeMapTable.ExecuteQuerySegmentedAsync(query, token).ConfigureAwait(false);
            HashSet<string> releasedCodes = new HashSet<string>();
            foreach (IdToCodeMapEntity entry in rowKeys)
            {
                // Split on "|" matches the separator SaveReleasedCodesAsync uses with string.Join.
                foreach (string code in entry.Code.Split('|'))
                {
                    releasedCodes.Add(code);
                }
            }
            return releasedCodes;
        }

        private async Task<HashSet<string>> ReadUsedCodesAsync()
        {
            // The row-key range above "USEDCODES" and below "USEDCODESz" selects the reserved-code
            // rows (keys "USEDCODES" + code) and leaves out concept history rows in the same
            // partition. Only the Code column is fetched.
            TableQuery<IdToCodeMapEntity> query = new TableQuery<IdToCodeMapEntity>().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, _COMMONPARTITION_KEY_FOR_ENTITIES), "and",
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.GreaterThan, _ROW_KEY_HEADER_FOR_USED_CODES)
                        , "and"
                        , TableQuery.GenerateFilterCondition(
                            "RowKey", QueryComparisons.LessThan, _ROW_KEY_HEADER_FOR_USED_CODES + "z"))))
                .Select(new List<string> { "Code" });

            TableContinuationToken token = null;
            HashSet<string> usedCodes = new HashSet<string>();
            // Follows continuation tokens until the service returns none, so every matching
            // segment is read.
            do
            {
                TableQuerySegment<IdToCodeMapEntity> rowKeys = await _idToCodeMapTable.ExecuteQuerySegmentedAsync(query, token).ConfigureAwait(false);
                token = rowKeys.ContinuationToken;
                foreach (IdToCodeMapEntity entry in rowKeys)
                {
                  if (entry!=null)
                    usedCodes.Add(entry.Code);
                }
            } while (token != null);
            return usedCodes;
        }

        private async Task SaveReleasedCodesAsync()
        {
            // Old chunks are deleted first so that a smaller set does not leave stale
            // higher-numbered chunks behind. All deletes share the released partition, so they fit
            // one batch.
            TableBatchOperation batchOperation = new TableBatchOperation();
            TableQuery<DynamicTableEntity> deleteQuery = new TableQuery<DynamicTableEntity>()
                .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, _PARTITION_KEY_FOR_RELEASED_CODES))
                .Select(new List<string> { "RowKey" });
            TableQuerySegment<DynamicTableEntity> rowKeys = await _idToCodeMapTable.ExecuteQuerySegmentedAsync(deleteQuery, null).ConfigureAwait(false);
            // An empty batch is not sent; a new table has no chunks yet.
            if (rowKeys.Any())
            {
                foreach (DynamicTableEntity entity in rowKeys)
                {
                    batchOperation.Delete(entity);
                }
                await _idToCodeMapTable.ExecuteBatchAsync(batchOperation).ConfigureAwait(false);
            }

            // Chunk count is the ceiling of count / 3000. For example, 7200 codes give 7200 / 3000
            // = 2, and 2 * 3000 = 6000 < 7200 raises it to 3 chunks: "000", "001" and "002" with
            // 3000, 3000 and 1200 codes.
            int numberPerRow = 3000;
            int numberOfPieceses = _releasedCodes.Count() / numberPerRow;
            if (numberOfPieceses * numberPerRow < _releasedCodes.Count())
                numberOfPieceses++;
            for (int i = 0; i < numberOfPieceses; i++)
            {
                // Skip/Take walk the same HashSet each pass, so the chunks split one enumeration
                // order of the set into consecutive slices.
                IEnumerable<string> seq = _releasedCodes.Skip(i * numberPerRow).Take(numberPerRow);
                // RowKey "000" style keys keep chunks ordered by index; InsertOrReplace overwrites
                // a chunk if one with that key exists.
                IdToCodeMapEntity itcme = new IdToCodeMapEntity
                {
                    Code = string.Join("|", seq),
                    RowKey = i.ToString("000"),
                    PartitionKey = _PARTITION_KEY_FOR_RELEASED_CODES
                };
                await _idToCodeMapTable.ExecuteAsync(TableOperation.InsertOrReplace(itcme)).ConfigureAwait(false);
            }
        }

        public async Task SetReleasedAsync()
        {
            // The total is used only for the progress line printed every 100 concepts.
            int full = _theLinearization.TraversableConcepts().Count();
            int count = 0;
            // Copies the loaded set, so additions below change this instance's set and not the one
            // returned by ReadReleasedCodesAsync.
            if (_releasedCodes == null)
            {
                HashSet<string> releasedCodes = await ReadReleasedCodesAsync().ConfigureAwait(false);
                _releasedCodes = new HashSet<string>(releasedCodes);
            }

            foreach (ILinearizationConcept lcon in _theLinearization.TraversableConcepts().Cast<ILinearizationConcept>())
            {
                if (count % 100 == 0)
                {
                    Console.WriteLine(count + " of " + full);
                }

                count++;
                // Concepts already flagged IsReleased are left alone, which also keeps their rows
                // unchanged.
                if (lcon.IsReleased) //The code might be already released (for XChapter)
                    continue;
                // Reads the latest history row, or the no-code sentinel, through the per-concept
                // cache.
                IdToCodeMapEntity entity = await GetCodeForAsync(lcon).ConfigureAwait(false);
                // The sentinel is never written, so concepts without any history row are skipped
                // rather than replaced.
                if (entity.Code == _NOCODEASSIGNED)
                    continue;
                // A category whose latest row has an empty code has nothing to release.
                if (entity.Code == "" && lcon.TheClassKind == ClassKind.Category) continue;

                // The concept's current TheCode, not the row's Code, is what joins the released
                // set.
                if (lcon.TheClassKind == ClassKind.Category && !_releasedCodes.Contains(lcon.TheCode))
                {
                    _releasedCodes.Add(lcon.TheCode);
                }

                // Sets the flag on the cached row object itself, so later GetCodeForAsync calls
                // see Released as true without reading again.
                entity.Released = true;
                try
                {
                    // Replace uses the row's ETag from the earlier read, so it fails if the row
                    // changed since then.
                    await _idToCodeMapTable.ExecuteAsync(TableOperation.Replace(entity)).ConfigureAwait(false);
                }
                catch (StorageException e)
                {
                    // On an exact "Conflict" message the concept is skipped after a 4-second wait
                    // and its row is not replaced; any other error is wrapped and rethrown.
                    if (e.Message == "Conflict")
                    {
                        Log.Warning("Conflict occurred. Will retry again...");
                        await Task.Delay(4000).ConfigureAwait(false);
                        continue;
                    }
                    else
                    {
                        throw new Exception("Exception occurred", e);
                    }
                }
            }

            // Rewrites all chunks from the updated set once the loop ends.
            await SaveReleasedCodesAsync().ConfigureAwait(false);
        }

        public string SuggestedCode(ILinearizationConcept lcon)
        {
            // Synchronous wrapper that blocks on SuggestedCodeAsync.
            return SuggestedCodeAsync(lcon).GetAwaiter().GetResult();
        }

        public async Task<(bool success, string message)> AddOrUpdateCodeAsync(ILinearizationConcept lcon, string code, bool forceUpdate = false)
        {
            // Non-categories are rejected before any table access.
            if (lcon.TheClassKind != ClassKind.Category)
            {
                return (false, "Only categories can be assigned codes");
            }
            // ICHI codes are upper-cased before validation and storage, so lower-case input is
            // accepted there.
            if (_theLinearization.LinearizationID == "ICHI")
            {
                code = code.ToUpper();
            }

            (bool success, string message) = await CheckCodeValidityAsync(lcon, code).ConfigureAwait(false);
            // Validation failure returns its message without any table access.
            if (!success)
            {
                return (false, message);
            }
            string partitionKey = GetPartionKey();
            string rowKeyPrefixWithoutTick = GetRowKeyWithoutTickSuffix(lcon);
            // The same range as in GetCodeForAsync: the "_" separator keeps out a longer id that
            // shares the prefix. Take(1) returns the lowest row key, the latest row.
            TableQuery<IdToCodeMapEntity> getLatestQuery = new TableQuery<IdToCodeMapEntity>().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey), "and",
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.GreaterThan, rowKeyPrefixWithoutTick + "_")
                        , "and"
                        , TableQuery.GenerateFilterCondition(
                            "RowKey", QueryComparisons.LessThan, rowKeyPrefixWithoutTick + "_9")))).Take(1); //Because it is sorted descending, we select only the topmost one.

            IdToCodeMapEntity entity = new IdToCodeMapEntity
            {
                Code = code,
                Id = lcon.ConceptID,
                Released = false,
                RowKey = GetRowKey(lcon),
                PartitionKey = partitionKey
            };
            TableContinuationToken token = null;
            TableQuerySegment<IdToCodeMapEntity> latestSegment = await _idToCodeMapTable.ExecuteQuerySegmentedAsync(getLatestQuery, token).ConfigureAwait(false);
            IdToCodeMapEntity latestEntry = latestSegment.FirstOrDefault();
            // A released latest row with a non-empty code blocks the change unless forceUpdate is
            // set; a concept with no history row passes.
            if (!forceUpdate && latestEntry != null && latestEntry.Released && latestEntry.Code != "")
            {
                return (false, "Cannot change the code of a released entity!");
            }

            // The new history row is always inserted, never replaced: its fresh reversed-tick key
            // makes it the latest row, and older rows stay as history.
            TableBatchOperation batchOperation = new TableBatchOperation();
            batchOperation.Insert(entity);
            // Reserved-code rows are kept only outside ICHI; for ICHI the batch holds just the
            // history row.
            if (_theLinearization.LinearizationID != "ICHI")
            {
                // Any reserved-code row for this code, released or not, means another concept took
                // it, and the whole assignment is refused.
                IdToCodeMapEntity entityCodeUsedForAnotherConcept = await GetCodeEntityAsync(code).ConfigureAwait(false);
                if (entityCodeUsedForAnotherConcept != null)
                {
                    return (false, "The code (" + code + ") is already being used at " + entityCodeUsedForAnotherConcept.Id);
                }
                // Reserves the new code under key "USEDCODES" + code, tied to this concept's id.
                IdToCodeMapEntity unReleasedCodeEntity = CreateUnreleasedCodeEntity(code, lcon.ConceptID);
                batchOperation.Insert(unReleasedCodeEntity);
                //Has no code yet or has a new code
                if (latestEntry != null && latestEntry.Code != code)
                {
                    // When the code changes, the old code's reservation is deleted, but only if
                    // that row is not released, so released codes stay reserved.
                    IdToCodeMapEntity oldUnreleased = await GetCodeEntityAsync(latestEntry.Code, true).ConfigureAwait(false);
                    if (oldUnreleased != null)
                    {
                        //Let's discard the old one because it is not used by anyone
                        batchOperation.Delete(oldUnreleased);
                    }
                }
            }
            // Every operation is in partition "PK", so the batch runs as one atomic transaction:
            // either all rows change or none do.
            await _idToCodeMapTable.ExecuteBatchAsync(batchOperation).ConfigureAwait(false);
            // Drops the cached row so the next GetCodeForAsync reads the newly inserted latest
            // row.
            _cache.Remove(lcon.ConceptID);

            return (true, "The code assignment completed successfully. (" + code + ")");
        }

        private IdToCodeMapEntity CreateUnreleasedCodeEntity(string code, string id)
        {
            // The reserved-code row for a code: partition "PK", key "USEDCODES" + code, pointing
            // back to the owning concept id.
            IdToCodeMapEntity entity = new IdToCodeMapEntity
            {
                Code = code,
                Released = false,
                RowKey = GetRowKeyFor(code),
                PartitionKey = _COMMONPARTITION_KEY_FOR_ENTITIES,
                Id = id
            };
            return entity;
        }

        private async Task<IdToCodeMapEntity> GetCodeEntityAsync(string code, bool onlyUnreleased = false)
        {
            // Exact row-key match, so at most one row comes back.
            string rowKeyPrefixWithoutTick = GetRowKeyFor(code);
            TableQuery<IdToCodeMapEntity> getLatestQuery = new TableQuery<IdToCodeMapEntity>().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, _COMMONPARTITION_KEY_FOR_ENTITIES), "and",
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowKeyPrefixWithoutTick)));
            TableQuerySegment<IdToCodeMapEntity> entries = await _idToCodeMapTable.ExecuteQuerySegmentedAsync(getLatestQuery, null).ConfigureAwait(false);
            // With onlyUnreleased, a released reservation returns null, which stops
            // AddOrUpdateCodeAsync from deleting it.
            if (onlyUnreleased)
                return entries.Where(e => !e.Released).FirstOrDefault();
            return entries.FirstOrDefault();
        }

        private string GetRowKeyFor(string code)
        {
            // Prefix shared with the ReadUsedCodesAsync range query; "1A00" gives "USEDCODES1A00".
            return _ROW_KEY_HEADER_FOR_USED_CODES + code;
        }

        public async Task<(bool success, string message)> CheckCodeValidityAsync(ILinearizationConcept entityBeingEdited, string code)
        {
            // A null concept is reported as a failure rather than throwing.
            if (entityBeingEdited == null)
            {
                return (false, "Could not find the entity");
            }

            // ICHI and the other linearizations follow separate rule sets; the other branch is
            // marked MMS below.
            if (_theLinearization.LinearizationID == "ICHI")
            {//ICHI

                ILinearizationConcept ichiTarget = _theLinearization.GetLinearizationConcept(ICD11RelatedExtensions.ICHITargetId);
                ILinearizationConcept ichiAction = _theLinearization.GetLinearizationConcept(ICD11RelatedExtensions.ICHIActionId);
                ILinearizationConcept ichiMeans = _theLinearization.GetLinearizationConcept(ICD11RelatedExtensions.ICHIMeansId);

                // Axis membership comes from ancestors; a concept under none of the three skips
                // the length checks.
                bool entityBeingEditedIsATarget = entityBeingEdited.TraverseAncestors().Contains(ichiTarget);
                bool entityBeingEditedIsAnAction = entityBeingEdited.TraverseAncestors().Contains(ichiAction);
                bool entityBeingEditedIsAMeans = entityBeingEdited.TraverseAncestors().Contains(ichiMeans);

                // Length rules: Target codes have 3 characters, Action and Means codes have 2.
                if (entityBeingEditedIsATarget && code.Length != 3)
                {
                    return (false, "The length of the code for an ICHI Target should be 3");
                }
                if (entityBeingEditedIsAnAction && code.Length != 2)
                {
                    return (false, "The length of the code for an ICHI Action should be 2");
                }
                if (entityBeingEditedIsAMeans && code.Length != 2)
                {
                    return (false, "The length of the code for an ICHI Means should be 2");
                }
                // Residual rules work both ways: "other" must end in Y and "unspecified" in Z, and
                // only those may end in Y or Z. An empty code throws here because Last() needs at
                // least one character.
                if (entityBeingEdited.IsResidualOther && code.Last() != 'Y')
                {
                    return (false, "The last code for a residual \"other\" should be Y");
                }
                if (entityBeingEdited.IsResidualUnspecified && code.Last() != 'Z')
                {
                    return (false, "The last code for a residual \"unspecified\" should be Z");
                }
                // The reverse check stops a non-residual from taking a Y or Z ending.
                if (code.Last() == 'Y' && !entityBeingEdited.IsResidualOther)
                {
                    return (false, "Only a residual \"other\" should have Y as the last code");
                }
                if (code.Last() == 'Z' && !entityBeingEdited.IsResidualUnspecified)
                {
                    return (false, "Only a residual \"unspecified\" should have Z as the last code");
                }

                //Checking whether it can be reassigned!
                //We need to search every release to see if it is in released or not. If not, we need to see if someone is using it!
                ILinearizationConcept[] suggestedReleasedIchiConcepts = _theLinearization.TraversableConcepts().Cast<ILinearizationConcept>().Where(e => e.TheCode == code).ToArray();
                // More than one concept in the current linearization already carrying the code is
                // refused outright.
                if (suggestedReleasedIchiConcepts.Length > 1)
                {
                    return (false, "This code (" + code + ") is a released code. It cannot be used");
                }
                // At most one match remains here; the name notwithstanding, it is the concept
                // currently holding the code in this linearization.
                ILinearizationConcept suggestedUnreleasedIchiConcept = suggestedReleasedIchiConcepts.FirstOrDefault();
                // No current holder, so the table's rows are checked for concepts that held this
                // code in any earlier version.
                if (suggestedUnreleasedIchiConcept == null)
                {
                    // Code does not exist yet, Now let's search within older releases
                    TableQuery<IdToCodeMapEntity> query = new TableQuery<IdToCodeMapEntity>().Where(TableQuery.GenerateFilterCondition("Code", QueryComparisons.Equal, code));
                    // Filters on the Code column across all partitions and reads only the first
                    // segment.
                    TableQuerySegment<IdToCodeMapEntity> codes = await _idToCodeMapTable.ExecuteQuerySegmentedAsync(query, null).ConfigureAwait(false);
                    // Row ids no longer found as concepts in this linearization are skipped. A
                    // Target is refused for any other known holder, while Action and Means are
                    // refused only by a holder on the same axis.
                    foreach (string rid in codes.Select(i => i.Id).Distinct())
                    {
                        IConcept iconcept = _theLinearization.GetConcept(rid);
                        if (iconcept == null)
                        {
                            continue;
                        }

                        // Any known earlier holder blocks a Target, whatever axis that holder is
                        // on.
                        if (entityBeingEditedIsATarget)
                        {
                            return (false, "This code (" + code + ") is a released Target code. It cannot be used");
                        }
                        else if (entityBeingEditedIsAnAction)
                        {
                            if (iconcept.TraverseAncestors().Contains(ichiAction))
                            {
                                return (false, "This code (" + code + ") is a released Action code. It cannot be used");
                            }
                        }
                        else if (entityBeingEditedIsAMeans)
                        {
                            if (iconcept.TraverseAncestors().Contains(ichiMeans))
                            {
                                return (false, "This code (" + code + ") is a released Means code. It cannot be used");
                            }
                        }
                    }
                }
                else
                {
                    //No need to check the whole releases. Since this is active in current release.
                    if (entityBeingEditedIsATarget)
                    {
                        // A current holder blocks a Target whatever axis the holder is on; Action
                        // and Means clash only within their own axis.
                        return (false, "This code is already used by another Target");
                    }
                    // Action and Means may share a code string with a concept on the other axis,
                    // so only same-axis use is refused.
                    bool beingUsedByAction = suggestedUnreleasedIchiConcept.TraverseAncestors().Contains(ichiAction);
                    bool beingUsedByMeans = suggestedUnreleasedIchiConcept.TraverseAncestors().Contains(ichiMeans);
                    if (entityBeingEditedIsAnAction & beingUsedByAction)
                    {
                        return (false, "This code is already used by another Action");
                    }
                    else if (entityBeingEditedIsAMeans & beingUsedByMeans)
                    {
                        return (false, "This code is already used by another Means");
                    }
                }
            }
            else
            {
                //MMS
                if (entityBeingEdited.TheLinearization.GetLinearizationConceptByCode(code) != null)
                {
                    // Any concept in the edited concept's linearization already carrying this code
                    // blocks it, including the concept itself if the code is unchanged.
                    return (false, "This code is already used by another entity in the classification");
                }

                //Checking whether it can be reassigned!
                //We need to search every release to see if it is in released or not. If not, we need to see if someone is using it!
                HashSet<string> releasedCodes = await GetReleasedCodesAsync().ConfigureAwait(false);
                // Released codes can never be reused, even when no concept holds them any more.
                if (releasedCodes.Contains(code))
                {
                    return (false, "This code (" + code + ") is a released code. It cannot be used");
                }

                // This check comes after the released check, so a released code is reported first
                // even for a non-category.
                if (entityBeingEdited.TheClassKind != ClassKind.Category)
                {
                    return (false, "You may assign codes only to categories");
                }

                if (!Regex.Match(code, "^[1-9A-HJ-NP-SV][A-HJ-NP-Z][0-9][0-9A-HJ-NP-Z](\\.[0-9A-HJ-NP-Z]([0-9A-HJ-NP-Z]){0,2})?$").Success &&
                    !Regex.Match(code, "^X[A-Z0-9]+$").Success)
                {
                    return (false, code + " is not a valid code");
                }

                // Parent and depth rules apply only outside the X codes.
                if (code.First() != 'X')
                {//Not in X
                    // A child cannot be coded before its category parent, since the child code
                    // must extend the parent's.
                    if (entityBeingEdited.Parent.TheClassKind == ClassKind.Category && entityBeingEdited.Parent.TheCode == _NOCODEASSIGNED)
                    {
                        return (false, "The parent of the entity does not have a code yet. First assign a code to the parent");
                    }
                    // Prefix rule: under parent 1A00, 1A00.1 passes and 1A01.1 fails.
                    if (entityBeingEdited.Parent.TheClassKind == ClassKind.Category && !code.StartsWith(entityBeingEdited.Parent.TheCode))
                    {
                        return (false, "The code is not compatible with the code of the parent. (it should start with parent's code)");
                    }
                    // Depth 1 expects 4 characters (1A00); depths 2, 3 and 4 expect 6, 7 and 8
                    // characters with the dot at index 4 (1A00.1, 1A00.11, 1A00.111). Deeper
                    // levels have no length check.
                    if (entityBeingEdited.LocalDepth == 1 && code.Length != 4)
                    {
                        return (false, "At this level the length of the code should be 4 and it should be like 1A00");
                    }
                    // Substring(4, 1) reads the fifth character, which must be the dot.
                    if (entityBeingEdited.LocalDepth == 2)
                    {
                        if (code.Length != 6 || code.Substring(4, 1) != ".")
                        {
                            return (false, "At this level the length of the code should be 6 and it should be like 1A00.1");
                        }
                    }
                    if (entityBeingEdited.LocalDepth == 3)
                    {
                        if (code.Length != 7 || code.Substring(4, 1) != ".")
                        {
                            return (false, "At this level the length of the code should be 7 and it should be like 1A00.11");
                        }
                    }
                    if (entityBeingEdited.LocalDepth == 4)
                    {
                        if (code.Length != 8 || code.Substring(4, 1) != ".")
                        {
                            return (false, "At this level the length of the code should be 8 and it should be like 1A00.111");
                        }
                    }
                }
            }
            return (true, "");//Good to go
        }

        public async Task GenerateAllCodesAsync()
        {
            // Copies the table's state onto the in-memory tree, one cached lookup per concept.
            foreach (ILinearizationConcept lcon in _theLinearization.TraversableConcepts().Cast<ILinearizationConcept>())
            {
                // Blocks are skipped and keep whatever code they had.
                if (lcon.TheClassKind != ClassKind.Block)
                {
                    IdToCodeMapEntity tableEntity = await GetCodeForAsync(lcon).ConfigureAwait(false);
                    // Concepts with no history row receive the string _NOCODEASSIGNED and
                    // IsReleased false from the sentinel.
                    lcon.SetCode(tableEntity.Code);
                    lcon.IsReleased = tableEntity.Released;
                }
            }
        }

        internal static string GetPartionKey()
        {
            // Every concept history row and reserved-code row shares this one partition, which
            // lets AddOrUpdateCodeAsync batch them.
            return _COMMONPARTITION_KEY_FOR_ENTITIES;
        }

        //This should return a key that is descending by date, and most recent ones, come first!
        internal static string GetRowKey(ILinearizationConcept lcon)
        {
            // Cleaning removes "/", "\\", "#" and "?", which Azure does not allow in row keys.
            string cleanId = CleanId(lcon.ConceptID);
            // DateTime.MaxValue.Ticks is 3155378975999999999; subtracting the current ticks gives
            // a number that shrinks over time, padded to 19 digits so string order matches numeric
            // order. A later write therefore sorts before an earlier one under ascending row-key
            // order.
            string secondsLeft = (DateTime.MaxValue.Ticks - DateTime.UtcNow.Ticks).ToString("d19");
            // The "_" separator lets range queries on cleaned id + "_" exclude longer ids that
            // merely start with the same characters.
            return cleanId + "_" + secondsLeft;
        }

        internal static string GetRowKeyWithoutTickSuffix(ILinearizationConcept lcon)
        {
            // The id part alone; callers append "_" and "_9" to bound the range of one concept's
            // history rows.
            return CleanId(lcon.ConceptID);
        }

        public async Task<IdToCodeMapEntity> GetCodeForAsync(ILinearizationConcept lcon)
        {
            // Cached results, including the no-code sentinel, are served without a table read.
            if (_cache.ContainsKey(lcon.ConceptID))
            {
                return _cache[lcon.ConceptID];
            }

            string partitionKey = GetPartionKey();
            string rowKeyPrefixWithoutTick = GetRowKeyWithoutTickSuffix(lcon);
            // Row keys between prefix + "_" and prefix + "_9" cover all 19-digit suffixes that
            // begin below 9. The table returns rows in ascending row-key order, so the first row
            // is the newest.
            TableQuery<IdToCodeMapEntity> query = new TableQuery<IdToCodeMapEntity>().Where(
                TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey), "and",
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.GreaterThan, rowKeyPrefixWithoutTick + "_")
                        , "and"
                        , TableQuery.GenerateFilterCondition(
                            "RowKey", QueryComparisons.LessThan, rowKeyPrefixWithoutTick + "_9")))).Take(1); //Because it is sorted descending, we select only the topmost one.

            TableContinuationToken token = null;
            TableQuerySegment<IdToCodeMapEntity> latestSegment = await _idToCodeMapTable.ExecuteQuerySegmentedAsync(query, token).ConfigureAwait(false);

            // Only the first row of the first segment is looked at.
            IdToCodeMapEntity entry = latestSegment.FirstOrDefault();
            // A concept without history rows caches the sentinel, so later calls also return it
            // until AddOrUpdateCodeAsync clears the entry.
            if (entry == null)
            {
                _cache.Add(lcon.ConceptID, _entity_NOCODEASSIGNED);
                return _entity_NOCODEASSIGNED;
            }

            // The range query should only match rows of this concept; a different id means the
            // row-key scheme and the stored Id disagree, and the call throws.
            if (entry.Id != lcon.ConceptID)
            {
                //This is not expected to happen!
                throw new Exception("Unexpected value! " + entry.Id + " " + lcon.ConceptID);
            }
            // Cached under the row's Id, which the check above made equal to the ConceptID.
            _cache.Add(entry.Id, entry);
            return _cache[lcon.ConceptID];
        }

        public async Task<(CodeStatus status, string info)> GetCodeInfoAsync(ILinearizationConcept con)
        {
            // Non-categories report NA with no info.
            if (con.TheClassKind != ClassKind.Category)
            {//This should not happen anyway
                return (CodeStatus.NA, null);
            }

            // A code found in the released set counts as released even if its latest row is not
            // flagged Released.
            HashSet<string> releasedCodes = await GetReleasedCodesAsync().ConfigureAwait(false);
            if (releasedCodes.Contains(con.TheCode))
            {
                return (CodeStatus.ReleasedCode, con.TheCode);
            }

            IdToCodeMapEntity entity = await GetCodeForAsync(con).ConfigureAwait(false);
            // An empty in-memory code is reported as Missing before the table state is examined.
            if (con.TheCode == "")//This is empty
            {
                return (CodeStatus.Missing, con.TheCode);
            }

            // Reference comparison with the shared sentinel means no history row exists for this
            // concept.
            if (entity == _entity_NOCODEASSIGNED)//NOCODEASSIGNED
            {
                return (CodeStatus.NoCode, null);
            }

            // The latest row's Released flag makes the concept's current code count as released.
            if (entity.Released)//It is released!
            {
                return (CodeStatus.ReleasedCode, con.TheCode);
            }

            // An unreleased row whose code matches the concept's code is UnreleasedCode.
            if (con.TheCode == entity.Code)
            {
                return (CodeStatus.UnreleasedCode, con.TheCode);
            }

            // The table holds a different, unreleased code, which is returned as info with status
            // UnreleasedCodeNew.
            return (CodeStatus.UnreleasedCodeNew, entity.Code);
        }

        public async Task<List<(ILinearizationConcept lcon, CodeStatus status, string info)>> GetCategoriesWithoutReleasedCodesAsync()
        {
            List<(ILinearizationConcept lcon, CodeStatus status, string info)> res = new List<(ILinearizationConcept lcon, CodeStatus status, string info)>();
            // For MMS, the generator is reset with every reserved and released code before any X
            // code is suggested below, so new X suggestions avoid codes already taken.
            if (_theLinearization.LinearizationID == "MMS")
            {
                // Despite the variable name, this set holds every reserved code, released ones
                // included.
                HashSet<string> unreleasedCodesFromDb = await ReadUsedCodesAsync().ConfigureAwait(false);
                IEnumerable<string> used = unreleasedCodesFromDb.Union(await GetReleasedCodesAsync().ConfigureAwait(false));
                // Reset receives a lazy Union, so the two sets are enumerated only when the
                // generator reads it.
                XCodeGenerator.Instance.Reset(used);
            }
            foreach (ILinearizationConcept lc in _theLinearization.TraversableConcepts().Cast<ILinearizationConcept>())
            {
                // For ICHI, concepts under the X chapter or the Interventions concept are left out
                // of the report.
                if (_theLinearization.LinearizationID == "ICHI")
                {
                    //We should not even check for Interventions
                    ILinearizationConcept ichiXChapter = _theLinearization.GetLinearizationConcept(ICD11RelatedExtensions.ICHIXChapterId);
                    ILinearizationConcept ichiInterventions = _theLinearization.GetLinearizationConcept(ICD11RelatedExtensions.ICHIInterventions);
                    // Both lookups run again for each concept; a concept whose ancestors include
                    // either is skipped.
                    if (lc.TraverseAncestors().Where(a => a == ichiXChapter || a == ichiInterventions).Any())
                    {
                        continue;
                    }
                }
                if (lc.TheClassKind == ClassKind.Category)
                {
                    (CodeStatus status, string info) codeInfo = await GetCodeInfoAsync(lc).ConfigureAwait(false);
                    // Categories whose table code matches their current code are left out of the
                    // list.
                    if (codeInfo.status == CodeStatus.UnreleasedCode)
                    {
                        //No need to add stuff that are not in this version or with a code that is the same as what we have.
                        continue;
                    }
                    // Missing and NoCode entries get a suggested code for MMS and an empty string
                    // otherwise, so info is never null for them.
                    if (codeInfo.status == CodeStatus.NoCode || codeInfo.status == CodeStatus.Missing)
                    {
                        if (_theLinearization.LinearizationID == "MMS")
                        {
                            // SuggestedCodeAsync calls GetCodeInfoAsync again for the same
                            // concept; the cache makes the repeat cheap.
                            string suggestedCode = await SuggestedCodeAsync(lc).ConfigureAwait(false);
                            res.Add((lc, codeInfo.status, suggestedCode));
                        }
                        else
                        {
                            res.Add((lc, codeInfo.status, ""));
                        }
                    }
                    else
                    {
                        res.Add((lc, codeInfo.status, codeInfo.info));
                    }
                }
            }
            return res;
        }


        public async Task<(bool success, string message)> AcceptAllSuggestedCodesForXChapter()
        {
            // Builds the full report first, which also resets the X-code generator for MMS.
            var res = await GetCategoriesWithoutReleasedCodesAsync().ConfigureAwait(false);
            // Only entries without a code whose suggestion starts with "X" are taken; non-MMS
            // suggestions are empty, so nothing is picked for them.
            IEnumerable<(ILinearizationConcept lcon, CodeStatus status, string info)> xCodes = res.Where(c => c.info.StartsWith("X") && (c.status == CodeStatus.NoCode || c.status == CodeStatus.Missing));
            bool result = true;
            string errorMessage = "";
            // Each assignment is tried on its own; a failure does not stop the rest, and earlier
            // successes stay written.
            foreach ((ILinearizationConcept lcon, CodeStatus status, string suggestedCode) in xCodes)
            {
                (bool success, string message) = await AddOrUpdateCodeAsync(lcon, suggestedCode).ConfigureAwait(false);
                if (!success)
                {
                    result = false;
                    // Messages are appended one after another with nothing between them.
                    errorMessage += message;
                }
            }
            if (result)
            {
                return (true, "The code assignment completed successfully");
            }
            return (false, errorMessage);
        }

        public async Task<string> SuggestedCodeAsync(ILinearizationConcept lcon)
        {
            // Non-categories get an empty string, not _NOCODEASSIGNED.
            if (lcon.TheClassKind != ClassKind.Category)
            {
                //This should not happen anyway
                return "";
            }
            (CodeStatus status, string suggestedCode) status = await GetCodeInfoAsync(lcon).ConfigureAwait(false);
            // When the table already holds a newer unreleased code, that code is returned as is,
            // without the validity check at the end.
            if (status.status == CodeStatus.UnreleasedCodeNew)
            {
                return status.suggestedCode;
            }
            // Stays _NOCODEASSIGNED when no rule below produces a code; that value still goes
            // through the validity check at the end.
            string suggested = _NOCODEASSIGNED;
            // X chapter codes come from the shared XCodeGenerator instead of the sibling and
            // parent rules.
            if (lcon.Chapter().ConceptID == ICD11RelatedExtensions.XChapterId)
            {
                suggested = XCodeGenerator.Instance.GetNewXChapterCode(lcon);
            }
            else if (lcon.IsResidualOther || lcon.IsResidualUnspecified)
            {//Suggest the Y / Z code if there is none yet!
                // Y marks a residual "other" and Z a residual "unspecified", matching the checks
                // in CheckCodeValidityAsync.
                string residualCode = lcon.IsResidualOther ? "Y" : "Z";
                if (lcon.LocalDepth == 1)
                {
                    // Without a category sibling there is no suggestion. The residual code reuses
                    // a sibling's 3-character stem. For example, 1A01 gives 1A0Y.
                    ILinearizationConcept anySibling = lcon.Siblings.Where(s => s.TheClassKind == ClassKind.Category).FirstOrDefault();
                    if (anySibling != null && anySibling.TheCode != "" && anySibling.TheCode != _NOCODEASSIGNED)
                    {
                        // Needs a sibling code at least 3 characters long, since Substring(0, 3)
                        // throws on shorter codes.
                        suggested = anySibling.TheCode.Substring(0, 3) + residualCode;
                    }
                }
                else if (lcon.LocalDepth == 2 && lcon.Parent.TheCode != "" && lcon.Parent.TheCode != _NOCODEASSIGNED)
                {
                    // At depth 2 the dot is added after the parent code: parent 1A00 gives 1A00.Y.
                    suggested = lcon.Parent.TheCode + "." + residualCode;
                }
                else if (lcon.LocalDepth > 2 && lcon.Parent.TheCode != "" && lcon.Parent.TheCode != _NOCODEASSIGNED)
                {
                    // Deeper levels append directly, since the parent already has a dot: parent
                    // 1A00.1 gives 1A00.1Z.
                    suggested = lcon.Parent.TheCode + residualCode;
                }
            }
            else
            {
                //This is not X, Y, nor Z
                if (lcon.LocalDepth == 1)
                {
                    //This is chapters or lptops
                    if (lcon.PreviousTopLevelCategory.TheCode != _NOCODEASSIGNED && lcon.PreviousTopLevelCategory.TheCode != "" && lcon.Siblings.Contains(lcon.PreviousTopLevelCategory))
                    {
                        //We will have some sibling on this level
                        string icd10StyleCode = lcon.PreviousTopLevelCategory.TheCode.Substring(1, 3);
                        // Uses characters 1 to 3 of the previous top-level code, dropping the
                        // chapter character; 1A01 gives A01, which is turned into a number and
                        // incremented.
                        int number = LinearizationCodeAssigner.CodeAssigner3CodeToNumber_D1E(icd10StyleCode);
                        // The first character comes from Base33 at the chapter's rank, and the
                        // rest from the incremented number converted back to three characters.
                        suggested = Bases.Instance.Base33[lcon.Chapter().Rank] + LinearizationCodeAssigner.CodeAssigner3NumberToCode_D1E(number + 1);
                    }
                }
                else
                {
                    //If its parent doesn't have a code, return
                    if (lcon.Parent.TheCode != _NOCODEASSIGNED && lcon.Parent.TheCode != "")
                    {
                        // Non-residual siblings whose code is not _NOCODEASSIGNED; their count
                        // offsets the new index.
                        IEnumerable<ILinearizationConcept> sibling = lcon.Siblings.Where(s => s.TheCode != _NOCODEASSIGNED && !s.IsResidualOther && !s.IsResidualUnspecified);
                        // Non-residual siblings still without a code, in sibling order; the
                        // concept's position among them picks its suffix.
                        IEnumerable<ILinearizationConcept> zeroSiblings = lcon.Siblings.Where(s => s.TheCode == _NOCODEASSIGNED && !s.IsResidualOther && !s.IsResidualUnspecified);
                        // If the concept is not among them, the loop runs to the end and index
                        // equals their count.
                        int index = 0;
                        foreach (ILinearizationConcept s in zeroSiblings)
                        {
                            if (s == lcon)
                            {
                                break;
                            }
                            index++;
                        }
                        // At depth 2 the dot is added first; deeper levels extend a parent code
                        // that already has one.
                        if (lcon.LocalDepth == 2)
                        {
                            suggested = lcon.Parent.TheCode + ".";//1A01.0
                        }
                        else
                        {
                            suggested = lcon.Parent.TheCode;
                        }
                        // Suffix is Base34 at position index + coded-sibling count. For example, 2
                        // coded siblings and a concept that is second among the uncoded ones
                        // (index 1) give parent code + "." + the Base34 entry at position 3 at
                        // depth 2.
                        suggested += Bases.Instance.Base34[index + sibling.Count()];
                    }
                }
            }
            (bool success, string message) = await CheckCodeValidityAsync(lcon, suggested).ConfigureAwait(false);
            // Every suggestion is checked against the same rules a manual assignment must pass.
            if (success)
            {
                return suggested;
            }
            Log.Error("Error occurred:" + message);//This should not happen
            // A rejected suggestion is logged and reported as _NOCODEASSIGNED rather than
            // returned.
            return _NOCODEASSIGNED;
        }

        internal static string CleanId(string input)
        {
            string val = input;
            // Pairs are applied in list order, so the prefix pair runs before the "/" pair.
            foreach ((string item1, string item2) in map)
            {
                val = val.Replace(item1, item2);
            }

            return val;
        }

        internal static string RevertFromCleanId(string input)
        {
            string val = input;
            // Reverse order undoes CleanId: "@3" and the other single-character markers go back
            // before "@1" is expanded.
            foreach ((string item1, string item2) in Enumerable.Reverse(map))
            {
                val = val.Replace(item2, item1);
            }

            return val;
        }

        void ILinearizationCodeAssigner.GenerateAllCodes(ILinearization lin)
        {
            // Blocks on GenerateAllCodesAsync, which works on the linearization this instance
            // holds, not on the lin argument.
            GenerateAllCodesAsync().Wait();
        }
    }
}
