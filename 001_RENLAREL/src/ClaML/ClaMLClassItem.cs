/*
 * Builds in-memory concepts from ClaML Class elements and expands classes marked with modifiers
 * into generated subcategories. The constructor reads the document language from the root's lang
 * Meta tag and stores the kind and usage attributes as properties. It also turns the preferred
 * label and the definition, inclusion, exclusion, note and coding-hint rubrics into terms.
 * LoadChildrenParent links each item to its SuperClass. For modified classes it walks down
 * SubClass codes to the leaves, writes new Class elements into the same XML document and creates
 * items for them; it looks concepts up by code, so those concepts have to be loaded first.
 * ClaMLHelper flattens rubric elements into plain text for labels and properties.
 */
using RENLAREL.Base;
using RENLAREL.InMemory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RENLAREL.ClaML
{
    /// <summary>
    /// /// Concepts loaded from the ontology 
    /// </summary>
    public class ClaMLClassItem: InMemoryConcept
    {
        /// <summary>
        /// The source Class element; later read for its SuperClass, ModifiedBy and SubClass
        /// children, and for leaf classes AddModifiedClass inserts generated SubClass elements into
        /// it.
        /// </summary>
        private readonly XElement _theClass;
        /// <summary>
        /// Same object as TheOntology, kept with its ClaML type so GetProperty, Modifiers and
        /// StringHolder can be used without casting.
        /// </summary>
        public readonly ClaMLClassification TheClassification;

        /// <summary>
        /// Creates and loads a Classification Class ClaMLClassItem from a Classification.
        /// </summary>
        /// <param name="classification"> the Classification that conatins this term</param>
        /// <param name="code"> Code for this term in the classification</param>
        /// <param name="classelement"> The datatype (ClaML Class) element to model. Ideally element is from a document read by an XmlReader.</param>
        public ClaMLClassItem(ClaMLClassification classification, string code, XElement classelement) : base(code, classification)
        {
            TheClassification = classification;
            TheOntology = classification;
            _theClass = classelement;
            ConceptID = code;
            // The language is read from the owning document, so an element not attached to any
            // XDocument cannot be loaded; the || stops before Document is read on a null element.
            if (classelement == null || classelement.Document == null)
                throw new RENLARELException("Unexpected XElement in ClaMLItem initialization");
            XElement? root = classelement.Document.Element("ClaML");
            if (root == null)
                throw new RENLARELException("ClaML Element dos not exist in the ClaML file");
            var langMetas = root.Elements("Meta");
            if (langMetas == null)
            {
                throw new RENLARELException("ClaML file needs a language identifier in a Meta tag");
            }
            // Selects the Meta elements whose name attribute is lang; the first one's value
            // attribute gives the language code for every label and rubric of this class.
            var langMeta = langMetas.Where(e => { var attr = e.Attribute("name"); return attr != null && attr.Value == "lang"; });
            string language;
            // A missing lang Meta or a missing value attribute surfaces as a
            // NullReferenceException from the chained calls, which is turned into the same error
            // as an unknown language.
            try
            {
                language = langMeta.FirstOrDefault().Attribute("value").Value;
            }
            catch (NullReferenceException)
            {
                throw new RENLARELException("ClaML file needs a language identifier in a Meta tag");
            }
            Language lang = Language.GetLanguage(language);
            if (lang == null)
            {
                throw new RENLARELException("ClaML file needs a language identifier in a Meta tag");
            }

            // usage and kind become string-valued properties; ClassKind is what TheClassKind,
            // Chapter and LocalDepth read later, so a class without a kind attribute gets no
            // ClassKind value here.
            if (classelement.Attribute("usage") != null)
            {
                var XAtt = classelement.Attribute("usage")  ;
                if (XAtt != null)
                {
                    string theString = XAtt.Value;
                    var val = new InMemoryPropertyValue(classification.GetProperty("Usage"),classification, theString);
                    SetProperty(val);
                }    
            }
            var attr = classelement.Attribute("kind");
            if (attr != null)
            {
                string theString = attr.Value;
                var val = new InMemoryPropertyValue(classification.GetProperty("ClassKind"),classification, theString);
                SetProperty(val);
            }

            LoadTextualProperties(classelement, lang);
        }

        private XElement TheClass
        {
            get { return _theClass; }
        }

        /// <summary>
        /// The concept code is appended to the classification URI, e.g. a classification URI base
        /// and code A00.1 give base/A00.1.
        /// </summary>
        public override string URI { get { return TheClassification.URI + "/" + ConceptID; } }

        /// <summary>
        /// A chapter returns itself; anything else returns the last item TraverseAncestors yields,
        /// cast to ClaMLClassItem, so the result is null when that ancestor is not a
        /// ClaMLClassItem.
        /// </summary>
        public ClaMLClassItem Chapter()
        {
            if (this.GetPropertyValue("ClassKind").StringValue.TheString == "chapter")
                return this;
            return this.TraverseAncestors().Last() as ClaMLClassItem;
        }

        public ClassKind TheClassKind
        {
            get {
                // Matching ignores case; modifiedcategory, the kind AddModifiedClass gives
                // generated classes, counts as an ordinary category, and any other kind value maps
                // to NotApplicable.
                switch (this.GetPropertyValue("ClassKind").StringValue.TheString.ToLower())
                {
                    case "chapter":
                        return ClassKind.Chapter;
                    case "block":
                        return ClassKind.Block;
                    case "category":
                    case "modifiedcategory":
                        return ClassKind.Category;
                    default:
                        return ClassKind.NotApplicable;
                }
            }
        }

        /// <summary>
        /// Position within the run of same-kind ancestors: chapters are always 1, and kinds outside
        /// the three known ones fall back to the overall Depth().
        /// </summary>
        public int LocalDepth 
        {
            get {
                if (TheClassKind == ClassKind.NotApplicable)
                    return this.Depth();
                if (TheClassKind == ClassKind.Chapter)
                    return 1;
                // Example: category A00.1 under category A00 under a block starts at i=1 and
                // reaches 2 at A00, then the loop stops at the block, so the result is 2; a block
                // directly under a chapter gives 1.
                int i = 1; var p = Parent;
                while (p != null && p.TheClassKind == this.TheClassKind)
                {
                    i++;
                    p = p.Parent;
                }
                return i;
            }
        }

        /// <summary>
        /// Only the first parent is used; null when there is none or when it is not a
        /// ClaMLClassItem.
        /// </summary>
        public ClaMLClassItem Parent
        {
            get {
                if (Parents.Any())
                    return Parents.First() as ClaMLClassItem;
                return null; } }



        public void LoadTextualProperties(XElement classelement, Language lang)
        {
            // preferredLong rubrics take priority, preferred is the fallback when none exists, and
            // only the first matching rubric becomes the preferred term.
            var labels = classelement.Elements("Rubric").Where(o => o.Attribute("kind") != null && o.Attribute("kind").Value == "preferredLong").Select(r => r);
            if (labels.Count() == 0)
            {
                labels= classelement.Elements("Rubric").Where(o => o.Attribute("kind") != null && o.Attribute("kind").Value == "preferred").Select(r => r);
            }
            // Reference children are dropped from the label text, and the rubric's id attribute,
            // or a new GUID when it has none, becomes the term id.
            string labelValue = ClaMLHelper.GetInnerTextWithoutRefs(labels.FirstOrDefault());
            SetPreferredTerm(lang, labelValue, GetIdFromRubricElement(labels.FirstOrDefault()));
            LoadRubricAsProperty("definition", "Definition", classelement, lang);
            LoadRubricAsProperty("inclusion", "Inclusion", classelement, lang);
            LoadRubricAsProperty("exclusion", "Exclusion", classelement, lang);
            LoadRubricAsProperty("note", "Note", classelement, lang);
            LoadRubricAsProperty("coding-hint", "CodingHint", classelement, lang);
        }

        /// <summary>
        /// A generated GUID differs on every call, so two calls on the same id-less rubric give two
        /// different ids.
        /// </summary>
        private string GetIdFromRubricElement(XElement rubricElement)
        {
            XAttribute attr = rubricElement.Attribute("id");
            if (attr != null) return attr.Value;
            return Guid.NewGuid().ToString();
        }

        private void LoadRubricAsProperty(string rubricKind, string propertyName, XElement classelement, Language lang)
        {
            // With no rubric of this kind the property stays unset; otherwise the property must be
            // registered on the classification or loading fails.
            var defs  = classelement.Elements("Rubric").Where(o => o.Attribute("kind") != null && o.Attribute("kind").Value == rubricKind).Select(r => r);
            if (defs.Count() > 0)
            {
                IProperty ttp = TheClassification.GetProperty(propertyName);
                if (ttp != null)
                {
                    // For a Single property only the first rubric of the kind is used, and a value
                    // already present makes loading fail rather than being overwritten.
                    if (ttp.PropertyCardinality == PropertyCardinalities.Single)
                    {
                        InMemoryTerm term = new InMemoryTerm(lang, ClaMLHelper.GetInnerTextWithoutRefs(defs.FirstOrDefault()), GetIdFromRubricElement(defs.FirstOrDefault()), TheClassification.StringHolder, null, null, true);

                        if (this.GetPropertyValue(propertyName) == null)
                        {
                            InMemoryPropertyValue ipv1 = new InMemoryPropertyValue(ttp, TheClassification, term);
                            SetProperty(ipv1);
                        }
                        else
                        {
                            throw new RENLARELException("ClaML rubrics cannot be cardinality Single");
                        }
                    }
                    else {
                        // For multi-valued properties every rubric of the kind becomes its own
                        // term, in document order.
                        foreach (var xe in defs)
                        {
                            InMemoryTerm term = new InMemoryTerm(lang, ClaMLHelper.GetInnerTextWithoutRefs(xe), GetIdFromRubricElement(xe), TheClassification.StringHolder, null, null, true);
                            InMemoryPropertyValue ipv1 = new InMemoryPropertyValue(ttp, TheClassification, term);
                            SetProperty(ipv1);
                        }
                    }
                }
                else
                {
                    throw new RENLARELException("Property could not be found:" + propertyName);
                }
            }

        }


        public void LoadChildrenParent(ProcessModifiersEnum processModifiers)
        {
            // Only the first SuperClass is followed, and its concept is looked up by code, so it
            // must already be loaded in the ontology for the parent link to be made.
            if (TheClass.Elements("SuperClass").Any())
            {
                var XAtt = TheClass.Elements("SuperClass").First().Attribute("code");
                if (XAtt != null)
                {
                    string theString = XAtt.Value;
                    AddParent(TheOntology.GetConcept(theString) as ClaMLClassItem);
                }
            }
            // Any setting other than DontProcess takes this branch; the usage check below skips
            // optional modifiers whatever that setting is.
            if (processModifiers != ProcessModifiersEnum.DontProcess)
            {
                var modifiers = TheClass.Elements("ModifiedBy").ToList();

                if (modifiers.Count > 0)
                {
                    // Modifiers are applied when no ModifiedBy carries a Meta, when none of those
                    // Meta is named usage, or when the first usage Meta has a value other than
                    // optional; a usage Meta without a value attribute leaves them unapplied.
                    bool processModifier = false;
                    if (modifiers.Elements("Meta").Count() == 0)
                    {
                        processModifier = true;
                    }
                    else
                    {
                        var metas = modifiers.Elements("Meta").Where(e => e.Attribute("name").Value == "usage").ToList();
                        if (metas.Count == 0)
                        {
                            processModifier = true;
                        }
                        else
                        {
                            var xAtt = metas.First().Attribute("value");
                            if (xAtt != null)
                            {
                                string theString = xAtt.Value;
                                if (theString != "optional")
                                {
                                    processModifier = true;
                                }
                            }
                        }
                    }
                    if (processModifier)
                    {
                        // Only the first ModifiedBy code is expanded, even when several are
                        // listed.
                        string modifier = modifiers.First().Attribute("code").Value;
                        var nonResolvedExternalModifieableConcepts = new Dictionary<XElement, List<string>>();
                        // Collects each leaf Class element reachable through SubClass codes,
                        // mapped to the modifiers that reached it; a new dictionary per call keeps
                        // earlier classes' results out.
                        MarkModifiedClasses(_theClass, modifier, nonResolvedExternalModifieableConcepts);
                        foreach (var clas in nonResolvedExternalModifieableConcepts.Keys)
                        {
                            // Each leaf must have been reached exactly once; a leaf reachable
                            // along two SubClass paths gets two entries and stops the load.
                            if (nonResolvedExternalModifieableConcepts[clas].Count == 0)
                            {
                                throw new RENLARELException("STH WRONG");
                            }
                            if (nonResolvedExternalModifieableConcepts[clas].Count > 1)
                            {
                                throw new RENLARELException("This is not handled by the code");
                            }
                            AddModifiedClass(clas, nonResolvedExternalModifieableConcepts[clas][0]);
                        }
                    }
                }
            } 
        }

        /// <summary>
        /// Recursion follows SubClass codes down to Class elements with no SubClass children, and
        /// only those leaves are recorded. Example: a class with leaves X.0 and X.1 yields
        /// {X.0:[m], X.1:[m]}, while a class with no subclasses records itself.
        /// </summary>
        private void MarkModifiedClasses(XElement cl, string modifier, Dictionary<XElement, List<string>> toBeExpandedModifiers)
        {
            if (cl.Elements("SubClass").Count() > 0)
            {
                foreach (XElement subclas in cl.Elements("SubClass"))
                {
                    var code = subclas.Attribute("code");
                    if (code != null)
                    {
                        string theString = code.Value;
                        // A code that matches no loaded concept stops the whole expansion, whereas
                        // a SubClass without a code is only logged and skipped.
                        if (this.TheOntology.GetConcept(theString) == null)
                        {
                            Console.WriteLine("Error : The class refered as " + theString + " does not exist");
                            throw (new RENLARELException("Error: The class refered as " + theString + " does not exist"));
                        }
                        XElement sc = (TheClassification.GetConcept(theString) as ClaMLClassItem).TheClass;
                        MarkModifiedClasses(sc, modifier, toBeExpandedModifiers);
                    }
                    else

                    {
                        Serilog.Log.Error("Subclass does not have a code attribute:" + subclas);
                    }
                }
            }
            else
            {
                if (toBeExpandedModifiers.Keys.Contains(cl))
                {
                    toBeExpandedModifiers[cl].Add(modifier);
                }
                else
                {
                    List<string> l = new List<string>() { modifier };
                    toBeExpandedModifiers.Add(cl, l);
                }
            }
        }

        /// <summary>
        /// Creates one generated class per ModifierClass of the modifier, both as XML in the
        /// document and as a new concept whose parent is the leaf.
        /// </summary>
        private void AddModifiedClass(XElement cl, string modifier)
        {
            var code = cl.Attribute("code").Value;
            var theClas = TheClassification.GetConcept(code) as ClaMLClassItem;
            XElement node = cl.Element("Rubric");
            var model = cl;
            // The leaf's label is rebuilt from every text node of its first preferred rubric,
            // joined by spaces, with Reference text included.
            var rubrics = cl.Elements("Rubric").Where(r => r.Attribute("kind").Value == "preferred").FirstOrDefault();

            var nodes = rubrics.DescendantNodesAndSelf().Where(n => n.NodeType == System.Xml.XmlNodeType.Text);
            string text = "";
            foreach (var n in nodes)
            {
                text += ((System.Xml.Linq.XText)n).Value + " ";
            }
            text = text.Trim();

            // Entries must be ModifierClass elements, or the expansion aborts. Each is
            // deep-copied, so the rubric text and id changes below leave the shared modifier
            // definitions intact.
            foreach (XElement m in TheClassification.Modifiers[modifier])
            {
                if (m.Name!="ModifierClass")
                {
                    throw new RENLARELException("modifier is not a modifier class");
                }
                XElement mod = new XElement(m);
                // The generated code is the leaf code followed by the modifier code, e.g. leaf
                // S02.0 and modifier code 0 give S02.00.
                string code1 = cl.Attribute("code").Value + mod.Attribute("code").Value;
                XElement sc = new XElement("SubClass", new XAttribute("code", code1));
                // The new SubClass reference goes before the leaf's first Rubric, so the leaf's
                // XML lists its generated children.
                node.AddBeforeSelf(sc);


                XAttribute? codeAttribute = cl.Attribute("code");
                if (codeAttribute != null)
                {
                    string theString = codeAttribute.Value;
                    XAttribute? codeAttr = mod.Attribute("code");
                    if (codeAttr != null)
                    {
                        string theString1 = codeAttr.Value;
                        XElement modifiedSC = new XElement("Class",
                                              new XAttribute("code", theString + theString1),
                                              new XAttribute("kind", "modifiedcategory"),
                                           new XElement("SuperClass", new XAttribute("code", theString)));
                        var attrUsage = m.Attribute("usage");
                        if (attrUsage!=null && (attrUsage.Value) == "dagger")
                        {
                            modifiedSC.Add(new XAttribute("usage", "dagger"));
                        }

                        foreach (var rubricNode in mod.Elements("Rubric"))
                        {
                            var attrKind = rubricNode.Attribute("kind");
                            // The first text node of the preferred rubric is prefixed with the
                            // leaf label, and the modifier text is lowercased. For a leaf labelled
                            // Fracture of skull, Closed gives Fracture of skull : closed, and With
                            // open wound gives Fracture of skull with open wound.
                            if (attrKind!=null && (attrKind.Value) == "preferred")
                            {
                                var label = ((System.Xml.Linq.XText)rubricNode.DescendantNodesAndSelf().Where
                                (n => n.NodeType == System.Xml.XmlNodeType.Text).FirstOrDefault());
                                if (label != null)
                                {
                                    string aux = label.Value.ToLower();
                                    if (aux.StartsWith("with"))
                                        label.Value = text + " " + aux;
                                    else label.Value = text + " : " + aux;

                                }
                            }

                            // Dropping the id makes the new item's constructor assign a fresh
                            // GUID, so classes generated from the same modifier don't share term
                            // ids.
                            var naux = rubricNode.Attribute("id");
                            if (naux != null)
                            {
                                naux.Remove();
                            }
                            modifiedSC.Add(rubricNode);
                        }
                        // Each generated class is inserted after the previous one, keeping
                        // modifier order after the leaf. It must be in the tree before the
                        // constructor runs, because the constructor needs the element to belong to
                        // a document with a ClaML root.
                        model.AddAfterSelf(modifiedSC);
                        model = modifiedSC;
                        ClaMLClassItem newCaluclatedConcept = new ClaMLClassItem(TheClassification, code1, modifiedSC);
                        newCaluclatedConcept.AddParent(theClas);

                    }
                }
            }
        }
    }




    /// <summary>
    /// Utility class to Factorize some code to read info from the ClaML file
    /// </summary>
    public static class ClaMLHelper
    {
        // Remove any "Reference" elements from the element passed as a parameter and returns the string representation
        public static string GetInnerTextWithoutRefs(XElement el)
        {

            // Works on a copy, so removing Reference elements leaves the source rubric untouched.
            // Example: text pieces "Cholera " and " due to" yield Cholera, three spaces, then due
            // to, because each piece gets a leading space and inner spaces are not collapsed.
            string result = "";
            XElement modEl = new XElement(el);
            modEl.Descendants("Reference").Remove();
            foreach (XNode ch in modEl.DescendantNodes())
            {
                if (ch.NodeType == System.Xml.XmlNodeType.Text)
                {
                    // Text pieces are joined with single spaces, as the characters they stand
                    // for.
                    result += " " + ((XText)ch).Value;
                }
            }
            return result.Trim();
        }

        public static string GetInnerText(XElement el)
        {
            // Same joining as GetInnerTextWithoutRefs, but the text inside Reference elements is
            // kept.
            string result = "";
            XElement modEl = new XElement(el);
            foreach (XNode ch in modEl.DescendantNodes())
            {
                if (ch.NodeType == System.Xml.XmlNodeType.Text)
                {
                    result += " " + ((XText)ch).Value;
                }
            }
            return result.Trim();
        }

    }

}
