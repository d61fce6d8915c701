using RENLAREL.Base;
using RENLAREL.InMemory;
using RENLAREL.LinearizationsNS;
using RENLAREL.NewIndex;
using RENLAREL.Search;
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
            var repo = SmallIndex.BuildSaveAndLoad(ont, out _);
            var index = repo.GetIndexByVersionAndLinId("2024-01", "MMS");
            foreach (var q in new[] { "kidney pain", "renal", "kidney tu", "pneumonia", "lung infection" })
            {
                var r = index.Search(q, includeLikelyKeywordResult: true);
                _out.WriteLine($"Q {q}: error={r.Error} {r.ErrorMessage} words={string.Join(",", r.Words.Select(w => w.Label))}");
                foreach (var e in r.DestinationEntities)
                    _out.WriteLine($"   {e.TheCode} {e.Title} {e.Score}");
            }
        }
    }
}
