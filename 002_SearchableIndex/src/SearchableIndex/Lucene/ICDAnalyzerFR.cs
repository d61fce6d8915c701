using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Fr;
using Lucene.Net.Analysis.Util;

namespace SearchableIndex.Lucene
{
    /// <summary>
    /// The Spanish chain with French elision (l', d', ...) removed before the stop words and the
    /// French stemmer.
    /// </summary>
    public class ICDAnalyzerFR : ICDAnalyzerES
    {
        public ICDAnalyzerFR(AnalyzerResourcesRepository analyzerResourcesRepo) : base(analyzerResourcesRepo)
        {
        }

        protected override TokenStream CreateLanguageFilter(TokenStream tokenStream) =>
            new ElisionFilter(tokenStream, FrenchAnalyzer.DEFAULT_ARTICLES);

        protected override TokenStream CreateStemmer(TokenStream tokenStream) => new FrenchLightStemFilter(tokenStream);

        public new static ICDAnalyzer GetAnalyzer(string name, AnalyzerResourcesRepository aRep)
        {
            return Configure(new ICDAnalyzerFR(aRep), name);
        }
    }
}
