/*
 * Contract for computing, against a shared index repository, a linearization URI, an anchor
 * concept, a residual state and a URI number.
 */
using RENLAREL.LinearizationsNS;
using RENLAREL.NewIndex;

public interface ILinearizationSupportingIndexInfo
{
    string GetLinearizationURI(string linUri, SharedIndexRepository sharedRepo, SingleIndex theIndex);
    ILinearizationConcept GetLinearizationAnchor(SingleIndex theIndex, SharedIndexRepository sharedRepo);
    ResidualState ResidualState(SharedIndexRepository sharedRepo);
    int LinearizationUriNo(SharedIndexRepository sharedRepo);
}
