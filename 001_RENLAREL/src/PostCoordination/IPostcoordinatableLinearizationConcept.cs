/*
 * Adds postcoordination to a linearization concept: per-axis availability and scale, all scales,
 * and required and allowed axes. Availability is three-level, unlike the boolean on
 * IPostcoordinatableConcept, and its getter takes an optional deep flag, false by default.
 */
using System.Collections.Generic;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;

namespace RENLAREL.PostCoordination
{
    public interface IPostcoordinatableLinearizationConcept : ILinearizationConcept
    {
        PostcoordinationAvailabilityEnum GetPostCoordinationAvailability(PostcoordinationAxis axis, bool deep = false);

        void SetPostCoordinationAvailability(PostcoordinationAxis axis, PostcoordinationAvailabilityEnum availability);

        PostcoordinationScale GetPostcoordinationScale(PostcoordinationAxis axis);

        IEnumerable<PostcoordinationScale> GetAllPostcoordinationScales();

        IEnumerable<PostcoordinationAxis> GetRequiredAxes();

        IEnumerable<PostcoordinationAxis> GetAllowedAxes();
    }
}
