/*
 * Groups an in-memory ontology with a foundation flag and linearization strings.
 */
using RENLAREL.InMemory;

namespace RENLAREL.NewIndex
{
    public class IndexCompositionEntity
    {
        public InMemoryOntology TheOntology { get; set; }
        public bool IncludeFoundation { get; set; }
        public string[] Linearizations { get; set; }
    }
}
