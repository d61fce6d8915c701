/*
 * Assigns codes in an ICHI linearization by building each intervention's code from the codes of
 * its target, action and means components. GenerateAllCodesAsync first reads the three
 * postcoordination axes. It then gives every descendant of the target, action and means roots a
 * code, taken from a released earlier version or from an Azure table through the mapper. Only
 * after that does it walk the interventions and build each category's code as target.action.means
 * from its logical definition; residuals use their parent's definition, with ZY or ZZ for any
 * missing part. Problems become underscore-prefixed marker codes instead of exceptions, and
 * extension categories get a no-code marker.
 */
using Newtonsoft.Json;
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.LinearizationsNS;
using RENLAREL.PostCoordination;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.ICHI
{
    /// <summary>
    /// factory to assign codes to a linearization view of ICHI
    /// </summary>
    public class ICHICodeAssigner : ILinearizationCodeAssigner
    {
        /// <summary>
        /// These stay null until GenerateAllCodesAsync sets them, and CreateCodeFor reads their
        /// AxisName, so calling CreateCodeFor first throws NullReferenceException.
        /// </summary>
        PostCoordination.PostcoordinationAxis _targetAxis;
        PostCoordination.PostcoordinationAxis _meansAxis;
        PostCoordination.PostcoordinationAxis _actionAxis;

        /// <summary>
        /// _ichiLinearization is the view whose concepts receive codes; _existingVersion, when
        /// given, supplies codes for components it marks as released.
        /// </summary>
        private readonly ILinearization _ichiLinearization;
        private readonly ILinearization _existingVersion;
        /// <summary>
        /// Built for the same linearization in the constructor and used for every component that
        /// does not get its code from _existingVersion.
        /// </summary>
        private readonly AzureTableIdToCodeMapper _azureCodeMapper;

        /// <summary>
        /// Root ids of the target, action and means hierarchies, the interventions hierarchy and
        /// the extension chapter, all looked up in _ichiLinearization.
        /// </summary>
        private readonly string _targetRoot = ICD11RelatedExtensions.ICHITargetId;
        private readonly string _actionRoot = ICD11RelatedExtensions.ICHIActionId;
        private readonly string _meansRoot = ICD11RelatedExtensions.ICHIMeansId;
        private readonly string _healthIntervention = ICD11RelatedExtensions.ICHIInterventions;
        private readonly string _extension = ICD11RelatedExtensions.ICHIXChapterId;
        /// <summary>
        /// existingVersion is optional; when it is null every component code comes from the Azure
        /// table.
        /// </summary>
        public ICHICodeAssigner(string azureStorageUri, string azureStorageAccount,
            string azureStorageKey,
            ILinearization ichi, ILinearization existingVersion = null)
        {
            _azureCodeMapper = new AzureTableIdToCodeMapper(azureStorageUri, azureStorageAccount,
                azureStorageKey, ichi);

            this._ichiLinearization = ichi;
            this._existingVersion = existingVersion;

        }

        /// <summary>
        /// Explicit interface implementation, reachable only through an ILinearizationCodeAssigner
        /// reference.
        /// </summary>
        void ILinearizationCodeAssigner.GenerateAllCodes(ILinearization lin)
        {
            // Reference comparison: roots and axes are always read from the constructor's
            // linearization, so codes would be written to the wrong view if a different one were
            // accepted here.
            if (lin != _ichiLinearization)
            {
                throw new RENLARELException("The linearization used in the constructor needs to be the same as the lin parameter passed in here");
            }

            // Blocks until the async run finishes; failures surface wrapped in an
            // AggregateException.
            this.GenerateAllCodesAsync().Wait();


        }

        /// <summary>
        /// The order matters: component codes must exist before interventions are coded, because
        /// GetWHOFICCode reads TheCode of the components.
        /// </summary>
        public async Task GenerateAllCodesAsync()
        {
            //This is used instead of the InitializeTAMFromExistingIRVersion in ICD claml codes assigner
            var psoo = (PostCoordination.IPostcoordinationSupportingOntology)_ichiLinearization.TheOntology;
            // Axes are found by property URI; their AxisName is later matched against each
            // property-value pair of a logical definition.
            _targetAxis = psoo.GetPostcoordinationAxis("http://who.int/icd#hasTarget");
            _meansAxis = psoo.GetPostcoordinationAxis("http://who.int/icd#hasMeans");
            _actionAxis = psoo.GetPostcoordinationAxis("http://who.int/icd#hasAction");
            if (this._existingVersion is null)
            {
                await InitializeTAMFromAzureTable().ConfigureAwait(false);
            }
            else
            {
                await InitializeTAMFromExistingVersion().ConfigureAwait(false);
            }

            // Each intervention descendant is handled once; one failure never stops the loop.
            var healthIntervention = _ichiLinearization.GetConcept(_healthIntervention);
            foreach (ILinearizationConcept e in healthIntervention.DescendantsDistinct())
            {
                try
                {
                    //Some weirdly generated code for componenets of ICHI
                    var codeMaybe = this.CreateCodeFor(e);
                    // Null is returned for anything that is not a category, and those concepts
                    // keep their current code.
                    if (codeMaybe != null)
                    {
                        e.SetCode(codeMaybe);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as a failed cast in CreateCodeFor, is logged and
                    // replaced by a marker code.
                    Serilog.Log.Warning(ex, "error in creating code:" + e.ConceptID);
                    e.SetCode("_INTERVENTIONLDCODEPRB");
                }
            }



            var extension = _ichiLinearization.GetConcept(_extension);

            foreach (ILinearizationConcept ex in extension.DescendantsDistinct())
            {
                // Only categories are marked; blocks and other kinds under the extension chapter
                // keep whatever code they already have.
                if (ex.TheClassKind == ClassKind.Category)
                {
                    ex.SetCode("_NOCODEASSIGNED");
                }
            }

        }

        /// <summary>
        /// Returns null for non-categories. A non-residual category joins the codes of its own
        /// target, action and means, so components coded AB, CD and EF give "AB.CD.EF". Residuals
        /// read their parent's definition instead. Problems return marker strings starting with an
        /// underscore.
        /// </summary>
        public string CreateCodeFor(ILinearizationConcept linearizationEntity)
        {
            if (linearizationEntity.TheClassKind == ClassKind.Category)
            {
                // A residual has no useful definition of its own, so its code is derived from the
                // parent's logical definition.
                if (linearizationEntity.IsResidualOther || linearizationEntity.IsResidualUnspecified)
                {
                    //this is a residual - need to access parent data
                    var parentE = linearizationEntity.Parent;
                    // The cast throws InvalidCastException when the parent's concept is not
                    // logically defined; GenerateAllCodesAsync catches it.
                    var parentConcept = (PostCoordination.ILogicallyDefinedConcept)parentE.TheConcept;

                    if (parentConcept.TheLogicalDefinition == null)
                    {
                        return "_NOPARENTLDFORRESIDUAL";
                    }

                    // A component stays null when the parent's definition has no pair for that
                    // axis; when an axis appears more than once, the last pair wins.
                    ILinearizableConcept targetParent = null, actionParent = null, meansParent = null;
                    ILinearizationConcept linEntityTargetParent = null,
                        linEntityActionParent = null,
                        linEntityMeansParent = null;


                    // Pairs on axes other than the three are ignored.
                    foreach (PropertyValuePair pvp in parentConcept.TheLogicalDefinition.PropertyValuePairs)
                    {
                        if (pvp.Property.AxisName == _targetAxis.AxisName)
                        {
                            targetParent = pvp.Value;
                        }
                        else if (pvp.Property.AxisName == _actionAxis.AxisName)
                        {
                            actionParent = pvp.Value;
                        }
                        else if (pvp.Property.AxisName == _meansAxis.AxisName)
                        {
                            meansParent = pvp.Value;
                        }
                    }
                    if (targetParent != null)
                    {
                        // The component is looked up in this linearization first; if it is absent,
                        // a codable ICHI projection is built from the concept itself.
                        linEntityTargetParent = this._ichiLinearization.GetLinearizationConcept(targetParent.ConceptID);
                        if (linEntityTargetParent == null)
                        {
                            //its probably the ID of a release - we can construct the view
                            linEntityTargetParent = targetParent.GetCodableLinearizationProjectionEntity("ICHI", false);
                        }
                    }

                    if (actionParent != null)
                    {
                        linEntityActionParent = this._ichiLinearization.GetLinearizationConcept(actionParent.ConceptID);
                        if (linEntityActionParent == null)
                        {
                            //its probably the ID of a release - we can construct the view
                            linEntityActionParent = actionParent.GetCodableLinearizationProjectionEntity("ICHI", false);
                        }
                    }

                    if (meansParent != null)
                    {
                        linEntityMeansParent = this._ichiLinearization.GetLinearizationConcept(meansParent.ConceptID);
                        if (linEntityMeansParent == null)
                        {
                            //its probably the ID of a release - we can construct the view
                            linEntityMeansParent = meansParent.GetCodableLinearizationProjectionEntity("ICHI", false);
                        }
                    }

                    // A missing part becomes ZY for a residual-other and ZZ for a
                    // residual-unspecified. For example, if the parent's definition has a target
                    // coded AB and an action coded CD but no means, a residual-other gets
                    // "AB.CD.ZY". The residual is passed on so that root components map to their
                    // residual-other code.
                    return (linEntityTargetParent != null ?
                        GetWHOFICCode(linEntityTargetParent, linearizationEntity) :
                        (linearizationEntity.IsResidualOther ? "ZY" : "ZZ"))
                        + "."
                        + (linEntityActionParent != null ?
                        GetWHOFICCode(linEntityActionParent, linearizationEntity) :
                        (linearizationEntity.IsResidualOther ? "ZY" : "ZZ"))
                        + "."
                        + (linEntityMeansParent != null ?
                        GetWHOFICCode(linEntityMeansParent, linearizationEntity) :
                        (linearizationEntity.IsResidualOther ? "ZY" : "ZZ"));

                }
                else
                {
                    // Non-residual category: the code comes from its own logical definition, and
                    // the cast can throw as in the residual branch.
                    var concept = (PostCoordination.ILogicallyDefinedConcept)linearizationEntity.TheConcept;
                    // A missing or empty definition gives "_NOLDFORINTEVENTION".
                    if (concept.TheLogicalDefinition != null
                        && concept.TheLogicalDefinition.PropertyValuePairs.Any())
                    {

                        ILinearizableConcept targetConcept = null, actionConcept = null, meansConcept = null;

                        foreach (PropertyValuePair pvp in concept.TheLogicalDefinition.PropertyValuePairs)
                        {
                            if (pvp.Property.AxisName == _targetAxis.AxisName)
                            {
                                targetConcept = pvp.Value;
                            }
                            else if (pvp.Property.AxisName == _actionAxis.AxisName)
                            {
                                actionConcept = pvp.Value;
                            }
                            else if (pvp.Property.AxisName == _meansAxis.AxisName)
                            {
                                meansConcept = pvp.Value;
                            }
                        }
                        // Unlike residuals there is no ZY/ZZ filler: all three components are
                        // required, otherwise the code is "_LDINCOMPLETE".
                        if (targetConcept != null && meansConcept != null
                            && actionConcept != null)
                        {
                            var linEntityTargetConcept = this._ichiLinearization.GetLinearizationConcept(targetConcept.ConceptID);
                            if (linEntityTargetConcept == null)
                            {
                                //its probably the ID of a release - we can construct the view
                                linEntityTargetConcept = targetConcept.GetCodableLinearizationProjectionEntity("ICHI", false);
                            }

                            var linEntityActionConcept = this._ichiLinearization.GetLinearizationConcept(actionConcept.ConceptID);
                            if (linEntityActionConcept == null)
                            {
                                //its probably the ID of a release - we can construct the view
                                linEntityActionConcept = actionConcept.GetCodableLinearizationProjectionEntity("ICHI", false);
                            }

                            var linEntityMeansConcept = this._ichiLinearization.GetLinearizationConcept(meansConcept.ConceptID);
                            if (linEntityMeansConcept == null)
                            {
                                //its probably the ID of a release - we can construct the view
                                linEntityMeansConcept = meansConcept.GetCodableLinearizationProjectionEntity("ICHI", false);
                            }

                            // The projection fallback can still yield null, which gives
                            // "_INTERVENTIONLDCODEPRB".
                            if (linEntityTargetConcept != null && linEntityMeansConcept != null
                                && linEntityActionConcept != null)
                            {
                                // No intervention is passed here, so the residual-other
                                // substitution for root components in GetWHOFICCode does not
                                // apply.
                                return GetWHOFICCode(linEntityTargetConcept) + "."
                                    + GetWHOFICCode(linEntityActionConcept) + "."
                                    + GetWHOFICCode(linEntityMeansConcept);
                            }
                            else
                            {
                                return "_INTERVENTIONLDCODEPRB";
                            }
                        }
                        else
                        {
                            return "_LDINCOMPLETE";
                        }

                    }
                    else
                    {
                        return "_NOLDFORINTEVENTION";
                    }

                }
            }
            // Blocks and other non-category kinds get null.
            return null;

        }




        /// <summary>
        /// For every component concept, a code released in _existingVersion is copied along with
        /// the released flag. Concepts missing there, or not released there, are looked up in the
        /// Azure table.
        /// </summary>
        public async Task InitializeTAMFromExistingVersion()
        {
            var ds = _ichiLinearization.GetConcept(_targetRoot);
            var das = _ichiLinearization.GetConcept(_actionRoot);
            var dm = _ichiLinearization.GetConcept(_meansRoot);
            // Union drops duplicates by the concept type's default equality, so a concept reached
            // from two roots is normally handled once.
            foreach (ILinearizationConcept ee in ds.DescendantsDistinct().Union(das.DescendantsDistinct().Union(dm.DescendantsDistinct())))
            {
                //already has an assigned code
                var existingLinEnt = this._existingVersion.GetLinearizationConcept(ee.ConceptID);
                if (existingLinEnt == null || !existingLinEnt.IsReleased)
                {
                    // Each lookup is awaited before the next one starts, so table calls run one at
                    // a time.
                    await this.GetCodeFromAzureTable(ee).ConfigureAwait(false);
                }
                else
                {
                    ee.SetCode(existingLinEnt.TheCode);
                    ee.IsReleased = existingLinEnt.IsReleased;
                }

            }



        }



        /// <summary>
        /// Same concept set as InitializeTAMFromExistingVersion, but every code comes from the
        /// table.
        /// </summary>
        private async Task InitializeTAMFromAzureTable()
        {
            var ds = _ichiLinearization.GetConcept(_targetRoot);
            var das = _ichiLinearization.GetConcept(_actionRoot);
            var dm = _ichiLinearization.GetConcept(_meansRoot);
            foreach (ILinearizationConcept e in ds.DescendantsDistinct().Union(das.DescendantsDistinct().Union(dm.DescendantsDistinct())))
            {


                await this.GetCodeFromAzureTable(e).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// An empty or missing table code on a category becomes "_NOCODEASSIGNED", while a block
        /// keeps the empty value. The released flag is copied in both cases.
        /// </summary>
        private async Task GetCodeFromAzureTable(ILinearizationConcept e)
        {
            var idToCodeMapEnt = await this._azureCodeMapper.GetCodeForAsync(e).ConfigureAwait(false);
            if (string.IsNullOrEmpty(idToCodeMapEnt.Code) && e.TheClassKind == ClassKind.Category)
            {
                e.SetCode("_NOCODEASSIGNED");
            }
            else
            {
                e.SetCode(idToCodeMapEnt.Code);
            }

            e.IsReleased = idToCodeMapEnt.Released;
        }
        /// <summary>
        /// gets the WHOFICCode for the linearization entity
        /// </summary>
        /// <param name="interventionComponentLinEntity"></param>
        /// <returns></returns>
        private string GetWHOFICCode(ILinearizationConcept interventionComponentLinEntity, ILinearizationConcept interventionLinEntity = null)
        {
            //Some non block elements have WHOFICCodes
            if (interventionComponentLinEntity.TheClassKind == ClassKind.Category && !string.IsNullOrEmpty(interventionComponentLinEntity.TheCode))
            {
                // A category with its own code contributes it directly, e.g. a target category
                // coded AB gives AB.
                return interventionComponentLinEntity.TheCode;
            }
            else
            {
                // Only when coding a residual-other: if the component is one of the three axis
                // roots, that root's residual-other child supplies the code.
                if (interventionLinEntity != null && interventionLinEntity.IsResidualOther)
                {
                    if (interventionComponentLinEntity.ConceptID == ICD11RelatedExtensions.ICHIMeansId
                        || interventionComponentLinEntity.ConceptID == ICD11RelatedExtensions.ICHIActionId
                        || interventionComponentLinEntity.ConceptID == ICD11RelatedExtensions.ICHITargetId)
                    {
                        if (interventionComponentLinEntity.ResidualOther != null)
                        {
                            return interventionComponentLinEntity.ResidualOther.TheCode;
                        }
                        else
                        {
                            // "??" marks a part whose code could not be found; it ends up inside
                            // the intervention's dotted code.
                            return "??";
                        }

                    }
                }

                // A block contributes its residual-unspecified child's code, e.g. a block whose
                // unspecified child is coded XY gives XY.
                if (interventionComponentLinEntity.TheClassKind == ClassKind.Block && interventionComponentLinEntity.ResidualUnspecified != null
                    && !string.IsNullOrEmpty(interventionComponentLinEntity.ResidualUnspecified.TheCode))
                {
                    return interventionComponentLinEntity.ResidualUnspecified.TheCode;
                }
                // Anything else, including a category with an empty code or a block without a
                // coded unspecified child, gives "??".
                return "??";
            }
        }
    }
}
