/*
 * Compact, protobuf-serializable index records that keep one copy of label and token data.
 * SharedIndexInfo holds a label, a foundation URI number, a term type and token numbers.
 * SharedIndexInfoLinearization points to one of these through a SharedGenericIndexInfoNumber and
 * adds a linearization URI number and a packed flag byte, and it resolves every label or token
 * query through the SharedIndexRepository passed in. The value range of that number tells whether
 * it refers to a foundation, linearization or virtual record. The two virtual types hold a stem
 * number and a list number and forward every IVirtualIndex member to VirtualIndexExtensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.Search;
using ProtoBuf;

namespace RENLAREL.NewIndex {
    /// <summary>
    /// Wraps an int whose range selects the kind of record it refers to; equality and hashing use
    /// only Number.
    /// </summary>
    [ProtoContract]
    public struct SharedGenericIndexInfoNumber : IEquatable<SharedGenericIndexInfoNumber> {
        [ProtoMember(10)]
        public int Number;
        /// <summary>
        /// Lower bound of the virtual range: any Number at or above it counts as virtual.
        /// </summary>
        public static int VIRTUAL_INDEXINFO_OFFSET = 1073741823;  //dec(OOOFFFFFFF) = dec(OOO111111111111111111111111111111) = 1073741823
        /// <summary>
        /// Lower bound of the linearization range, which ends just below VIRTUAL_INDEXINFO_OFFSET;
        /// both offsets are static fields read on every check, so the three ranges follow their
        /// current values.
        /// </summary>
        public static int LINEARIZATION_INDEXINFO_OFFSET = 536870911;  //dec(OOO011111111111111111111111111111) = 536870911


        /// <summary>
        /// The three ranges do not overlap and together cover every int: for example 600000000 is
        /// linearization, 1073741823 is virtual, and 5 or any negative number is foundation.
        /// </summary>
        public bool IsVirtualIndexInfo { get => Number >= VIRTUAL_INDEXINFO_OFFSET; }
        public bool IsLinearizationIndexInfo { get => Number >= LINEARIZATION_INDEXINFO_OFFSET && Number < VIRTUAL_INDEXINFO_OFFSET; }
        public bool IsFoundationIndexInfo { get => Number < LINEARIZATION_INDEXINFO_OFFSET; }


        #region Equals, GetHashCode, ==, !=
        /// <summary>
        /// Only a boxed SharedGenericIndexInfoNumber can be equal; any other object, including
        /// null, gives false.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is SharedGenericIndexInfoNumber) {
                SharedGenericIndexInfoNumber se = (SharedGenericIndexInfoNumber)obj;
                return Equals(se);
            }
            return false;
        }
        public bool Equals(SharedGenericIndexInfoNumber other) {
            return this.Number == other.Number;
        }
        /// <summary>
        /// Seed plus Number, so equal Numbers always give equal hashes.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 187193536;
            hashCode = hashCode + Number.GetHashCode();
            return hashCode;
        }
        #endregion Equals, GetHashCode, ==, !=
    }

    /// <summary>
    /// Stores label and token data once; linearization records refer to it by number and hold no
    /// copy.
    /// </summary>
    [ProtoContract]
    public class SharedIndexInfo {
        /// <summary>
        /// Tags 10 to 14 fix the wire format, so renumbering them stops data serialized earlier
        /// from being read back.
        /// </summary>
        [ProtoMember(10)]
        protected string _label;
        [ProtoMember(11)]
        protected int _foundationUriNo;
        [ProtoMember(12)]
        TokenInfoWithLocation[] _normalizedTokenInfos;
        [ProtoMember(13)]
        int[] _notNormalizedTokenNos;
        [ProtoMember(14)]
        TermType _termType;

        #region props
        /// <summary>
        /// The foundation URI number as text, so different labels of one concept share this id,
        /// while GetKey tells them apart.
        /// </summary>
        public string UniqueConceptId { get => $"{FoundationUriNo}"; }
        public string Label { get => _label; set => _label = value; }
        public int FoundationUriNo { get => _foundationUriNo; set => _foundationUriNo = value; }
        public TermType TermType { get => _termType; set => _termType = value; }
        public TokenInfoWithLocation[] NormalizedTokenInfos { get => _normalizedTokenInfos; set => _normalizedTokenInfos = value; }
        /// <summary>
        /// Projected from NormalizedTokenInfos each time it is enumerated; Select throws on a null
        /// array, so NormalizedTokenInfos must be set before this is read.
        /// </summary>
        public IEnumerable<int> NormalizedTokenNos { get => _normalizedTokenInfos.Select(t => t.NormalizedTokenNo); }
        public int[] NotNormalizedTokenNos { get => _notNormalizedTokenNos; set => _notNormalizedTokenNos = value; }
        #endregion

        #region Equals, GetHashCode, ==, !=

        /// <summary>
        /// Joins foundation number, label and term type byte with underscores; for example 42,
        /// "fever" and a term type of byte 1 give "42_fever_1".
        /// </summary>
        public string GetKey() {
            return GetKey(_foundationUriNo, _label, _termType);
        }
        public static string GetKey(int foundationUriNo, string label, TermType termType) {
            return $"{foundationUriNo}_{label}_{(byte)termType}";
        }
        #endregion Equals, GetHashCode, ==, !=
    }

    /// <summary>
    /// Per-linearization view of a SharedIndexInfo: it stores only the reference number, the
    /// linearization URI number and a flag byte, and each accessor that takes a
    /// SharedIndexRepository looks the shared record up again on each call.
    /// </summary>
    [ProtoContract]
    public class SharedIndexInfoLinearization {
        /// <summary>
        /// Every label and token accessor below goes through sharedRepo.GetSharedIndexInfo with
        /// this number.
        /// </summary>
        [ProtoMember(10)]
        SharedGenericIndexInfoNumber _basicIndexInfoNo;
        [ProtoMember(11)]
        int _linearizationUriNo;

        /// <summary>
        /// 76543210
        /// first 2 bits: 00-not 'residial, 01-other(residual), 10-unspecified(residual) ... 11-not used
        /// 3rd bit: 0-no, 1-yes - is xchapter
        /// 4th and 5th bit: 00-me, 01-attribute, 10-qualifier
        /// 6th bit: used in medical coding search
        /// 7th bit: used in browser style search
        /// 8th bit: 1-qualifier
        /// </summary>
        [ProtoMember(12)]
        public byte _placeForResiAndXCh;

        #region Equals, GetHashCode, ==, !=
        /// <summary>
        /// Joins foundation number, linearization number and residual state byte with pipes, e.g.
        /// "42|7|1"; unlike GetKey it ignores label and term type.
        /// </summary>
        public string UniqueConceptId(SharedIndexRepository sharedRepo) { return $"{FoundationUriNo(sharedRepo)}|{LinearizationUriNo}|{(byte)ResidualState}"; }
        public SharedIndexInfo SharedIndexInfo(SharedIndexRepository sharedRepo) {
            return sharedRepo.GetSharedIndexInfo(_basicIndexInfoNo);
        }

        public string Label(SharedIndexRepository sharedRepo) { return SharedIndexInfo(sharedRepo).Label; }
        public int FoundationUriNo(SharedIndexRepository sharedRepo) { return SharedIndexInfo(sharedRepo).FoundationUriNo; }

        /// <summary>
        /// A null token array on the shared record becomes an empty array, so NormalizedTokenNos
        /// yields nothing instead of throwing.
        /// </summary>
        public TokenInfoWithLocation[] NormalizedTokenInfos(SharedIndexRepository sharedRepo) { return SharedIndexInfo(sharedRepo).NormalizedTokenInfos ?? Array.Empty<TokenInfoWithLocation>(); }
        public IEnumerable<int> NormalizedTokenNos(SharedIndexRepository sharedRepo) { return NormalizedTokenInfos(sharedRepo).Select(t => t.NormalizedTokenNo); }
        /// <summary>
        /// Passes the shared record's array through with no null check, unlike
        /// NormalizedTokenInfos.
        /// </summary>
        public int[] NotNormalizedTokenNos(SharedIndexRepository sharedRepo) { return SharedIndexInfo(sharedRepo).NotNormalizedTokenNos; }
        /// <summary>
        /// Writes to the SharedIndexInfo the repository returns, not to this record.
        /// </summary>
        public void SetNotNormalizedTokenNos(SharedIndexRepository sharedRepo, int[] value) { SharedIndexInfo(sharedRepo).NotNormalizedTokenNos = value; }

        public TermType TermType(SharedIndexRepository sharedRepo) { return SharedIndexInfo(sharedRepo).TermType; }

        /// <summary>
        /// Extends the shared key with the linearization number and the whole flag byte, e.g.
        /// "42_fever_1_7_5" for linearization 7 and flags 5, so records that differ in any flag bit
        /// get distinct keys.
        /// </summary>
        public string GetKey(SharedIndexRepository sharedRepo) {
            return $"{SharedIndexInfo(sharedRepo).GetKey()}_{_linearizationUriNo}_{_placeForResiAndXCh}";
        }
        #endregion Equals, GetHashCode, ==, !=

        #region props _placeForResiAndXCh
        /// <summary>
        /// Each accessor masks out its own bits and keeps the rest; e.g. with byte 0b0000_0101,
        /// setting ResidualState to 2 keeps 0b0000_0100 and gives 0b0000_0110, and any value wider
        /// than the mask is cut to the mask's bits.
        /// </summary>
        public ResidualState ResidualState { get => (ResidualState)(byte)(this._placeForResiAndXCh & 0b_0000_0011); set => this._placeForResiAndXCh = (byte)((this._placeForResiAndXCh & 0b_1111_1100) | (byte)value & 0b_0000_0011); }
        public bool IsXChapter { get => (this._placeForResiAndXCh & 0b_0000_0100) > 0; set => this._placeForResiAndXCh = (byte)((this._placeForResiAndXCh & 0b_1111_1011) | (byte)(value ? 0b_0000_0100 : 0)); }
        public bool IsQualifier { get => (this._placeForResiAndXCh & 0b_1000_0000) > 0; set => this._placeForResiAndXCh = (byte)((this._placeForResiAndXCh & 0b_0111_1111) | (byte)(value ? 0b_1000_0000 : 0)); }
        /// <summary>
        /// Bits 3 and 4 hold the value shifted left by three: a value of 2 is stored as 0b0001_0000
        /// and read back by masking and shifting right.
        /// </summary>
        public PropertyValueTypeEnum Type { get => (PropertyValueTypeEnum)(byte)((this._placeForResiAndXCh & 0b_0001_1000) >> 3); set => this._placeForResiAndXCh = (byte)((this._placeForResiAndXCh & 0b_1110_0111) | ((byte)value << 3 & 0b_0001_1000)); }
        public bool UsedInMedicalCodingSearch { get => (this._placeForResiAndXCh & 0b_0010_0000) > 0; set => this._placeForResiAndXCh = (byte)((this._placeForResiAndXCh & 0b_1101_1111) | (byte)(value ? 0b_0010_0000 : 0)); }
        public bool UsedInBrowserStyleSearch { get => (this._placeForResiAndXCh & 0b_0100_0000) > 0; set => this._placeForResiAndXCh = (byte)((this._placeForResiAndXCh & 0b_1011_1111) | (byte)(value ? 0b_0100_0000 : 0)); }
        /// <summary>
        /// Changing this redirects every label and token accessor to another shared record.
        /// </summary>
        public SharedGenericIndexInfoNumber BasicIndexInfoNo { get => _basicIndexInfoNo; set => _basicIndexInfoNo = value; }
        public int LinearizationUriNo { get => _linearizationUriNo; set => _linearizationUriNo = value; }
        #endregion



        #region Display methods

        /// <summary>
        /// Resolves the label and normalized tokens from the repository and hands the markup work
        /// to IndexingHelper.
        /// </summary>
        public string GetHighlightedLabel(IEnumerable<int> tokensNosToBeHighlighted, string wordBeingEdited, string highlightStart, string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd, RENLAREL.Base.Language lang, SharedIndexRepository sharedRepo) {
            return IndexingHelper.GetHighlightedLabel(tokensNosToBeHighlighted, wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, Label(sharedRepo), NormalizedTokenInfos(sharedRepo));
        }
        #endregion
    }

    /// <summary>
    /// Serializable value-type virtual index made of a stem record number and a list number; every
    /// IVirtualIndex member forwards to VirtualIndexExtensions with this value.
    /// </summary>
    [ProtoContract]
    public struct SharedIndexInfoVirtualStruct : IVirtualIndex, IEquatable<SharedIndexInfoVirtualStruct> {
        [ProtoMember(10)]
        public SharedGenericIndexInfoNumber StemEnityIndeexInfoNo { get; set; }
        [ProtoMember(11)]
        public int PcEntitiesListOfIndexInfosNo { get; set; }

        #region Equals, GetHashCode, ==, !=
        public override bool Equals(object obj) {
            if (obj is SharedIndexInfoVirtualStruct) {
                SharedIndexInfoVirtualStruct se = (SharedIndexInfoVirtualStruct)obj;
                return Equals(se);
            }
            return false;
        }
        /// <summary>
        /// Equal only when both the stem number and the list number match, which keeps it
        /// consistent with GetHashCode.
        /// </summary>
        public bool Equals(SharedIndexInfoVirtualStruct other) {
            return EqualityComparer<SharedGenericIndexInfoNumber>.Default.Equals(this.StemEnityIndeexInfoNo, other.StemEnityIndeexInfoNo) &&
                   this.PcEntitiesListOfIndexInfosNo == other.PcEntitiesListOfIndexInfosNo;
        }

        public int FoundationUriNo(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.FoundationUriNo(this, sharedRepo); }

        public int[] GetAncestors(SingleIndex theIndex, SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetAncestors(this, theIndex, sharedRepo); }

        public RENLAREL.Base.IConcept GetFoundationAnchor(RENLAREL.Base.IOntology ont, SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetFoundationAnchor(this, ont, sharedRepo); }

        public string GetFoundationURI(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetFoundationURI(this, sharedRepo); }

        /// <summary>
        /// Combines both fields with a fixed seed and multiplier, so values that compare equal also
        /// hash equally.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = -1105045549;
            hashCode = hashCode * -1521134295 + StemEnityIndeexInfoNo.GetHashCode();
            hashCode = hashCode * -1521134295 + PcEntitiesListOfIndexInfosNo.GetHashCode();
            return hashCode;
        }

        public string GetHighlightedLabel(IEnumerable<int> tokensNosToBeHighlighted, string wordBeingEdited, string highlightStart, string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd, RENLAREL.Base.Language lang, SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetHighlightedLabel(this, tokensNosToBeHighlighted, wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, sharedRepo); }

        public string GetLabel(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetLabel(this, sharedRepo); }

        public RENLAREL.LinearizationsNS.ILinearizationConcept GetLinearizationAnchor(SingleIndex theIndex, SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetLinearizationAnchor(this, theIndex, sharedRepo); }

        public string GetLinearizationURI(string linUri, SharedIndexRepository sharedRepo, SingleIndex theIndex) { return VirtualIndexExtensions.GetLinearizationURI(this, linUri, sharedRepo, theIndex); }

        public bool IsTitle(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.IsTitle(this, sharedRepo); }

        public int LinearizationUriNo(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.LinearizationUriNo(this, sharedRepo); }

        public IEnumerable<TokenInfoWithLocation> NormalizedTokenInfos(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NormalizedTokenInfos(this, sharedRepo); }

        public IEnumerable<int> NormalizedTokenNos(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NormalizedTokenNos(this, sharedRepo); }

        public IEnumerable<int> NotNormalizedTokenNos(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NotNormalizedTokenNos(this, sharedRepo); }

        public int NumberOfNormalizedTokens(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NumberOfNormalizedTokens(this, sharedRepo); }

        public int NumberOfNotNormalizedTokens(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NumberOfNotNormalizedTokens(this, sharedRepo); }

        public ResidualState ResidualState(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.ResidualState(this, sharedRepo); }

        public PropertyValueTypeEnum Type(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.Type(this, sharedRepo); }

        public string UniqueConceptId(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.UniqueConceptId(this, sharedRepo); }
        #endregion Equals, GetHashCode, ==, !=

    }
    /// <summary>
    /// Same two properties and forwarding as SharedIndexInfoVirtualStruct, but a class with no
    /// protobuf attributes and no Equals override, so two instances compare by reference even when
    /// their numbers match.
    /// </summary>
    public class SharedIndexInfoVirtual : IVirtualIndex {
        public SharedGenericIndexInfoNumber StemEnityIndeexInfoNo { get; set; }
        public int PcEntitiesListOfIndexInfosNo { get; set; }

        #region Equals, GetHashCode, ==, !=

        public int FoundationUriNo(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.FoundationUriNo(this, sharedRepo); }

        public int[] GetAncestors(SingleIndex theIndex, SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetAncestors(this, theIndex, sharedRepo); }

        public RENLAREL.Base.IConcept GetFoundationAnchor(RENLAREL.Base.IOntology ont, SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetFoundationAnchor(this, ont, sharedRepo); }

        public string GetFoundationURI(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetFoundationURI(this, sharedRepo); }

        public string GetHighlightedLabel(IEnumerable<int> tokensNosToBeHighlighted, string wordBeingEdited, string highlightStart, string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd, RENLAREL.Base.Language lang, SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetHighlightedLabel(this, tokensNosToBeHighlighted, wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, sharedRepo); }

        public string GetLabel(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetLabel(this, sharedRepo); }

        public RENLAREL.LinearizationsNS.ILinearizationConcept GetLinearizationAnchor(SingleIndex theIndex, SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.GetLinearizationAnchor(this, theIndex, sharedRepo); }

        public string GetLinearizationURI(string linUri, SharedIndexRepository sharedRepo, SingleIndex theIndex) { return VirtualIndexExtensions.GetLinearizationURI(this, linUri, sharedRepo, theIndex); }

        public bool IsTitle(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.IsTitle(this, sharedRepo); }

        public int LinearizationUriNo(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.LinearizationUriNo(this, sharedRepo); }

        public IEnumerable<TokenInfoWithLocation> NormalizedTokenInfos(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NormalizedTokenInfos(this, sharedRepo); }

        public IEnumerable<int> NormalizedTokenNos(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NormalizedTokenNos(this, sharedRepo); }

        public IEnumerable<int> NotNormalizedTokenNos(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NotNormalizedTokenNos(this, sharedRepo); }

        public int NumberOfNormalizedTokens(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NumberOfNormalizedTokens(this, sharedRepo); }

        public int NumberOfNotNormalizedTokens(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.NumberOfNotNormalizedTokens(this, sharedRepo); }

        public ResidualState ResidualState(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.ResidualState(this, sharedRepo); }

        public PropertyValueTypeEnum Type(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.Type(this, sharedRepo); }

        public string UniqueConceptId(SharedIndexRepository sharedRepo) { return VirtualIndexExtensions.UniqueConceptId(this, sharedRepo); }
        #endregion Equals, GetHashCode, ==, !=

    }
}
