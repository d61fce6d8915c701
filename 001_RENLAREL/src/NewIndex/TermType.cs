using System;

namespace RENLAREL.NewIndex
{
    public enum TermType: Byte
    {
        /// <summary>
        /// Numbers are stored, so keep them; the coding-note types stay separate per linearization.
        /// </summary>
        Title=0,
        TitleOfOtherEntity=1,
        FullySpecifiedName=2,
        Synonym=3,
        NarrowerTerm=4,
        Definition=5,
        LongDefinition=6,
        Exclusion=7,
        RelatedImpairment=8,
        _L_MMS_CodingNote=9, // we need the difference between L_MMS_CodingNote and L_ICF_CodingNote in IndexInfoSerializer.allTokenTypes
        _L_ICF_CodingNote=10,
        _L_ICHI_CodingNote=11
    }
}
