/*
 * Compares two releases through one linearization, or through foundation-parent
 * pseudo-linearizations when the name starts with "pseudo-", and produces a flat sequence of
 * DiffItem rows. The constructor picks the old and new views, then builds _mergedOnt, a tree
 * holding the union of both releases' children, so an entity that moved gets one parent link from
 * each release. GetDiff walks that tree depth-first and calls GetDiffOne for each node with the
 * parent it was reached through. GetDiffOne classifies the entity, and one of the private builders
 * fills in the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.Base;
using RENLAREL.InMemory;
using RENLAREL.LinearizationsNS;

namespace RENLAREL.History
{
    public class VersionDiff
    {
        /// <summary>
        /// The views being compared: the linearizations themselves, or pseudo-linearizations
        /// wrapping them in pseudo mode.
        /// </summary>
        public IOntology _oldVersionOnt;
        public IOntology _newVersionOnt;
        /// <summary>
        /// Base linearizations in both modes; used for release URIs, window-entity checks and
        /// shoreline rows.
        /// </summary>
        public ILinearization _oldVersionLin;
        public ILinearization _newVersionLin;
        /// <summary>
        /// Union tree built once by the constructor and walked by GetDiff.
        /// </summary>
        public InMemoryOntology _mergedOnt;
        /// <summary>
        /// Ids whose children LoopChildren has already linked; stops a node reached through a
        /// second parent from relinking its subtree.
        /// </summary>
        private readonly HashSet<string> _alreadyProcessed = new HashSet<string>();

        /// <summary>
        /// Diff keys dropped before any classification, so they never appear in _whatsChanged or
        /// mark content as modified; a code difference is reported separately by GetDiffOne.
        /// </summary>
        private readonly string[] _ignoredProperties =
            {"Code", "ICD10Code", "LastUpdateDate", "WhatsChanged", "Type", "LinearizationSpecs"};

        /// <summary>
        /// Hierarchy keys removed before the content status is decided; only the indirect set below
        /// also marks the row IndirectlyModified.
        /// </summary>
        private readonly string[] _hierarchyAffectingParameters = {"LinearizationParent"};
        private readonly string[] _indirectlyHierarchyAffectingParameters = {"LinearizationAncestors", "LinearizationChildren"};

        /// <summary>
        /// Keys kept out of the content status but still listed in _whatsChanged.
        /// </summary>
        private readonly string[] _onlyFoundationAffectingParameters =
            {"Children", "Parents", "Ancestors"};

        public VersionDiff(InMemoryOntology oldOnt, InMemoryOntology newOnt, string useLinearization)
        {
            Console.WriteLine(
                $"Using:\r\nOld Version:{oldOnt.Date.ToString("yyyy MMM dd")} \r\nNew Version:{newOnt.Date.ToString("yyyy MMM dd")}");
            // The prefix test is case-insensitive, and Substring(7) drops the seven characters of
            // "pseudo-", so "Pseudo-abc" yields "abc".
            if (useLinearization.ToLower().StartsWith("pseudo-"))
            {
                var linearizationName = useLinearization.Substring(7);
                _oldVersionLin =  oldOnt.GetLinearization(linearizationName);
                _newVersionLin =  newOnt.GetLinearization(linearizationName);
                
                // The pseudo views become the compared ontologies while the base linearizations
                // stay in _oldVersionLin and _newVersionLin, which the shoreline checks in
                // GetDiffOne read.
                _oldVersionOnt = new PseudoLinearization(_oldVersionLin, "pseudomms", PseudoLinearizationTypeEnum.BasedOnFoundationParents);
                _newVersionOnt = new PseudoLinearization(_newVersionLin, "pseudomms", PseudoLinearizationTypeEnum.BasedOnFoundationParents);
                GenerateMergedLineariztion((ILinearization) _oldVersionOnt, (ILinearization) _newVersionOnt);
            }
            else
            {
                // Without the prefix, the linearization is both the compared view and the base
                // linearization.
                _oldVersionOnt = oldOnt.GetLinearization(useLinearization);
                _newVersionOnt = newOnt.GetLinearization(useLinearization);
                _oldVersionLin = (ILinearization) _oldVersionOnt;
                _newVersionLin = (ILinearization) _newVersionOnt;
                GenerateMergedLineariztion((ILinearization) _oldVersionOnt, (ILinearization) _newVersionOnt);
            }

      
        }

        /// <summary>
        /// Replaces _mergedOnt and seeds it with the union of both releases' root ids; Union drops
        /// a root shared by both, so each root is added once.
        /// </summary>
        private IOntology GenerateMergedLineariztion(ILinearization linearization1, ILinearization linearization2)
        {
            _mergedOnt = new InMemoryOntology("Merged Linearization", "MergedLin", "1");
            var rootIds = linearization1.RootConcepts.Select(r => r.ConceptID)
                .Union(linearization2.RootConcepts.Select(r => r.ConceptID));
            foreach (var id in rootIds)
            {
                // A root of one release may already be in the tree as a child in the other.
                var con = (InMemoryConcept) _mergedOnt.GetConcept(id) ?? new InMemoryConcept(id, _mergedOnt);
                _mergedOnt.AddRootConcept(con);
                LoopChildren(con);
            }

            return _mergedOnt;
        }

        /// <summary>
        /// Links every child id from either release under p, creating a node the first time an id
        /// is seen, and recurses depth-first. An entity whose parent differs between releases is
        /// reached twice and ends up with two parents, one per release, which GetDiff later turns
        /// into a MovedFrom row and a MovedTo row.
        /// </summary>
        private void LoopChildren(InMemoryConcept p)
        {
            var id = p.ConceptID;
            // A node whose children are already linked returns here, so reaching it through a
            // second parent adds only the parent link made by the caller.
            if (_alreadyProcessed.Contains(id))
            {
                return;
            }

            // Either lookup is null when the entity exists in only one release; ChildrenIds then
            // uses the other one alone.
            var oldOntEntity = _oldVersionOnt.GetConcept(id);
            var newOntEntity = _newVersionOnt.GetConcept(id);

            foreach (var childrenId in ChildrenIds(oldOntEntity, newOntEntity))
            {
                var childNode = (InMemoryConcept) _mergedOnt.GetConcept(childrenId);
                if (childNode == null)
                {
                    childNode = new InMemoryConcept(childrenId, _mergedOnt);
                    _mergedOnt.AddConcept(childNode);
                }
                    

                childNode.AddParent(p);
                // The id is recorded inside the loop, so a node with no children is never
                // recorded; its loop is empty on any later visit anyway.
                _alreadyProcessed.Add(id);
                LoopChildren(childNode);
            }
        }

        /// <summary>
        /// Old-release children in order, then new-release children not yet seen; for example, old
        /// [A,B] and new [B,C] give [A,B,C].
        /// </summary>
        private IEnumerable<string> ChildrenIds(IConcept oldOntEntity, IConcept newOntEntity)
        {
            var result = new List<string>();
            if (oldOntEntity != null)
            {
                foreach (var child in oldOntEntity.Children)
                {
                    result.Add(child.ConceptID);
                }
            }
          

            if (newOntEntity != null)
            {
                foreach (var child in newOntEntity.Children)
                {
                    if (!result.Contains(child.ConceptID))
                    {
                        result.Add(child.ConceptID);
                    }
                }
            }

            return result;
        }

  

        /// <summary>
        /// Lazy depth-first walk. With no entity, it starts at each merged root with depth 0;
        /// otherwise it yields the entity's row, tagged with its depth, before any descendants.
        /// Each row is judged relative to parent, the node the walk came through.
        /// </summary>
        public IEnumerable<DiffItem> GetDiff(IConcept entity = null, IConcept parent = null, int depth = -1)
        {
            if (entity == null)
            {
                foreach (var c in _mergedOnt.RootConcepts)
                {
                    foreach (var d in GetDiff(c, null, 0))
                    {
                        yield return d;
                    }
                }
            }
            else
            {
                var res = GetDiffOne(entity, parent);
                res._depth = depth;
                yield return res;

                // A MovedFrom row marks the entity's old position. Its subtree is skipped there
                // and walked under the new parent, where the entity gets a MovedTo row, so the
                // shared merged children are not reported twice.
                if (res._hiearchyDiffStatus != HiearchyDiffStatusEnum.MovedFrom)
                {
                    var children = entity.Children;
                    foreach (var child in children)
                    {
                        foreach (var d in GetDiff(child, entity, depth + 1))
                        {
                            yield return d;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Classifies one merged node in a fixed order: absent from the old view, absent from the
        /// new view, identical release dates, pseudo shoreline crossing, then parent comparison.
        /// The first match decides the row, and only the last path can add a code change.
        /// </summary>
        public DiffItem GetDiffOne(IConcept entity, IConcept parent)
        {
            string oldVersionName;
            string newVersionName;

            // When the previous release does not exist, Date throws the caught exception and
            // oldVersionName stays null, so it never equals the new name.
            try
            {
                oldVersionName = _oldVersionOnt.Date.ToString("dd-MM-yyyy");
            }
            catch (PreviousVersionDoesNotExistException)
            {
                oldVersionName = null;
            }

            newVersionName = _newVersionOnt.Date.ToString("dd-MM-yyyy");

            if (oldVersionName == null && newVersionName == null)
            {
                throw new RENLARELException("Cannot have both as null!");
            }

            // An entity missing from the old view has either crossed from below the boundary, when
            // the foundation had it and it is not a window entity, or is new. A window entity is
            // reported as unchanged; one missing from the base linearization is none.
            if (_oldVersionOnt.GetConcept(entity.URI) == null)
            {
                ILinearization OLDVERSION_lin = _oldVersionOnt as ILinearization;
                if (OLDVERSION_lin != null)
                {
                    var oldConceptInFoundation = OLDVERSION_lin.TheOntology.GetConcept(entity.URI);
                    // Using ?. together with != true treats an entity with no linearization
                    // concept the same as a non-window entity.
                    if (oldConceptInFoundation != null && _newVersionLin.GetLinearizationConcept(entity.URI)?.IsWindowEntity() != true)
                    {
                        return MovedAboveShoreline(_newVersionLin.GetConcept(entity.URI));
                    }
                }


                if (_newVersionLin.GetLinearizationConcept(entity.URI)?.IsWindowEntity() != true)
                {
                    return NewEntity(entity.URI);
                }

                return NoChanges(entity.URI);
            }

            // Mirrors the case above for an entity present only in the old view: it has crossed
            // below the boundary, been removed, or is an unchanged window entity.
            if (_newVersionOnt.GetConcept(entity.URI) == null)
            {
                ILinearization NEWVersion_lin = _newVersionOnt as ILinearization;
                if (NEWVersion_lin != null)
                {
                    var newConceptInFoundation = NEWVersion_lin.TheOntology.GetConcept(entity.URI);
                    if (newConceptInFoundation != null && _oldVersionLin.GetLinearizationConcept(entity.URI)?.IsWindowEntity() != true)
                    {
                        return MovedUnderShoreline(_oldVersionLin.GetConcept(entity.URI));
                    }
                }


                if (_oldVersionLin.GetLinearizationConcept(entity.URI)?.IsWindowEntity() != true)
                {
                    return RemovedEntity(entity.URI);
                }

                return NoChanges(entity.URI);
            }

            // Dates are formatted only to the day, so two releases from the same day report every
            // shared entity as unchanged.
            if (oldVersionName == newVersionName)
            {
                return NoChanges(entity.URI);
            }

            var newVersionEntity = _newVersionOnt.GetConcept(entity.URI);
            var oldVersionEntity = _oldVersionOnt.GetConcept(entity.URI);

            string newParent = null;
            string oldParent = null;
            string expectedParent = null;
            DiffItem res;
            
            // In pseudo mode both concepts are PseudoLinearizationConcept. A change in whether the
            // entity has a base-linearization concept is reported as a shoreline move before any
            // parent check.
            if (oldVersionEntity.TheOntology is PseudoLinearization)
            {
                var oldVersionPseudo = (PseudoLinearizationConcept) oldVersionEntity;
                var newVersionPseudo = (PseudoLinearizationConcept) newVersionEntity;
                var oldConceptInFoundation = oldVersionPseudo.ConceptInBaseLin != null;
                var newConceptInFoundation = newVersionPseudo.ConceptInBaseLin != null;
                if (oldConceptInFoundation != newConceptInFoundation)
                {
                    if (oldConceptInFoundation)
                    {
                        return MovedUnderShoreline(oldVersionPseudo);
                    }

                    return MovedAboveShoreline(newVersionPseudo);
                }
            }

            // expectedParent is the merged-tree parent the walk came through, or null at a root.
            if (parent != null)
            {
                expectedParent = parent.ConceptID;
            }

            // oldParent is read from the new-release entity and newParent from the old-release
            // entity. Single() allows at most one parent per view and throws
            // InvalidOperationException otherwise.
            if (newVersionEntity.Parents.Any())
            {
                oldParent = newVersionEntity.Parents.Single().ConceptID;
            }

            
       
            if (oldVersionEntity.Parents.Any())
            {
                newParent = oldVersionEntity.Parents.Single().ConceptID;
            }


            // Example: E sits under P1 in the old release and under P2 in the new one, so it
            // appears under both in the merged tree. Reached via P2, oldParent=P2 matches and
            // newParent=P1 does not, giving MovedTo with P1's title. Reached via P1, the next
            // branch gives MovedFrom with P2's title. A null parent is reported as ROOT.
            if (oldParent == expectedParent && newParent != expectedParent)
            {
                if (newParent == null)
                {
                    res = MovedTo(entity.URI, "ROOT");
                }
                else
                {
                    res = MovedTo(entity.URI, _oldVersionOnt.GetConcept(newParent).GetPreferredTerm(Language.EN));
                }
            }
            else if (newParent == expectedParent && oldParent != expectedParent)
            {
                if (oldParent == null)
                {
                    res = MovedFrom(entity.URI, "ROOT");
                }
                else
                {
                    res = MovedFrom(entity.URI, _newVersionOnt.GetConcept(oldParent).GetPreferredTerm(Language.EN));
                }
            }
            else
            {
                // Reached when both parents equal the walk's parent, or neither does; the content
                // is then compared.
                res = Changed(entity.URI);
            }

            // A code that differs between two linearization concepts is appended to whichever row
            // was chosen, for example " Code(A=>B)". Appending to a null _whatsChanged yields just
            // that text.
            ILinearizationConcept newLinConcept = newVersionEntity as ILinearizationConcept;
            if (newLinConcept != null)
            {
                ILinearizationConcept oldLinConcept = oldVersionEntity as ILinearizationConcept;
                if (oldLinConcept != null && oldLinConcept.TheCode != newLinConcept.TheCode)
                {
                    res._codeChange = true;
                    var change = " Code(" + oldLinConcept.TheCode + "=>" + newLinConcept.TheCode + ")";
                    res._whatsChanged += change;
                }
            }

            return res;
        }

        /// <summary>
        /// Row for an entity that left the linearization while staying in the foundation. Only the
        /// old URI and old title are filled, both read from the old base linearization by id.
        /// </summary>
        private DiffItem MovedUnderShoreline(IConcept con)
        {
            return new DiffItem(con.ConceptID)
            {
                _contentDiffStatus = ContentDiffStatusEnum.NotApplicable,
                _hiearchyDiffStatus = HiearchyDiffStatusEnum.MovedUnderShoreline,
                _details = "",
                _newReleaseUri = "",
                _oldReleaseUri = _oldVersionLin.GetConcept(con.ConceptID).URI,
                _chapter = GetChapter(con),
                _title = _oldVersionLin.GetConcept(con.ConceptID).GetPreferredTerm(Language.EN)
            };
        }

        /// <summary>
        /// Counterpart for an entity that entered the linearization: the new URI and title come
        /// from the new base linearization.
        /// </summary>
        private DiffItem MovedAboveShoreline(IConcept con)
        {
            return new DiffItem(con.ConceptID)
            {
                _contentDiffStatus = ContentDiffStatusEnum.NotApplicable,
                _hiearchyDiffStatus = HiearchyDiffStatusEnum.MovedAboveShoreline,
                _details = "",
                _newReleaseUri = _newVersionLin.GetConcept(con.ConceptID).URI,
                _oldReleaseUri = "",
                _chapter = GetChapter(con),
                _title = _newVersionLin.GetConcept(con.ConceptID).GetPreferredTerm(Language.EN)
            };
        }

        /// <summary>
        /// Compares simplified English views of both releases and sets the content status from the
        /// diff keys. Here the hierarchy status is set only for indirect changes.
        /// </summary>
        private DiffItem Changed(string id)
        {
            var oldVersionEntity = _oldVersionOnt.GetConcept(id);
            var newVersionEntity = _newVersionOnt.GetConcept(id);
            var oldVersion = new SimplifiedConcept(oldVersionEntity, Language.EN);
            var newVersion = new SimplifiedConcept(newVersionEntity, Language.EN);
            var diffs = oldVersion.Diff(newVersion, true, false).ToList();
            var oldVersionRaw = _oldVersionOnt.GetConcept(id);
            var newVersionRaw = _newVersionOnt.GetConcept(id);
            var res = new DiffItem(id)
            {
                _title = oldVersionRaw.GetPreferredTerm(Language.EN),
                _chapter = GetChapter(newVersionRaw),
                _oldReleaseUri = _oldVersionLin.GetConcept(id)?.URI,
                _newReleaseUri = _newVersionLin.GetConcept(id)?.URI,
            };

            // Example: keys Code, Title, LinearizationChildren and Parents. Code is ignored, and
            // LinearizationChildren sets IndirectlyModified. Only Title survives the exclusions,
            // so the content is Modified, _whatsChanged is "Title, LinearizationChildren, Parents"
            // and _details holds one name/value pair for Title.
            var diffKeys = diffs.Select(d => d.Key).ToList();
            var filteredDifKeys =
                diffKeys.Where(e => !_ignoredProperties.Contains(e)).ToList();

            if (_indirectlyHierarchyAffectingParameters.Intersect(filteredDifKeys).Any())
            {
                res._hiearchyDiffStatus = HiearchyDiffStatusEnum.IndirectlyModified;
            }
            
            var fineGrainedDiffs =
                filteredDifKeys.Except(_hierarchyAffectingParameters).Except(_indirectlyHierarchyAffectingParameters).Except(_onlyFoundationAffectingParameters);

            if (fineGrainedDiffs.Any())
            {
                res._contentDiffStatus = ContentDiffStatusEnum.Modified;
            }
            else
            {
                res._contentDiffStatus = ContentDiffStatusEnum.Unchanged;
            }

            // The rename affects only the summary text; _details keeps the raw key names.
            var processedForBetterReading =
                filteredDifKeys.Select(k => k.Replace("AggregatedFoundationEntities", "IndexEntries")).ToList();
            res._whatsChanged = string.Join(", ", processedForBetterReading);

            // Each fine-grained key becomes an HTML pair of its name and the diff entry's Value;
            // SingleOrDefault throws if a key occurs twice in diffs. _details starts null, and
            // concatenation treats it as empty.
            foreach (var mcp in fineGrainedDiffs)
            {
                var valueAfter = diffs.Where(d => d.Key == mcp).SingleOrDefault().Value;
                res._details +=
                    "<div class='modifiedpname'>" + mcp + "</div><div class='diff'>" + valueAfter +
                    "</div>";
            }

            return res;
        }

        /// <summary>
        /// Title and chapter come from the old view, since the new view lacks the entity.
        /// </summary>
        private DiffItem RemovedEntity(string id)
        {
            var oldVersionRaw = _oldVersionOnt.GetConcept(id);
            return new DiffItem(id)
            {
                _contentDiffStatus = ContentDiffStatusEnum.NotApplicable, 
                _hiearchyDiffStatus = HiearchyDiffStatusEnum.Removed,
                _title = oldVersionRaw.GetPreferredTerm(Language.EN),
                _details = "",
                _chapter = GetChapter(oldVersionRaw),
                _oldReleaseUri =  _oldVersionLin.GetConcept(id)?.URI,
                _newReleaseUri = ""
            };
        }

        /// <summary>
        /// Returns null for a concept that is not a linearization concept; otherwise returns the id
        /// of the concept given by Chapter().
        /// </summary>
        private string GetChapter(IConcept c)
        {
            var c1 = c as ILinearizationConcept;
            if (c1 == null)
            {
                return null;
            }

            return c1.Chapter().ConceptID;
        }

        /// <summary>
        /// Title and chapter come from the new view; ?. leaves the URI null when the base
        /// linearization lacks the id.
        /// </summary>
        private DiffItem NewEntity(string id)
        {
            var newVersionRaw = _newVersionOnt.GetConcept(id);
            return new DiffItem(id)
            {
                _contentDiffStatus = ContentDiffStatusEnum.NotApplicable,
                _hiearchyDiffStatus = HiearchyDiffStatusEnum.NewlyAdded,
                _title = newVersionRaw.GetPreferredTerm(Language.EN),
                _details = "",
                _chapter = GetChapter(newVersionRaw),
                _oldReleaseUri = "",
                _newReleaseUri = _newVersionLin.GetConcept(id)?.URI,
            };
        }

        /// <summary>
        /// Row at the entity's new position; the details name the parent it was under before, or
        /// ROOT.
        /// </summary>
        private DiffItem MovedTo(string id, string titleOfParentBefore)
        {
            var newVersionRaw = _newVersionOnt.GetConcept(id);
            return new DiffItem(id)
            {
                _contentDiffStatus = ContentDiffStatusEnum.NotApplicable,
                _hiearchyDiffStatus = HiearchyDiffStatusEnum.MovedTo,
                _title = newVersionRaw.GetPreferredTerm(Language.EN),
                _details = "Old location was under :" + titleOfParentBefore,
                _chapter = GetChapter(newVersionRaw),
                _oldReleaseUri =  _oldVersionLin.GetConcept(id)?.URI,
                _newReleaseUri = _newVersionLin.GetConcept(id)?.URI
            };
        }

        /// <summary>
        /// Row at the entity's old position; the details name the new parent, or ROOT, and GetDiff
        /// stops descending here.
        /// </summary>
        private DiffItem MovedFrom(string id, string titleOfNewParent)
        {
            var newVersionRaw = _newVersionOnt.GetConcept(id);
            return new DiffItem(id)
            {
                _contentDiffStatus = ContentDiffStatusEnum.NotApplicable,
                _hiearchyDiffStatus = HiearchyDiffStatusEnum.MovedFrom,
                _title = newVersionRaw.GetPreferredTerm(Language.EN),
                _details = "New location is under:" + titleOfNewParent,
                _chapter = GetChapter(newVersionRaw),
                _oldReleaseUri = _oldVersionLin.GetConcept(id)?.URI,
                _newReleaseUri = _newVersionLin.GetConcept(id)?.URI,
            };
        }

        /// <summary>
        /// Both statuses are Unchanged; the title and chapter are read from the new view.
        /// </summary>
        private DiffItem NoChanges(string id)
        {
            var newVersionRaw = _newVersionOnt.GetConcept(id);
            return new DiffItem(id)
            {
                _contentDiffStatus = ContentDiffStatusEnum.Unchanged,
                _hiearchyDiffStatus = HiearchyDiffStatusEnum.Unchanged,
                _title = newVersionRaw.GetPreferredTerm(Language.EN),
                _details = "",
                _chapter = GetChapter(newVersionRaw),
                _oldReleaseUri = _oldVersionLin.GetConcept(id)?.URI,
                _newReleaseUri = _newVersionLin.GetConcept(id)?.URI,
            };
        }
    }
}
