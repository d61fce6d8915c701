using System.Collections.Generic;

namespace RENLAREL.History
{
    /// <summary>
    /// data for a view that shows two different versions and the differences
    /// </summary>
    public class CompareVersionsViewModel
    {

        private readonly SimplifiedConcept _oldVersion;
        private readonly SimplifiedConcept _newVersion;

        public SimplifiedConcept NewVersion
        {
            get => _newVersion;
        }

        public SimplifiedConcept OldVersion
        {
            get => _oldVersion;
        }

        public IEnumerable<KeyValuePair<string, string>> Diff
        {
            // The diff always runs from the older version to the newer one, so added and removed
            // values are reported the right way round.
            get => _oldVersion.Diff(_newVersion, false, true);
        }


        /// <summary>
        /// The arguments may come in either order; whichever has the earlier Date is taken as the
        /// old version, and on equal dates v2 is taken as old.
        /// </summary>
        public CompareVersionsViewModel(SimplifiedConcept v1, SimplifiedConcept v2)
        {
            //just quickly makes sure that v1 is older than v2
            if (v1.Date < v2.Date)
            {
                _oldVersion = v1;
                _newVersion = v2;
            }
            else
            {
                _oldVersion = v2;
                _newVersion = v1;
            }
        }

    }

}
