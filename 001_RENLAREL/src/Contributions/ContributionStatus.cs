namespace RENLAREL.Contributions
{// I am trying to define these in the "state-machine" way, so a status includes its progression effects (which something to do the next), and yes/no/back inforamtion

    /// <summary>
    /// Values are spaced in bands so related states group together and new states fit between
    /// without renumbering; filters may compare ranges, so keep the numbers fixed.
    /// </summary>
    public enum ContributionStatus
    {
        Saved = 0, // before being submitted
        Submitted = 10, // after submitted, merged or not or whatever 
        ExternalReview = 15,
        TAGView= 16, // TAG only view 
        RSGView = 17, // RSG committee (TAG+Reseach) only view 
        WHO = 18, // WHO only view 
        BackToAuthor = 19,

        /// <summary>
        /// The 20s hold decisions; 30s mark implementation done; 40 to 72 are committee review and
        /// voting stages.
        /// </summary>
        Accepted=20, 
        AcceptedWithModification =25, 
        Rejected = 29, 

        Implemented=30, // it has been implemented, no action necessary
        ImplementedWithModification =35, // it has been implemented after manual modification by the ontology manager, no action necessary

        MSAC=40, // accepted in principle, but needs MSAC approval
        MSAC_Voting = 41, // msac voting c
        MSAC_Accepted =42,  // msac voting done, accepted
        
        CSAC=45, // accepted in principle, but needs CSAC approval
        CSAC_Voting=46, // csac voting is going on
        CSAC_Accepted=47, // csac voting was successful, will be implemented

        MRG=50, // medical review group is reviewing this
        MRG_Voting=51, // medical review group is doing voting on this

        MBRG = 55, // Model Based Reference Guide
        MBRG_Voting=56, // Model Based Reference Guide voting

       CSACICF = 60, // csac for icf
       CSACICF_Voting = 61,
       CSACICF_Accepted=62,
        FDRG = 65, // as csac but FDRG specific
       CSACICHI = 70, 
       CSACICHI_Voting = 71,
       CSACICHI_Accepted=72,

        MajorUpdate=80,

        OldVersion = 100,

        // this is made only to differentiate from underlying contributions. Leaving the individual claim options to the oui-contributions module
        MixedDecision = 200, // meantt for submission pages with multiple contributions ; indicates if a main contribution (child contribution) got accepted. This is not set by the contribution status enviogn mechanism. 
        MixedImplementation = 210,
        MixedStatus = 220,
        /// <summary>
        /// Kept far above the other values so spam stays apart from every normal status in range
        /// filtering.
        /// </summary>
        MarkedAsSpam = 500000, // used to be 5000 but this does not work well when we are filtering timeline contributions to be different from -500

       /// <summary>
       /// Retired is the largest value and lies beyond every other status.
       /// </summary>
       Retired=1000000
    }

}
