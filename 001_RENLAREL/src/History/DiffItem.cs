/*
 * Holds one row of a release comparison: the entity id, its URIs in each release, title, chapter,
 * depth, hierarchy and content status, change summary, details and a code-change flag. The
 * constructor copies the id into the foundation URI unless the id ends in /other or /unspecified.
 */
using RENLAREL.Base;
using RENLAREL.InMemory;

namespace RENLAREL.History
{
    public class DiffItem
    {
        public string _id;
        public string _foundationUri;
        public string _oldReleaseUri;
        public string _newReleaseUri;
        public string _title;
        public HiearchyDiffStatusEnum _hiearchyDiffStatus;
        public ContentDiffStatusEnum _contentDiffStatus;
        public string _whatsChanged;
        public string _details;
        public int _depth;
        public string _chapter;
        public bool _codeChange;
        public DiffItem(string id)
        {
            _id = id;
            _foundationUri = id.EndsWith("/other") || id.EndsWith("/unspecified")
                ? ""
                : id;
        }
    }
}
