/*
 * Describes a release file: its version string, name, changes, hash and id. TheDate is derived
 * from Version on each read, and WhatsChanged joins Changes with commas.
 */
using System;
using System.Collections.Generic;

namespace RENLAREL.History
{
    public class FileNameInfo
    {
        public string Version;
        public string FullName { get; set; }

        public List<string> Changes { get; set; }

        public uint Hash { get; set; }

        public string Id { get; set; }

        public DateTime TheDate => VersioningExtensionMethods.GetDateFromVersionString(Version);

        public string WhatsChanged => String.Join(", ", Changes).TrimEnd();
    }
}
