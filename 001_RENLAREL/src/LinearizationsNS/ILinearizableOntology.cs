/*
 * An ontology that owns linearizations, adds them singly, registers linearization-specific
 * properties by linearization ID, and exposes its linearization and linearization concept types.
 */
using System;
using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.LinearizationsNS
{
    public interface ILinearizableOntology : IOntology
    {
        IEnumerable<ILinearization> Linearizations { get; }

        Type LinearizationType { get; }
        Type LinearizationConceptType { get; }

        void AddLinearization(ILinearization l);
        void AddLinSpecificProperty(string linearizationId, IProperty property);
    }
}
