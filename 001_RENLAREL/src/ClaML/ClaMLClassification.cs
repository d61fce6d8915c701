/*
 * Loads a ClaML XML classification into an in-memory ontology. The constructor registers seven
 * fixed properties and downloads the file first when its name starts with "cloud_". It reads the
 * language from the Meta element and strips every Label in any other language. LoadToMemory then
 * builds the concepts, the optional modifier table and the parent/child hierarchy.
 * LoadOtherLanguageVersionFromFile adds another language by loading a second file into a temporary
 * classification and copying its term values onto concepts with the same codes. ClaMLXdoc always
 * holds the most recently loaded document.
 */
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.InMemory;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using UtilityClasses;
using Language = RENLAREL.Base.Language;

namespace RENLAREL.ClaML
{
	public class ClaMLClassification : InMemoryOntology
	{
		[NonSerialized]
		public XDocument ClaMLXdoc;

		private readonly string _minorVersion;

		/// <summary>
		/// Maps each Modifier code to its ModifierClass elements in SubClass order; an entry is
		/// null where no matching ModifierClass exists. It is filled only when processModifiers is
		/// not DontProcess.
		/// </summary>
		[NonSerialized]
		public Dictionary<string, IEnumerable<XElement>> Modifiers = new Dictionary<string, IEnumerable<XElement>>();

		public ClaMLClassification(string classificationFileName, string ontologyName, string ontologyID, string majorVersion, string minorVersion, int versionNumber = 0, ProcessModifiersEnum processModifiers = ProcessModifiersEnum.DontProcess, string cacheDir = null) 
			: base(ontologyName, ontologyID, majorVersion, versionNumber)
		{
			_minorVersion = minorVersion;

			// Definition holds one term per language, while the next four term properties accept
			// several values; Usage and ClassKind are single plain strings.
			InMemoryProperty def = new InMemoryProperty("Definition", "Definition", typeof(InMemoryTerm), PropertyCardinalities.SinglePerLanguage, false, "", false, "");
			AddProperty(def);

			InMemoryProperty inclusion = new InMemoryProperty("Inclusion", "Inclusion", typeof(InMemoryTerm), PropertyCardinalities.Multiple, false, "", false, "");
			AddProperty(inclusion);

			InMemoryProperty exclusion = new InMemoryProperty("Exclusion", "Exclusion", typeof(InMemoryTerm), PropertyCardinalities.Multiple, false, "", false, "");
			AddProperty(exclusion);

			InMemoryProperty note = new InMemoryProperty("Note", "Note", typeof(InMemoryTerm), PropertyCardinalities.Multiple, false, "", false, "");
			AddProperty(note);

			InMemoryProperty codingHint = new InMemoryProperty("CodingHint", "Coding Hint", typeof(InMemoryTerm), PropertyCardinalities.Multiple, false, "", false, "");
			AddProperty(codingHint);

			InMemoryProperty usage = new InMemoryProperty("Usage", "Usage", typeof(InMemorySimpleString), PropertyCardinalities.Single, false, "", false, "");
			AddProperty(usage);

			InMemoryProperty classKind = new InMemoryProperty("ClassKind", "Class Kind", typeof(InMemorySimpleString), PropertyCardinalities.Single, false, "", false, "");
			AddProperty(classKind);

			string fileName = classificationFileName;
			// A "cloud_" prefix marks a file to fetch into cacheDir; any other name is loaded from
			// disk as given.
			if (classificationFileName.StartsWith("cloud_"))
			{
				fileName = GetFileFromCloud(classificationFileName, cacheDir);
			}
			ClaMLXdoc = XDocument.Load(fileName);
			XElement claMlElement = ClaMLXdoc.Element("ClaML");

			if (claMlElement != null)
			{
				// The classification language comes from the Meta element whose name attribute is
				// "lang".
				string langCode = claMlElement.Elements("Meta").Where(e => e.Attribute("name").Value == "lang").FirstOrDefault().Attribute("value").Value;
				AddLanguage(Language.GetLanguage(langCode));

				var labelElements = ClaMLXdoc.Descendants("Label");
				// ToList materialises the matches before the loop removes them, because removing
				// elements while lazily enumerating Descendants would disturb the enumeration.
				var labelElementsToDelete = labelElements
					.Where(l => l.Attribute(XNamespace.Xml + "lang").Value != langCode)
					.ToList();

				foreach (var l in labelElementsToDelete)
				{
					l.Remove();
				}
			}
			else
			{
				throw new RENLARELException("ClaML file does not have ClaML element");
			}

			// Runs after label stripping, so the XML handed to each concept holds only labels in
			// the file's language.
			LoadToMemory(ClaMLXdoc, processModifiers);
		}

		/// <summary>Where a cloud_ classification file is downloaded from.</summary>
		public static string CloudFolderUrl { get; set; } = "https://claml-files.example/icd10/claml/";

		private string GetFileFromCloud(string classificationFileName, string cacheDir)
		{
			// Without a cacheDir, downloads go to the system temp folder.
			if (cacheDir == null)
			{
				cacheDir = Path.GetTempPath();
			}

			// For example, "cloud_X" becomes "X": the helper fetches "X.zip" and the method
			// returns cacheDir + "/X".
			string strippedFileName = classificationFileName.Substring("cloud_".Length);

			string zippedFileName = strippedFileName + ".zip";
				// Result blocks the calling thread until the download finishes, keeping the
				// constructor synchronous.
				var retStat = HttpHelper.GetWebFileToLocalFolderAsync(CloudFolderUrl, cacheDir, zippedFileName, null).Result;
				if (retStat == HttpHelper.GetWebFileResult.Success)
				{
					return cacheDir + "/" + strippedFileName;
				}
				else if (retStat == HttpHelper.GetWebFileResult.DoesNotExist)
				{
					throw new RENLARELException("Couldn't find the version " + zippedFileName);
				}
				else
				{
					throw new RENLARELException("Error occurred loading the version " + zippedFileName);
				}
			}

		string _classificationName;
		public string ClassificationName
		{
			get
			{
				return _classificationName;
			}
			set
			{
				_classificationName = value;
			}
		}

		/// <summary>
		/// With major "2019" and minor "en", this yields "release/2019/en".
		/// </summary>
		public override string UriPart
		{
			get
			{
				return "release/" + this.MajorVersion + "/" + this.MinorVersion;
			}
		}

		public override string URI
		{
			get
			{
				return Constants.URIHeader + "/" + UriPart;
			}
		}

		public string MinorVersion
		{
			get
			{
				return _minorVersion;
			}
		}

		public void LoadOtherLanguageVersionFromFile(string fileName, string shortTitle=null, string longTitle=null, string cacheDir=null)
		{

			string localFileName = fileName;
			if (fileName.StartsWith("cloud_"))
			{
				localFileName = GetFileFromCloud(fileName, cacheDir);
			}
			ClaMLXdoc = XDocument.Load(localFileName);
			XElement claMlElement = ClaMLXdoc.Element("ClaML");

			if (claMlElement != null)
			{
				string langCode = claMlElement.Elements("Meta").Where(e => e.Attribute("name").Value == "lang").FirstOrDefault().Attribute("value").Value;
				var language = Language.GetLanguage(langCode);
				AddLanguage(language);

				if (shortTitle != null)
				{
					this.SetLocalizedShortName(language, shortTitle);
				}
				if (longTitle != null)
				{
					this.SetLocalizedLongName(language, longTitle);
				}

				var labelElements = ClaMLXdoc.Descendants("Label");
				var labelElementsToDelete = labelElements
					.Where(l => l.Attribute(XNamespace.Xml + "lang").Value != langCode)
					.ToList();

				foreach (var l in labelElementsToDelete)
				{
					l.Remove();
				}

				string tempOntString = "temporary"+langCode;
				// The second file is parsed again as a full classification, with non-optional
				// modifiers, so its concepts can be matched by code.
				var tempOnt = new ClaMLClassification(localFileName, tempOntString, tempOntString, this.MajorVersion, this.MinorVersion, 0, ProcessModifiersEnum.NonOptionalOnly);
				foreach (var tempCon in (tempOnt).TraversableConcepts())
				{
					var regularVer = GetConcept(tempCon.ConceptID);
					if (regularVer != null)
					{
						var regularVerCast = regularVer as ClaMLClassItem;
						// Copies only term values in the new language; concepts missing from this
						// ontology are skipped.
						foreach (var pv in tempCon.GetAllPropertyValues().Where(pv => pv.TermValue != null && pv.TermValue.TheLanguage.LanguageCode == langCode))
						{
							ITerm term = pv.TermValue;
							// The property is looked up by ID in this ontology, and the new term
							// is created against this ontology's StringHolder.
							var pv2 = new InMemoryPropertyValue(this.GetProperty(pv.TheProperty.PropertyID), this,
								new InMemoryTerm(language, term.Label, term.Id, this.StringHolder, null, null, true));
							regularVerCast.SetProperty(pv2);

						}
					}
				}
			}
			else
			{
				throw new RENLARELException("ClaML file does not have ClaML element");
			}
		}

		private static XElement GetModifierClass(XDocument xd, string modifierName, string code)
		{
			// Returns the first ModifierClass whose code and modifier attributes both match, or
			// null.
			return xd.Descendants("ModifierClass")
				.Where(mc => mc.Attribute("code").Value == code &&
				             mc.Attribute("modifier").Value == modifierName)
				.FirstOrDefault();
		}

		private void ModifiersInitialize(XDocument claMLXdoc)
		{
			foreach (var modifier in claMLXdoc.Descendants("Modifier"))
			{
				var modEls = new List<XElement>();
				foreach (XElement modifierClassRef in modifier.Elements("SubClass"))
				{
					modEls.Add(GetModifierClass(claMLXdoc, modifier.Attribute("code").Value, modifierClassRef.Attribute("code").Value));
				}
				this.Modifiers.Add(modifier.Attribute("code").Value, modEls);
			}
		}

		private void LoadToMemory(XDocument claMLXdoc, ProcessModifiersEnum processModifiers)
		{
			// Every class becomes a concept before any hierarchy is built, so parent and child
			// lookups can find all codes. A missing, empty or repeated code throws.
			foreach (var classXml in claMLXdoc.Descendants("Class"))
			{
				// Add to the in-memory representation
				if (classXml.Attribute("code") == null || classXml.Attribute("code").Value == "")
				{
					throw new RENLARELException("Class without code in ClaML file");
				}
				string code = classXml.Attribute("code").Value;
				if (GetConcept(code) != null)
				{
					throw new RENLARELException("code already exists:" + code);
				}
				AddConcept(new ClaMLClassItem(this, code, classXml));
			}

			if (processModifiers != ProcessModifiersEnum.DontProcess)
			{
				// Modifiers are indexed before the hierarchy pass, because LoadChildrenParent
				// receives the same setting.
				ModifiersInitialize(claMLXdoc);
			}

			//Now load children and parents from superclass and subclass references
			foreach (ClaMLClassItem conc in this.AllConcepts.ToList())
			{
				conc.LoadChildrenParent(processModifiers);

				// A concept with no parent after loading becomes a root.
				if (conc.Parents.Count() == 0)
				{
					this.AddRootConcept(conc);
				}
			}
		}
	}
}
