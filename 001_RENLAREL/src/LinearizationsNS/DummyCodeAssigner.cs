/*
 * Gives each concept a code made from concept id tails rather than from any code space. In
 * traversal order, a block gets an empty code. Any other concept gets the last path segment of its
 * own id, followed by those of its sibling before and its sibling after.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using RENLAREL;
using RENLAREL.Base;
using RENLAREL.ICD11;
using Serilog;
using Microsoft.Azure.Cosmos.Table;

namespace RENLAREL.LinearizationsNS
{
    public class DummyCodeAssigner : ILinearizationCodeAssigner
    {
        public void GenerateAllCodes(ILinearization lin)
        {
            foreach (ILinearizationConcept c in lin.TraversableConcepts())
            {
                var newCode = GenerateCode(c);
                c.SetCode(newCode);
            }
        }

        public string GenerateCode(ILinearizationConcept con)
        {
            if (con.TheClassKind == ClassKind.Block)
            {
                return "";
            }

            // Ids ending 123, 45 and 67 give "123_*_45_*_67". With no siblings the result is
            // "123_".
            var pref = con.ConceptID.Split('/').Last()+"_";

            if (con.SiblingBefore != null)
            {
                pref = pref + "*_"+ con.SiblingBefore.ConceptID.Split('/').Last()+"_";
            }

            if (con.SiblingAfter != null)
            {
                pref = pref + "*_"+ con.SiblingAfter.ConceptID.Split('/').Last();
            }
            return pref;
        }
    }
}
