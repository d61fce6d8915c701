/*
 * Keeps a fixed in-memory table of the known linearizations, filled once by the static constructor
 * and keyed by linearization id such as MMS or ICF. Each LinInfo entry carries a short key, a
 * description, its mode, the root entity URI and the delimiters used to split post-coordinated
 * codes. Telescopic entries name MMS as their core linearization. The lookup methods read this
 * table and derive short and long classification names from the link to the core.
 */
using System;
using System.Collections.Generic;

namespace RENLAREL.ICD11
{
	public class LinInfo
	{
		/// <summary>
		/// This one array is shared by reference by every entry that does not set its own
		/// delimiters, so changing an element here changes it for all of them.
		/// </summary>
		public static Char[] DefaultPostcoordinationDelimeters = { '&', '/' };

		public string Key;
		public string Id;
		public string OldId;
		public string Description;
		public LinMode LinearizationMode;
		public string CoreLinId;
		public string rootId;
		public Char[] PostcoordinationDelimeters = DefaultPostcoordinationDelimeters;
	}

	/// <summary>
	/// Contains predefined linearization information with keys and URIs mappings.
	/// </summary>
	public static class LinearizationConfiguration
	{
		/// <summary>
		/// Each id is a map key and Dictionary.Add throws on a duplicate, so each id can be added
		/// only once. Only ICF overrides the delimiters, adding '.' to the defaults.
		/// </summary>
		static LinearizationConfiguration()
		{
			_linMap = new Dictionary<string, LinInfo>();

			// Add MMS linearization information
			_linMap.Add("MMS", new LinInfo(){Key = "l-m", Id = "MMS", Description = "ICD-11 for Mortality and Morbidity Statistics", LinearizationMode = LinMode.Basic, rootId = "http://id.who.int/icd/entity/455013390"});

			// Add telescopic linearizations information
			_linMap.Add("PCL", new LinInfo(){Key = "l-pclrs", OldId = "Primary_Care_Low_RS", Id = "PCL", Description = "ICD-11 Primary Care Low Resource Setting Linearization", LinearizationMode = LinMode.TelescopicFromAnotherLinearization, CoreLinId = "MMS", rootId = "http://id.who.int/icd/entity/455013390"});
			_linMap.Add("DER", new LinInfo(){Key = "l-derma", OldId = "Specialty_Adaptation_Dermatology", Id = "DER", Description = "ICD-11 Classification of Dermatological Diseases", LinearizationMode = LinMode.TelescopicFromAnotherLinearization, CoreLinId = "MMS", rootId = "http://id.who.int/icd/entity/455013390"});
			_linMap.Add("NER", new LinInfo(){Key = "l-neuro", OldId = "Specialty_Adaptation_Neurology", Id = "NER", Description = "ICD-11 Neurology Speciality Linearization", LinearizationMode = LinMode.TelescopicFromAnotherLinearization, CoreLinId = "MMS", rootId = "http://id.who.int/icd/entity/455013390"});
			_linMap.Add("OPH", new LinInfo(){Key = "l-ophthal", OldId = "Specialty_Adaptation_Ophthalmology", Id = "OPH", Description = "ICD-11 Ophthalmology Speciality Linearization", LinearizationMode = LinMode.TelescopicFromAnotherLinearization, CoreLinId = "MMS", rootId = "http://id.who.int/icd/entity/455013390"});
			
			// Add ICD-O linearization information
			_linMap.Add("ICD-O", new LinInfo() { Key = "l-icdo", Id = "ICD-O", Description="ICD-O Linearization", LinearizationMode=LinMode.Basic, rootId = "http://id.who.int/icd/entity/77159832"});

			// Add ICF linearization information
			_linMap.Add("ICF", new LinInfo() { Key = "l-icf", Id = "ICF", Description = "International Classification of Functioning, Disability and Health (ICF)", LinearizationMode = LinMode.Basic, rootId = "http://id.who.int/icd/entity/1405434703", PostcoordinationDelimeters = new char[]{ '&', '/', '.' } });

			// Add ICHI linearization information
			_linMap.Add("ICHI", new LinInfo() { Key = "l-ichi", Id = "ICHI", Description = "International Classification of Health Interventions (ICHI)", LinearizationMode = LinMode.Basic, rootId = "http://id.who.int/icd/entity/60347385" });
        }

		private static readonly Dictionary<string, LinInfo> _linMap;

        /// <summary >
        /// Returns linearization information for the specified linearization id or null if not found.
        /// </summary>
        public static LinInfo GetLinInfoByLinId(string id)
		{
			LinInfo li;
			// When the id is missing, TryGetValue leaves li null, and that null is returned. A
			// null id makes the dictionary throw ArgumentNullException.
			_linMap.TryGetValue(id, out li);
			return li;
		}

		/// <summary>
		/// Returns the classification ID for the specified linearization id.
		/// </summary>
		public static string? GetClassificationNameByLinId(string id)
		{
			// MMS is checked first because its own entry has no CoreLinId. A linearization whose
			// core is MMS, such as DER, reports ICD. Others report their own id, so ICF gives ICF,
			// and an unknown id gives null.
			if (id == "MMS")
				return "ICD";

			var li = GetLinInfoByLinId(id);
			if (li != null)
				return li.CoreLinId == "MMS" ? "ICD" : li.Id;
			return null;
		}

		/// <summary>
		/// Returns the long classification ID for the specified linearization id.
		/// </summary>
		public static string? GetLongClassificationNameByLinId(string id)
		{
			// For example, PCL yields "ICD-11 PCL" and ICHI yields "ICHI". MMS is special-cased
			// because its entry has no CoreLinId.
			if (id == "MMS")
				return "ICD-11 MMS";

			var li = GetLinInfoByLinId(id);
			if (li != null)
				return li.CoreLinId == "MMS" ? ("ICD-11 " + li.Id) : li.Id;
			return null;
		}

        /// <summary>
        /// Returns all linearization information entries.
        /// </summary>
        public static IEnumerable<LinInfo> AllLinearizations()
		{
            // Exposes the dictionary's own value collection, not a copy. The map is filled only in
            // the static constructor.
            return _linMap.Values;
		}
	}
}
