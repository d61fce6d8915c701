/*
 * Holds the settings for post-coordinated indexing: which axes are expanded, how many axes may be
 * combined together, and limits on combinations per entity and on value-set sizes. Static presets
 * exist for ICF, MMS and ICHI, and GetDefaultConfig picks one by linearization name. Each axis
 * entry can test whether a concept falls within its scope URIs, either directly or through an
 * ancestor.
 */
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using RENLAREL.PostCoordination;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.ICD11
{
	public class ExpandInfo
	{
		public bool ExpandOnlyMandatory { get; set; }
		public string AxisName { get; set; }
		public List<string> ScopeURIs { get; set; }
		public int MaxValueSetSize { get; set; } = 100;
		public int MaxValueSetSizeInScope { get; set; }
		/// <summary>
		/// Returns true when the concept's own ID, or the ID of any ancestor from
		/// TraverseAncestors, appears in ScopeURIs. ScopeURIs must be set first: none of the
		/// presets below set it, and calling Contains on a null list throws instead of returning
		/// false.
		/// </summary>
		public bool IsInScope(IPostcoordinatableLinearizationConcept le)
		{
			if (ScopeURIs.Contains(le.ConceptID))
				return true;
			if (le.TraverseAncestors().Select(a => a.ConceptID).Intersect(ScopeURIs).Any())
				return true;

			return false;
		}

		/// <summary>
		/// Works like the overload above, but the ancestors come from the pseudo-linearization
		/// built from Foundation parents for the given linearization id. A concept can therefore be
		/// in scope in one linearization and out of scope in another.
		/// </summary>
		public bool IsInScope(ILinearizableConcept e, string linearizationId)
		{
			if (ScopeURIs.Contains(e.ConceptID))
				return true;
			if (e.PseudoLinearizationAncestors(linearizationId, PseudoLinearizationTypeEnum.BasedOnFoundationParents).Select(a => a.ConceptID).Intersect(ScopeURIs).Any())
				return true;

			return false;
		}
	}
	/// <summary>
	/// Parameters that control PC indexing process
	/// </summary>
	public class PostCoordinatedIndexingConfig
	{
		/// <summary>
		/// The ICHI preset expands no axes. Its list is empty rather than null, so
		/// GetExpandedInfoForAxis returns null for every axis instead of throwing.
		/// </summary>
		public static PostCoordinatedIndexingConfig DefaultConfigICHI = new PostCoordinatedIndexingConfig
		{
			ExpandedAxes = new()
		};

		public static PostCoordinatedIndexingConfig DefaultConfigICF = new PostCoordinatedIndexingConfig
		{
			ExpandedAxes = new()
			{
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#barrierOrFacilitator"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#performance"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#capacity"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#extentOrMagnitudeOfImpairment"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#natureOfChangeInBodyStructure"
				}
			}
		};

		/// <summary>
		/// Only the causing-condition axis is limited to mandatory expansion. The other axes keep
		/// the ExpandInfo defaults: MaxValueSetSize 100 and no scope list.
		/// </summary>
		public static PostCoordinatedIndexingConfig DefaultConfigMMS = new PostCoordinatedIndexingConfig
		{
			ExpandedAxes = new()
			{
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#laterality"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#course"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#specificAnatomy"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#hasSeverity"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#hasAlternativeSeverity1"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#hasAlternativeSeverity2"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#infectiousAgent"
				},
				new ExpandInfo
				{
					AxisName = "http://who.int/icd#hasCausingCondition",
					ExpandOnlyMandatory = true
				}
			}
		};

        /// <summary>
        /// The name must match "ICF" or "MMS" exactly, including case, to get the shared static
        /// instance, so changing its properties affects every later caller. Any other name, ICHI
        /// included, gets a fresh config with an empty axis list on each call.
        /// </summary>
        public static PostCoordinatedIndexingConfig GetDefaultConfig(string linearizationName)
		{
			if (linearizationName == "ICF")
				return DefaultConfigICF;
			if (linearizationName == "MMS")
				return DefaultConfigMMS;
			return new PostCoordinatedIndexingConfig
			{
				ExpandedAxes = new()
			};
		}

        [System.Obsolete("Use GetDefaultConfig(string linearizationName) instead")]
        public static PostCoordinatedIndexingConfig DefaultConfig
        {
            get { return DefaultConfigMMS; }
        }

		/// <summary>
		/// The multiaxial expansion procedure will walk through all combinations of axis up to this number which is more than 1. 
		/// </summary>
		public int NumberOfPCAxesThatCanBeCombinedTogether { get; set; } = 3;

		public int MaxCombinationPerEntity { get; set; } = int.MaxValue;

		public List<ExpandInfo> ExpandedAxes { get; set; }

		/// <summary>
		/// SingleOrDefault returns null when no entry has this axis name and throws if two entries
		/// share it, so axis names in ExpandedAxes must be unique.
		/// </summary>
		public ExpandInfo GetExpandedInfoForAxis(string axisName)
		{
			return ExpandedAxes.Where(a => a.AxisName == axisName).SingleOrDefault();
		}
	}
}
