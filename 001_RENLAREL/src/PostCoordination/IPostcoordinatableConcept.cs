namespace RENLAREL.PostCoordination;

using System.Collections.Generic;
using LinearizationsNS;
using Base;

/// <summary>
/// A concept in a foundation that may be subject to postcoordination. For instance in ICD, the elements of
/// MortalityAllAge or Anatomy axes may be postcoordination. But this information is property of the concept itself and not the linearization in which it appears. Hence its in the foundation.
/// </summary>
public interface IPostcoordinatableConcept : ILinearizableConcept
{
    /// <summary>
    /// Scales and availability are kept per axis; an axis may be available without a scale.
    /// </summary>
    PostcoordinationScale GetPostcoordinationScale(PostcoordinationAxis axis);

    IEnumerable<PostcoordinationScale> GetAllPostcoordinationScales();
    void SetPostcoordinationScale(PostcoordinationAxis axis, PostcoordinationScale postcoordinationScale);

    bool GetPostCoordinationAvailability(PostcoordinationAxis axis);
    void SetPostCoordinationAvailability(PostcoordinationAxis axis, bool availability);
}
