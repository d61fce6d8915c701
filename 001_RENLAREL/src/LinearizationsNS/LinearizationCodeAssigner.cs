/*
 * Computes the codes for every concept of a linearization. MMS codes come from the tree position:
 * chapters from their rank, top-level categories from a three-character number placed in runs of
 * 34, and children from their parent's code plus one character. Concepts under the X chapter get
 * codes from the XCodeGenerator singleton, which probes from the numeric tail of the concept id.
 * Other linearizations reuse the code of the same concept in MMS where that is a category.
 * Otherwise they build a code from the MMS parent, the local parent or a running pool, ending with
 * a per-linearization suffix. Runs should go through GenerateAllCodes, because codes read the
 * codes already given to parents and earlier categories, and the shared counters and used sets are
 * reset around each run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.Base;
using RENLAREL.ICD11;
using Serilog;
using Microsoft.Azure.Cosmos.Table;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// Azure table row that pairs a concept id with its code and a released flag; the key fields
    /// come from TableEntity.
    /// </summary>
    public class IdToCodeMapEntity : TableEntity
    {
        public string Code { get; set; }
        public string Id { get; set; }
        public bool Released { get; set; }
    }

    public class LinearizationCodeAssigner : ILinearizationCodeAssigner
    {
        /// <summary>
        /// Number form of the next pool code. GetTopLevelFromPool reads it and then increments it.
        /// It is set to the value of "V00" in the constructor and again after every
        /// GenerateAllCodes run.
        /// </summary>
        private int nextAdditionalCodeForMMSDerivedNo;
        private readonly string initialAdditionalCodeOffsetForMMSDerived = "V00";
        // children of this concept use these additional codes
        private readonly Dictionary<ILinearizationConcept, int> childrenUsedAdditionalCodes = new();
        // when a concept has no direct counterpart from MMS (which can happen in any
        // derived), the code assigned is generated from the parent counterpart (if any),
        // or, otherwise, based on this initial code, which is incremented using the
        // nextAdditionalCodeForMMSDerivedNo member
        public LinearizationCodeAssigner()
        {
            nextAdditionalCodeForMMSDerivedNo = CodeAssigner3CodeToNumber_D1E(initialAdditionalCodeOffsetForMMSDerived);
        }

        /// <summary>
        /// Clears the X-chapter generator's used numbers first, so X codes from an earlier run do
        /// not block slots. It then codes concepts in traversal order, which matters because MMS
        /// child codes are built from con.Parent.TheCode and top-level codes from the previous
        /// top-level category's code.
        /// </summary>
        public void GenerateAllCodes(ILinearization lin)
        {
            XCodeGenerator.Instance.Reset();

            foreach (ILinearizationConcept c in lin.TraversableConcepts())
            {
                var newCode = GenerateCode(c);
                c.SetCode(newCode);
            }
            
            // Restores the pool counter and clears the per-parent counters for the next run. A
            // direct GenerateCode call outside GenerateAllCodes continues from whatever state is
            // left.
            RefreshCodeAssigner();
        }

        private void RefreshCodeAssigner()
        {
            nextAdditionalCodeForMMSDerivedNo = CodeAssigner3CodeToNumber_D1E(initialAdditionalCodeOffsetForMMSDerived);
            childrenUsedAdditionalCodes.Clear();
        }

        /// <summary>
        /// MMS is coded from its own tree. Any other linearization looks up the concept with the
        /// same ConceptID in MMS, which may be null, and derives its code from that. The ontology
        /// must expose MMS, or a RENLARELException is thrown.
        /// </summary>
        public string GenerateCode(ILinearizationConcept con)
        {
            if (con.TheLinearization.LinearizationID == "MMS")
            {
                return CodeAssignerForMMS(con);
            }
            else
            {
                var mms = ((ILinearizableOntology)con.TheConcept.TheOntology).GetLinearization("MMS");
                if (mms == null)
                    throw new RENLARELException("The morbidity linearization does not exist");
                var mmsEntity = mms.GetLinearizationConcept(con.ConceptID);
                return GetCodeForMMSDerivedLinearization(con, mms, mmsEntity);
            }
        }

        public string CodeAssignerForMMS(ILinearizationConcept con)
        {
            if (con.TheClassKind == ClassKind.Chapter)
            {
                if (con.ConceptID == ICD11RelatedExtensions.XChapterId)
                    return "X";
                if (con.ConceptID == ICD11RelatedExtensions.VChapterId)
                    return "V";
                var r = con.Rank;
                // Rank is zero-based, so rank 0 gives "01" and rank 11 gives "12".
                return string.Format("{0:00}", r + 1);
            }
            else if (con.TheClassKind == ClassKind.Block)
            {
                return "";
            }
            else if (con.Chapter().ConceptID == ICD11RelatedExtensions.XChapterId)
            {
                // Every non-block concept under the X chapter is coded by XCodeGenerator, whatever
                // its depth.
                return XCodeGenerator.Instance.GetXChapterCode(con);
            }
            
            if (con.IsTopLevelCategory)
            {
                var prev = con.PreviousTopLevelCategory;

                if (prev == null)
                {
                    // The first top-level category, the one with no earlier top-level category, is
                    // fixed at "1A00".
                    return "1A00";
                }

                string rootCodePart;
                // The first character comes from the root: X or V for those chapters, otherwise
                // Base33 at the root's rank.
                if (con.RootConcept.ConceptID == ICD11RelatedExtensions.XChapterId)
                rootCodePart = "X";
                else if (con.RootConcept.ConceptID == ICD11RelatedExtensions.VChapterId)
                rootCodePart = "V";
                else 
                rootCodePart = Bases.Instance.Base33[con.RootConcept.Rank];

                // A previous category under another root means this is the first one in its
                // chapter, so numbering restarts at "A00".
                if (prev.RootConcept != con.RootConcept)
                {
                    //should not really happen now, but can happen later
                    return rootCodePart + "A00";
                }

                //the first two numbers are always the ones from its parent as this is a new top
                //level child
                
                int newCode = GetNewCodeForTopLevelCategory(con);
                
                // Appends the three-character form of the number. Overflow gives '*' characters
                // and a logged error, not an exception.
                return rootCodePart + CodeAssigner3NumberToCode_D1E(newCode, con);
            }
            else
            {
                //we now have codes that are siblings of another code, such as 0A2A.0, 0A2A.1 and 0A2A.2  - as well as top level children

                if (con.LocalDepth >= 2)
                {
                    // At local depth 2 the parent holds a four-character top-level code, so a dot
                    // separates the new character, e.g. "1A00" becomes "1A00." plus one character.
                    // Deeper levels append one character with no dot.
                    string betweenCodeBlocks = "";
                    if (con.LocalDepth == 2)
                        betweenCodeBlocks = ".";
                    // Residuals take the fixed characters Y and Z whatever their rank.
                    if (con.IsResidualOther)
                        return con.Parent.TheCode + betweenCodeBlocks + "Y";
                    if (con.IsResidualUnspecified)
                        return con.Parent.TheCode + betweenCodeBlocks + "Z";

                    // Other children use Base34 at their rank. A rank with no Base34 entry is
                    // logged and yields the parent code followed by ".{rank}?".
                    if (Bases.Instance.Base34.ContainsKey(con.Rank))
                        return con.Parent.TheCode + betweenCodeBlocks + Bases.Instance.Base34[con.Rank];
                    else
                    {
                        Log.Error("Code space not sufficient. Linearization:{0}. Concept:{1}",
                            con.TheLinearization.LinearizationID, con.ConceptID);
                        return con.Parent.TheCode + ".{" + con.Rank.ToString() + "}?";
                    }
                }

                // Concepts below local depth 2 that are not top-level get the same marker form,
                // e.g. parent "1A00" with rank 3 gives "1A00.{3}?".
                return con.Parent.TheCode + ".{" + con.Rank.ToString() + "}?";
            }
        }

        /// <summary>
        /// Works on the number behind characters 1 to 3 of the previous top-level code, dropping
        /// the chapter character. It places the new code inside runs of 34 numbers, where offsets
        /// 32 and 33 of a run are kept for the other and unspecified residuals.
        /// PreviousTopLevelCategory must be non-null and already coded.
        /// </summary>
        public int GetNewCodeForTopLevelCategory(ILinearizationConcept con)
        {
            int newCode;
            var prev = con.PreviousTopLevelCategory;
            var codePart2and3 = prev.TheCode.Substring(1, 3);

            var oldCode = CodeAssigner3CodeToNumber_D1E(codePart2and3);
            var linLevelSize = 34;
            // A plain sibling continues the run directly: oldCode 40 gives 41.
            if (con.Siblings.Contains(prev))
            {
                // the following ifs deal with 
                // - residual otherwise which need to go after anything that is not itself otherwise or unspecified
                // - unspecified which needs to be after anything that is not itself unspecified
                // note that if the new code for otherwise is replacing an existing otherwise (ie it is sibling to it),
                // we should just use next available. A similar comment applies to unspecified
                if (con.IsResidualOther)
                    if ((prev.IsResidualOther))
                        newCode = ((oldCode + 5)/linLevelSize)*linLevelSize + linLevelSize -2;
                    else    
                    {
                        // Adding 5 before the division moves a previous code at offset 29 or
                        // higher into the next run. oldCode 40 gives (45/34)*34+32 = 66, while
                        // oldCode 63 gives (68/34)*34+32 = 100.
                        newCode = ((oldCode + 5) / linLevelSize) * linLevelSize +
                                  linLevelSize - 2;
                    }
                else if (con.IsResidualUnspecified)
                if ((prev.IsResidualOther))
                    newCode = oldCode + 1;
                else
                    newCode = ((oldCode + 5) / linLevelSize) * linLevelSize + linLevelSize - 1;   
                else
                    newCode = oldCode + 1;
            }
            else
            {
                // A residual that is not a sibling always goes into the run after the previous
                // one's, using the same +5 rounding: oldCode 40 gives 2*34+32 = 100 for other and
                // 101 for unspecified.
                if (con.IsResidualOther || con.IsResidualUnspecified)
                {
                    if (con.IsResidualOther)
                        newCode = (((oldCode + 5)/linLevelSize + 1)*linLevelSize + linLevelSize-2);
                    else
                        newCode = (((oldCode + 5)/linLevelSize + 1)*linLevelSize + linLevelSize-1);
                }
                else
                {
                    // A non-residual category that starts a new group begins at offset 0 of the
                    // next run. It skips one extra run when the two categories share only one
                    // distinct ancestor, or when the previous one sits under more than one block
                    // this one lacks. oldCode 40 gives 68, or 102 when skipping.
                    var addOne = 1;
                    var prevAncestors = prev.AncestorsDistinct();
                    var myAncestors = con.AncestorsDistinct();
                    
                    int commonAncestors = prevAncestors.Intersect(myAncestors).Count();
                    
                    int blockAncestors =
                        prevAncestors.Cast<ILinearizationConcept>().Where(c => c.TheClassKind == ClassKind.Block)
                            .Except(myAncestors).Count(); 
                    if (commonAncestors == 1 || blockAncestors > 1)
                        addOne = 2;
                    newCode = (((oldCode/linLevelSize)) + addOne)*linLevelSize;
                }
            }

            return newCode;
        }

        /// <summary>
        /// Reads a three-character code as a Base24 index, then a decimal digit, then a Base34
        /// index, so value = third + 34*digit + 340*first. Indices 1, 2 and 5 give 5 + 68 + 340 =
        /// 413. The code must have at least three characters.
        /// </summary>
        public static int CodeAssigner3CodeToNumber_D1E(string code)
        {
            int valInd2 = 0;
            int valInd1 = 0;
            int valInd0 = 0;
            // A character with no match makes Single throw. The exception is swallowed, so that
            // index and any later ones stay 0 and the result counts only the indices read before
            // it.
            try
            {
                valInd2 = Bases.Instance.Base24.Where(e => e.Value == code.Substring(0, 1)).Single().Key;
                valInd1 = Convert.ToInt32(code.Substring(1, 1));
                valInd0 = Bases.Instance.Base34.Where(e => e.Value == code.Substring(2, 1)).Single().Key;
            }
            catch
            {
            }

            return valInd0 + 34 * valInd1 + 340 * valInd2;
        }

        /// <summary>
        /// Inverse of CodeAssigner3CodeToNumber_D1E: 413 gives 413 % 34 = 5, then 12 % 10 = 2, then
        /// 1, i.e. Base24[1] + "2" + Base34[5].
        /// </summary>
        public static string CodeAssigner3NumberToCode_D1E(int no, ILinearizationConcept? con = null)
        {
            int valInd0 = no % 34;
            int rem1 = (no - valInd0) / 34;
            int valInd1 = rem1 % 10;
            int rem2 = (rem1 - valInd1) / 10;
            int valInd2 = rem2;

            string c0 = "*";
            string c2 = "*";
            var c1 = valInd1.ToString();
            
            if (Bases.Instance.Base34.ContainsKey(valInd0))
                c2 = Bases.Instance.Base34[valInd0];
            if (Bases.Instance.Base24.ContainsKey(valInd2))
                c0 = Bases.Instance.Base24[valInd2];
            // The middle part is always one digit because it is taken modulo 10. The outer
            // characters become '*' when their index has no table entry; this is logged, with
            // concept details when con is given, and the code is still returned.
            if (c0 == "*" || c1 == "*" || c2 == "*")
            {
                if (con != null)
                    Log.Error("Code space not sufficient. Linearization:{0}. Concept:{1}. Code to be used:{2}",
                        con.TheLinearization.LinearizationID, con.ConceptID,
                        c0 + valInd1.ToString() + valInd0.ToString());
                else Log.Error("Code space not sufficient. ");
            }

            return c0 + c1 + c2;
        }

        /// <summary>
        /// Writes no in the mixed radix 10,34,34,10, cut to length positions, with the least
        /// significant position last. It computes the same result as the XCodeGenerator method of
        /// this name; the worked example is there.
        /// </summary>
        public string CodeAssignerNumberToCodeForExtensionCodes_1EE1(int no, int length)

        {
            var bases = new[] {10, 34, 34, 10};

            var ret = "";
            var r = no;

            foreach (var b in bases.Take(length).Reverse())
            {
                var valInd2 = r % b;

                if (b == 10)
                    ret = Bases.Instance.Base10[valInd2] + ret;
                else if (b == 34)
                    ret = Bases.Instance.Base34[valInd2] + ret;
                else throw new RENLARELException("Unexpected value");
                r /= b;
            }


            return ret;
        }

        #region DerivedLinearizationCodeAssigner

        /// <summary>
        /// Count of pool characters already given to children of con in this run; 0 when there are
        /// none yet.
        /// </summary>
        private int GetChildrenUsedAdditionalCodes(ILinearizationConcept con)
        {
            if (!childrenUsedAdditionalCodes.ContainsKey(con))
                return 0;
            else return childrenUsedAdditionalCodes[con];
        }

        private void IncrementChildrenUsedAdditionalCodes(ILinearizationConcept con)
        {
            if (!childrenUsedAdditionalCodes.ContainsKey(con))
                childrenUsedAdditionalCodes.Add(con, 1);
            else childrenUsedAdditionalCodes[con]++;
        }

        /// <summary>
        /// A chapter takes the MMS chapter code, or "***" when MMS lacks it. A concept whose MMS
        /// counterpart is a category takes the MMS code unchanged and without a suffix, so such
        /// categories keep the same code across linearizations.
        /// </summary>
        private string GetCodeForMMSDerivedLinearization(ILinearizationConcept con, ILinearization mms,
            ILinearizationConcept? mmsEntity)
        {
            if (con.TheClassKind == ClassKind.Block)
            {
                return "";
            }

            if (con.TheClassKind == ClassKind.Chapter)
            {
                if (mmsEntity != null)
                    return mmsEntity.TheCode;
                else
                {
                    return "***";
                }
            }
            else if (mmsEntity != null && mmsEntity.TheClassKind == ClassKind.Category)
            {
                return mmsEntity.TheCode;
            }
            else
            {
                return GetCodeForDerivedLin(con, mms, mmsEntity);
            }
        }

        /// <summary>
        /// Chooses in order: residuals, then the code of the MMS counterpart's unspecified
        /// residual, then a pool code, and otherwise a code under the local parent. Any exception
        /// is logged and becomes "***".
        /// </summary>
        private string GetCodeForDerivedLin(ILinearizationConcept con, ILinearization mms, ILinearizationConcept mmsEntity)
        {
            try
            {
                if (con.IsResidualUnspecified)
                {
                    return GetUnspecifiedForDerivedLin(con, mms);
                }
                else if (con.IsResidualOther)
                {
                    return GetOtherForDerivedLin(con, mms);
                }
                else if (mmsEntity != null && mmsEntity.ResidualUnspecified != null)
                {
                    return mmsEntity.ResidualUnspecified.TheCode;
                }
                else if (mmsEntity != null && mmsEntity.TheClassKind != ClassKind.Category ||
                         con.IsTopLevelCategory)
                {
                    // && binds tighter than ||, so this branch covers a counterpart that is
                    // present but not a category, or any top-level category.
                    return GetTopLevelFromPool(con);
                }
                else
                {
                    return GenerateDerivedLinCodeFromParent(con);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Failed to generate code for entity " + con.ConceptID + " in linearization " +
                                     con.TheLinearization.LinearizationID);
                return "***";
            }
        }

        /// <summary>
        /// Prefers the other residual of the parent's MMS counterpart plus this linearization's
        /// suffix. Otherwise it strips the suffix from the local parent's code, appends Y (after a
        /// dot if the parent code has none) and puts the suffix back, e.g. "1A0B_PCL" becomes
        /// "1A0B.Y_PCL".
        /// </summary>
        private string GetOtherForDerivedLin(ILinearizationConcept con, ILinearization mms)
        {
            try
            {
                var mmsCounterpart = mms.GetLinearizationConcept(con.Parent.ConceptID);

                if (mmsCounterpart != null && mmsCounterpart.ResidualOther != null)
                {
                    return mmsCounterpart.ResidualOther.TheCode + DerivedLinearizationSuffix(con.TheLinearization);
                }
                else if (con.IsTopLevelCategory) // the parent counterpart doesn't exist either
                {
                    return GetCodeForTopLevelResidual(con);
                }
                else
                {
                    string newCha = "Y";
                    if (!con.Parent.TheCode.Contains("."))
                    {
                        newCha = ".Y";
                    }

                    return con.Parent.TheCode.Replace(DerivedLinearizationSuffix(con.TheLinearization), "") + newCha +
                           DerivedLinearizationSuffix(con.TheLinearization);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Failed to generate other code for entity " + con.ConceptID +
                                     " in linearization " + con.TheLinearization.LinearizationID);
                return "***";
            }
        }

        /// <summary>
        /// Follows the same steps as GetOtherForDerivedLin but with Z, except that the MMS
        /// counterpart's unspecified residual code is returned without the suffix.
        /// </summary>
        private string GetUnspecifiedForDerivedLin(ILinearizationConcept con, ILinearization mms)
        {
            try
            {
                var mmsCounterpart = mms.GetLinearizationConcept(con.Parent.ConceptID);

                if (mmsCounterpart != null && mmsCounterpart.ResidualUnspecified != null)
                {
                    return mmsCounterpart.ResidualUnspecified.TheCode;
                }
                else if (con.IsTopLevelCategory) // the parent counterpart doesn't exist either
                {
                    return GetCodeForTopLevelResidual(con);
                }
                else
                {
                    string newCha = "Z";
                    if (!con.Parent.TheCode.Contains("."))
                    {
                        newCha = ".Z";
                    }

                    return con.Parent.TheCode.Replace(DerivedLinearizationSuffix(con.TheLinearization), "") + newCha +
                           DerivedLinearizationSuffix(con.TheLinearization);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Failed to generate unspecified code for entity " + con.ConceptID +
                                     " in linearization " + con.TheLinearization.LinearizationID);
                return "***";
            }
        }

        /// <summary>
        /// Builds a code after the last non-residual category sibling, at offset 32 of its run for
        /// the other residual and 33 for the unspecified one, as MMS does. "???" means no usable
        /// sibling code exists.
        /// </summary>
        private string GetCodeForTopLevelResidual(ILinearizationConcept con)
        {
            var children = con.Parent.Children.Cast<ILinearizationConcept>();

            var parentsNonResidualChildren = children.Where(c
                => !c.IsResidualOther && !c.IsResidualUnspecified && c.TheClassKind == ClassKind.Category);

            if (parentsNonResidualChildren.Any())
            {
                // Takes the last one in Children order. "_NOCODEASSIGNED" marks a sibling that has
                // no code yet.
                var parentsLastChild = parentsNonResidualChildren.Last();
                if (parentsLastChild.TheCode == "_NOCODEASSIGNED")
                {
                    return "???";
                }
                
                // Drops the chapter character. A last-sibling number of 40 gives 66 for other and
                // 67 for unspecified, the same offsets GetNewCodeForTopLevelCategory uses.
                var codePart2and3 = parentsLastChild.TheCode.Substring(1, 3);

                var oldCode = CodeAssigner3CodeToNumber_D1E(codePart2and3);
                var linLevelSize = 34;

                int newCode = ((oldCode + 5) / linLevelSize) * linLevelSize +
                              linLevelSize - (con.IsResidualOther ? 2 : 1);

                var myBaseCode = CodeAssigner3NumberToCode_D1E(newCode, con);

                var parentChapterCode = GetChapterPartForDerivedLinearizationConcept(con);

                return parentChapterCode + myBaseCode + DerivedLinearizationSuffix(con.TheLinearization);
            }

            return "???";
        }

        /// <summary>
        /// Maps the chapter through its MMS rank, or to 'X' or 'V' as MMS does, so derived codes
        /// share the MMS chapter character. "?" means the chapter is not in MMS.
        /// </summary>
        private static string GetChapterPartForDerivedLinearizationConcept(ILinearizationConcept con)
        {
            // MMS must exist here; the only callers are reached through GenerateCode's non-MMS
            // branch, which has already checked it.
            var mms = ((ILinearizableOntology)con.TheConcept.TheOntology).GetLinearization("MMS");

            var chapter = con.Chapter();
            var parentChapterMms = mms.GetLinearizationConcept(chapter.ConceptID);

            string parentChapterCode = "?";

            if (parentChapterMms != null)
            {
                if (chapter.ConceptID == ICD11RelatedExtensions.XChapterId)
                    parentChapterCode = "X";
                else if (chapter.ConceptID == ICD11RelatedExtensions.VChapterId)
                    parentChapterCode = "V";
                else
                    parentChapterCode = Bases.Instance.Base33[parentChapterMms.Rank];
            }

            return parentChapterCode;
        }

        /// <summary>
        /// Gives the parent's code-less children Base34 characters in turn: first Base34[0], then
        /// Base34[1]. Parent "1A0B_PCL" becomes "1A0B_PCL.", loses "_PCL" and gets Base34[0] +
        /// "_PCL". A count past Base34's keys throws, and GetCodeForDerivedLin turns that into
        /// "***".
        /// </summary>
        private string GenerateDerivedLinCodeFromParent(ILinearizationConcept con)
        {
            var useCodeNo = GetChildrenUsedAdditionalCodes(con.Parent);
            var pare = con.Parent.TheCode;
            if (!pare.Contains("."))
            {
                pare += ".";
            }

            pare = pare.Replace(DerivedLinearizationSuffix(con.TheLinearization), "") +
                   Bases.Instance.Base34[useCodeNo] +
                   DerivedLinearizationSuffix(con.TheLinearization);
            // Incremented only after the code is built, so a failed lookup leaves the count
            // unchanged.
            IncrementChildrenUsedAdditionalCodes(con.Parent);
            return pare;
        }

        /// <summary>
        /// The suffix table is keyed by the linearizations' old ids, which LinearizationConfiguration
        /// gives for each id. Unknown linearization ids still get a suffix, "_***", so the code never
        /// collides with an MMS code.
        /// </summary>
        private string DerivedLinearizationSuffix(ILinearization theLinearization)
        {
            // Falls back to the linearization id itself when the configuration has no entry for
            // it.
            var oldId = LinearizationConfiguration.GetLinInfoByLinId(theLinearization.LinearizationID)?.OldId ?? theLinearization.LinearizationID;
            return _linIdToCodeSuffix.ContainsKey(oldId) ? "_" + _linIdToCodeSuffix[oldId] : "_***";
        }

        /// <summary>
        /// Each call takes the next number of one counter that is shared by all chapters in a run.
        /// Only the chapter character and the suffix depend on the concept.
        /// </summary>
        private string GetTopLevelFromPool(ILinearizationConcept con)
        {
            var parentChapterCode = GetChapterPartForDerivedLinearizationConcept(con);

            var additionalCode =
                CodeAssigner3NumberToCode_D1E(nextAdditionalCodeForMMSDerivedNo); //no constraints on this one

            nextAdditionalCodeForMMSDerivedNo++;

            return parentChapterCode + additionalCode + DerivedLinearizationSuffix(con.TheLinearization);
        }
        

        #endregion

        /// <summary>
        /// Keyed by old linearization ids; each value is the three-letter tag written after an
        /// underscore.
        /// </summary>
        private readonly Dictionary<string, string> _linIdToCodeSuffix = new()
        {
            {"Primary_Care_Low_RS", "PCL"},
            {"Primary_Care_High_RS", "PCH"},
            {"Research", "RES"},
            {"Speciality_Adaptation_Mental_Health", "MNH"},
            {"Specialty_Adaptation_Dermatology", "DER"},
            {"Specialty_Adaptation_Musculoskeletal", "MUS"},
            {"Specialty_Adaptation_Neurology", "NER"},
            {"Specialty_Adaptation_Paediatrics", "PED"},
            {"Specialty_Adaptation_Occupational_Health", "OCU"},
            {"Specialty_Adaptation_Rare_Diseases", "RAR"},
            {"Specialty_Adaptation_Environmental_Health", "ENV"},
            {"Specialty_Adaptation_Ophthalmology", "OPH"},
            {"ICD-O", "ONC"}
        };
    }



    /// <summary>
    /// Process-wide singleton that codes X-chapter concepts as "X", plus a second character chosen
    /// by subchapter, plus a 2 to 4 character part found by linear probing from the numeric tail of
    /// the concept id. It keeps sets of used numbers per second character, so Reset must run before
    /// each run, optionally seeded with existing codes.
    /// </summary>
    public class XCodeGenerator
    {
        public static XCodeGenerator Instance => _instance;
        /// <summary>
        /// Each entry holds a chapter concept id, the second code character for its descendants,
        /// and the length of the remaining part (2, 3 or 4). Order matters, because the first entry
        /// found among a concept's ancestors wins.
        /// </summary>
        readonly List<Tuple<string, char, int>> _xchapter2nDigit = new List<Tuple<string, char, int>>();


        private static readonly XCodeGenerator _instance = new XCodeGenerator();

        /// <summary>
        /// Used numbers per second character, so the same number under different second characters
        /// does not collide.
        /// </summary>
        readonly Dictionary<char, HashSet<int>> used = new Dictionary<char, HashSet<int>>();

        /// <summary>
        /// Released codes written as second character plus code part, without the leading X; null
        /// disables the check.
        /// </summary>
        private HashSet<string> _releasedCodes;
        /// <summary>
        /// Largest probe step above 0 at which a free number was found since the last Reset.
        /// </summary>
        int _maxProbeDistance = 0;

        private XCodeGenerator()
        {
            InitializeXChapter2nDigit();
        }

        public void Reset()
        {
            _maxProbeDistance = 0;
            used.Clear();
        }

        /// <summary>
        /// Seeds the used sets from existing codes. Empty and non-X codes are skipped. The others
        /// must be 4 to 6 characters with a listed second character or 'X', and the part after the
        /// first two characters is decoded by its length into the same numbers GetCodePart
        /// produces.
        /// </summary>
        public void Reset(IEnumerable<string> usedCodes)
        {
            _maxProbeDistance = 0;
            used.Clear();
            foreach (var u in usedCodes)
            {
                if (u == "") continue;
                if (u[0] != 'X') continue;
                if (u.Length < 4 || u.Length > 6)
                    throw new ArgumentException("Unexpected code " + u);
                var second = u[1];
                if (!_xchapter2nDigit.Any(d => d.Item2 == second) && second != 'X')
                    throw new ArgumentException("Unexpected code " + u + ". Unsupported second digit");
                var code = u.Substring(2);
                if (!used.ContainsKey(second))
                    used.Add(second, new HashSet<int>());
                used[second].Add(Instance.CodeAssignerCodeToNumber_1EE1Flex(code));
            }
        }

        void InitializeXChapter2nDigit()
        {
            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/815889539", 'S',
                    2));
            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/614922797", 'T',
                    2));

            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/1698138964", 'B',
                    2));

            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/437215757", 'N',
                    3));

            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/1321407960", 'M',
                    4));
            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/411368752", 'H',
                    4));
            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/1413523709", 'K',
                    2));

            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/1154280071", 'A',
                    4));
            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/870996432", 'J',
                    3));

            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/69327534", 'C',
                    2));
            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/1897222875", 'Y',
                    2));
            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/1004338415", 'E',
                    3));
            _xchapter2nDigit.Add(
                new Tuple<string, char, int>("http://id.who.int/icd/entity/1597357976", 'D',
                    4));
        }

        /// <summary>
        /// Keeps a reference to the caller's set; GetCodePart skips any number whose code appears
        /// in it.
        /// </summary>
        public void InitializeReleased(HashSet<string> releasedCodes)
        {
            _releasedCodes = releasedCodes;
        }

        public string GetXChapterCode(ILinearizationConcept con)
        {
            (var secondChar, int length) = GetXChapterCodeInfo(con);

            return "X" + secondChar + GetCodePart(con.ConceptID, secondChar, length);
        }
        
        /// <summary>
        /// Same as GetXChapterCode, but it also skips codes that already exist in the concept's
        /// linearization.
        /// </summary>
        public string GetNewXChapterCode(ILinearizationConcept con)
        {
            (var secondChar, int length) = GetXChapterCodeInfo(con);
            
            return "X" + secondChar + GetCodePart(con.ConceptID, secondChar, length, con.TheLinearization);
        }

        /// <summary>
        /// Falls back to second character 'X' with a 4-character part when no listed chapter is an
        /// ancestor.
        /// </summary>
        public (char secondChar, int length) GetXChapterCodeInfo(IConcept e)
        {
            foreach (var l in _xchapter2nDigit)
            {
                var chapterId = l.Item1;
                //Note that this is will not work correctly is one of the xCodeChapters is a singleUse,
                //as the indirect ancestors will have the id of the stem
                var p = e.AncestorsDistinct().Select(c => c.ConceptID).Contains(chapterId);
                if (p)
                {
                    return (l.Item2, l.Item3);
                }
            }

            return ('X', 4);
        }

        /// <summary>
        /// Starts from the numeric last segment of conceptId modulo the code space (340, 11560 or
        /// 115600 numbers for length 2, 3 or 4) and probes at most 20 consecutive numbers.
        /// Convert.ToInt32 throws if that segment is not an integer.
        /// </summary>
        public string GetCodePart(string conceptId, char secondChar, int length,
            ILinearization? lin = null)
        {
            var c = Convert.ToInt32(conceptId.Split('/').Last());
            int sp;
            if (length == 2)
                sp = 340;
            else if (length == 3)
                sp = 340 * 34;
            else if (length == 4)
            {
                sp = 340 * 34 * 10;
            }
            else throw new ArgumentException("Unexcpected length value. It should between 2 and 4");

            if (!used.ContainsKey(secondChar))
                used.Add(secondChar, new HashSet<int>());


            // An id tail of 1000 with length 2 starts at 1000 % 340 = 320 and tries 320 to 339. A
            // start of 335 would try 335 to 339, then 0 to 14.
            int i = c % sp;
            for (int j = 0; j < 20; j++)
            {
                // Probing wraps at the end of the code space.
                int n = (i + j) % sp;
                if (!used[secondChar].Contains(n))
                {
                    if (j > 0 && j > _maxProbeDistance)
                        _maxProbeDistance = j;

                    var code = CodeAssignerNumberToCodeForExtensionCodes_1EE1(n, length);
                    // A released code is skipped without being marked used.
                    if (_releasedCodes == null ||
                        !_releasedCodes.Contains(secondChar + code))
                    {
                        // Marked used before the linearization check, so a number whose code
                        // already exists in lin is not tried again in this run.
                        used[secondChar].Add(n);

                        if (lin != null)
                        {
                            var xcode = "X" + secondChar + code;

                            if (lin.GetLinearizationConceptByCode(xcode) != null)
                                continue;
                        }

                        return code;
                    }
                }
            }

            //should not happen
            throw new RENLARELException("Couldn't find an unused code for " + conceptId);
        }

        /// <summary>
        /// Writes no in mixed radix, using the first length bases of 10,34,34,10 with the least
        /// significant position last. For length 2 and no = 100: 100 % 34 = 32 gives the last
        /// character Base34[32], and 100 / 34 = 2 gives Base10[2] first. GetCodePart keeps no below
        /// 340, 11560 or 115600, the number of values each length can hold.
        /// </summary>
        public string CodeAssignerNumberToCodeForExtensionCodes_1EE1(int no, int length)
        {
            var bases = new[] {10, 34, 34, 10};

            var ret = "";
            var r = no;

            foreach (var b in bases.Take(length).Reverse())
            {
                var valInd2 = r % b;

                if (b == 10)
                    ret = Bases.Instance.Base10[valInd2] + ret;
                else if (b == 34)
                    ret = Bases.Instance.Base34[valInd2] + ret;
                else throw new RENLARELException("Unexpected value");
                r /= b;
            }


            return ret;
        }

        /// <summary>
        /// Picks the decoder by length: digit+char, digit+char+char or digit+char+char+digit, each
        /// the inverse of the matching length in CodeAssignerNumberToCodeForExtensionCodes_1EE1.
        /// </summary>
        public int CodeAssignerCodeToNumber_1EE1Flex(string xCodeCore)
        {
            if (xCodeCore.Length == 2)
            {
                return CodeAssignerCodeToNumber_1E(xCodeCore);
            }
            else if (xCodeCore.Length == 3)
            {
                return CodeAssignerCodeToNumber_1EE(xCodeCore);
            }
            else if (xCodeCore.Length == 4)
            {
                return CodeAssignerCodeToNumber_1EE1(xCodeCore);
            }
            else throw new ArgumentException("Unexpected value");
        }
        public int CodeAssignerCodeToNumber_1E(string xCodeCore)
        {
            int valInd0 = 0;
            int valInd1 = 0;

            try
            {
                valInd0 = Bases.Instance.Base10.Where(e => e.Value == xCodeCore.Substring(0, 1)).Single().Key;
                valInd1 = Bases.Instance.Base34.Where(e => e.Value == xCodeCore.Substring(1, 1)).Single().Key;
            }
            catch
            {
            }

            // Base10 index 2 and Base34 index 32 give 68 + 32 = 100, the inverse of the example
            // above. An unmatched character leaves its index and any later ones at 0.
            return 34 * valInd0 + valInd1;
        }

        public int CodeAssignerCodeToNumber_1EE(string xCodeCore)
        {
            int valInd0 = 0;
            int valInd1 = 0;
            int valInd2 = 0;

            try
            {
                valInd0 = Bases.Instance.Base10.Where(e => e.Value == xCodeCore.Substring(0, 1)).Single().Key;
                valInd1 = Bases.Instance.Base34.Where(e => e.Value == xCodeCore.Substring(1, 1)).Single().Key;
                valInd2 = Bases.Instance.Base34.Where(e => e.Value == xCodeCore.Substring(2, 1)).Single().Key;
            }
            catch
            {
            }

            // Weights 1156, 34 and 1, the place values of radix 10,34,34.
            return valInd2 + 34 * valInd1 + 34 * 34 * valInd0;
        }

        public int CodeAssignerCodeToNumber_1EE1(string xCodeCore)
        {
            int valInd0 = 0;
            int valInd1 = 0;
            int valInd2 = 0;
            int valInd3 = 0;

            try
            {
                valInd0 = Bases.Instance.Base10.Where(e => e.Value == xCodeCore.Substring(0, 1)).Single().Key;
                valInd1 = Bases.Instance.Base34.Where(e => e.Value == xCodeCore.Substring(1, 1)).Single().Key;
                valInd2 = Bases.Instance.Base34.Where(e => e.Value == xCodeCore.Substring(2, 1)).Single().Key;
                valInd3 = Bases.Instance.Base10.Where(e => e.Value == xCodeCore.Substring(3, 1)).Single().Key;
            }
            catch
            {
            }

            // Weights 11560, 340, 10 and 1, the place values of radix 10,34,34,10.
            return valInd3 + valInd2 * 10 + 34 * 10 * valInd1 + 10 * 34 * 34 * valInd0;
        }
    }
}
