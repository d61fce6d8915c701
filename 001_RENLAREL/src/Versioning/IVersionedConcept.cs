/*
 * Ties a concept to a version string and flags whether that version is the latest.
 */
using RENLAREL.Base;

namespace RENLAREL.Versioning;

public interface IVersionedConcept
{
    string Version { get; }
    IConcept TheConcept { get; }

    bool IsLatest { get; }
}
