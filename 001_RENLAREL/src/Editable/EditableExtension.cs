/*
 * Copies an ontology into an editable one through extension methods. CopyFrom copies the
 * parameters first (languages, localized names, properties and linearizations) and then the
 * entities, so that properties exist before values are set on them. Concepts, properties, terms,
 * values and linearizations are built with Activator from the target's declared types, so the
 * target implementation decides which classes are created. Concept copying recurses into
 * concept-valued properties.
 */
using RENLAREL.Base;

using System;
using RENLAREL.LinearizationsNS;
using RENLAREL.InMemory;

namespace RENLAREL.Editable
{
    public static class EditableExtension
    {
        public static void CopyFrom(this IEditableOntology ont1, IOntology ont2)
        {
            CopyOntologyParamsFrom(ont1, ont2);
            CopyEntitiesFrom(ont1, ont2);
        }

        public static void CopyEntitiesFrom(this IEditableOntology ont1, IOntology ont2)
        {
            foreach (var con2 in ont2.AllConcepts)
            {
	            // Concepts already present are skipped, including those created earlier by
	            // recursive copying of concept-valued properties.
	            if (ont1.GetConcept(con2.ConceptID) == null)
	            {
		            var con1 = Activator.CreateInstance(ont1.ConceptType, con2.ConceptID, ont1) as IEditableConcept;
		            con1.CopyFrom(con2);
	            }
            }

			// Parents are linked in a second pass, once every concept exists in ont1, so each
			// parent lookup can succeed.
			foreach (var con2 in ont2.AllConcepts)
            {
	            var newCon = ont1.GetConcept(con2.ConceptID) as IEditableConcept;
	            foreach (var parent in con2.Parents)
	            {
		            newCon.AddParent(ont1.GetConcept(parent.ConceptID) as IEditableConcept);
	            }
			}

			// Roots are taken from ont2's own list rather than derived from the copied parents.
			foreach (var c in ont2.RootConcepts)
			{
				ont1.AddRootConcept(ont1.GetConcept(c.ConceptID) as IEditableConcept);
			}
        }

        public static void CopyOntologyParamsFrom(this IEditableOntology ont1, IOntology ont2)
        {
            ont1.Date = ont2.Date;
            ont1.VersionNumber = ont2.VersionNumber;

            // Each language is registered before its short name, long name and description are
            // set.
            foreach (var l in ont2.SupportedLanguages)
            {
	            ont1.AddLanguage(l);

	            ont1.SetLocalizedShortName(l, ont2.GetLocalizedShortName(l));
				ont1.SetLocalizedLongName(l, ont2.GetLocalizedLongName(l));
				ont1.SetLocalizedDescription(l, ont2.GetLocalizedDescription(l));
			}

			foreach (var prop2 in ont2.Properties)
            {
	            string key = prop2.PropertyID;

	            if (prop2.IsLinerizationSpecificProperty)
				{
					if (prop2.PropertyID.StartsWith("_L_" + prop2.LinIdForLinearizationSpecificProperty + "_"))
					{
						// The prefix "_L_" + id + "_" is 4 characters longer than the ID; with ID
						// "mms", "_L_mms_Foo" is cut at index 7, leaving "Foo".
						key = prop2.PropertyID.Substring(4 + prop2.LinIdForLinearizationSpecificProperty.Length);
					}
				}

	            IProperty prop1;
	            // Concept-typed properties are re-pointed at ont1's concept type; all other
	            // properties keep ont2's value type.
	            if (prop2.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
	            {
					prop1 = (IProperty)Activator.CreateInstance(ont1.PropertyType, key, prop2.PropertyDescription, ont1.ConceptType,
						prop2.PropertyCardinality, prop2.BoundToValueset,
						prop2.ValuesetID, prop2.IsLinerizationSpecificProperty, prop2.LinIdForLinearizationSpecificProperty);
	            }
	            else
	            {
					prop1 = (IProperty)Activator.CreateInstance(ont1.PropertyType, key, prop2.PropertyDescription, prop2.PropertyType,
						prop2.PropertyCardinality, prop2.BoundToValueset,
						prop2.ValuesetID, prop2.IsLinerizationSpecificProperty, prop2.LinIdForLinearizationSpecificProperty);
	            }

				ont1.AddProperty(prop1);
            }

			// Linearizations are copied only when both ontologies support them.
			var ont1Lin = ont1 as ILinearizableOntology;
            if (ont1Lin != null)
            {
	            var ont2Lin = ont2 as ILinearizableOntology;
	            if (ont2Lin != null)
	            {
		            foreach (var lin1 in ont2Lin.Linearizations)
					{
						// Each linearization is rebuilt in ont1 with the same ID and minor
						// version.
						var lin2 = Activator.CreateInstance(ont1Lin.LinearizationType, lin1.LinearizationID, lin1.MinorVersion, ont1Lin) as ILinearization;
						ont1Lin.AddLinearization(lin2);
	            }
	            }
            }
        }

		public static void CopyFrom(this IEditableConcept con1, IConcept con2)
        {
            foreach (var prop2 in con2.TheOntology.Properties)
            {
                foreach (var pv2 in con2.GetPropertyValues(prop2.PropertyID))
                {
                    IPropertyValue pv1;
                    dynamic pvValue;
                    if (prop2.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                    {
                        var con1Ontology = con1.TheOntology;
                        // A referenced concept not yet in ont1 is created and filled recursively
                        // from ont2, so one call can copy a whole chain of referenced concepts.
                        if (con1.TheOntology.GetConcept(pv2.ConceptValueId) == null)
                        {
                             pvValue = Activator.CreateInstance(((IEditableOntology)(con1.TheOntology)).ConceptType,
                                pv2.ConceptValueId, con1Ontology);
                             var valueCon = con2.TheOntology.GetConcept(pv2.ConceptValueId);
	                        ((IEditableConcept)pvValue).CopyFrom(valueCon);
                        }
                        else
                        {
	                        pvValue = con1.TheOntology.GetConcept(pv2.ConceptValueId); //concept is already defined in ont1
                        }
                    }
                    else if (prop2.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                    {
	                    // The copy gets a term of its own, so that editing it leaves con2 as it is.
	                    var term2 = pv2.TermValue;
	                    // The new term keeps the language, label, ID, alternative label and
	                    // referenced entity, is attached to ont1's StringHolder, and carries over
	                    // the deprecated flag.
	                    pvValue = Activator.CreateInstance(((IEditableOntology)con1.TheOntology).TermType, term2.TheLanguage, term2.PureLabel,
		                    term2.Id, ((InMemoryOntology)con1.TheOntology).StringHolder, term2.AlternativeLabel, term2.ReferencedEntityId, false);
	                    ((ITerm)pvValue).Deprecated = term2.Deprecated;
                    }
                    else
                    {
					    // Any value that is neither a concept nor a term is copied as its string
					    // form.
					    pvValue= pv2.StringValue;
                    }

                    pv1 = (IPropertyValue)Activator.CreateInstance(((IEditableOntology)con1.TheOntology).PropertyValueType,
                        con1.TheOntology.GetProperty(prop2.PropertyID), con1.TheOntology, pvValue);
                    con1.SetProperty(pv1);

				}
			}
			// Retired or obsolete status is copied after all property values are set.
			con1.SetRetiredOrObsolete(con2.RetiredOrObsolete);

			var linCon1 = con1 as ILinearizableConcept;
			if (linCon1 != null)
			{
				var linCon2 = con2 as ILinearizableConcept;
				if (linCon2 != null)
				{
					// Each linearization spec is copied field by field, keeping both the declared
					// and the effective parent IDs.
					foreach (var linSpec2 in linCon2.LinearizationSpecs)
					{
						linCon1.AddLinearizationSpec(linSpec2.LinearizationID, linSpec2.DeclaredLinearizationParentID,
							linSpec2.LinearizationParentID, linSpec2.IsGrouping, linSpec2.IsIntheLinearization, linSpec2.IsAuxiliaryAxisChild);
					}
				}
			}
		}
    }
}
