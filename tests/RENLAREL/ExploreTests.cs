using RENLAREL.Base;
using RENLAREL.InMemory;
using RENLAREL.LinearizationsNS;
using Tests.Helpers;
using Xunit.Abstractions;

namespace Tests.RENLAREL
{
    public class ExploreTests
    {
        private readonly ITestOutputHelper _out;
        public ExploreTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Dump()
        {
            var ont = SmallOntology.Build();
            var lin = SmallOntology.Linearize(ont);
            foreach (ILinearizationConcept c in lin.TraversableConcepts())
                _out.WriteLine($"{new string(' ', c.Depth())}{c.TheCode} [{c.TheClassKind}] {c.ConceptID} {c.GetPreferredTerm(Language.EN)} {c.URI}");
        }
    }
}
