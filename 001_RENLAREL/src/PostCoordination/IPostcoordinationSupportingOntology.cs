using System.Collections.Generic;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;

namespace RENLAREL.PostCoordination
{
    /// <summary>
    /// Holds postcoordination data for foundation concepts and their linearization concepts.
    /// </summary>
    public interface IPostcoordinationSupportingOntology : ILinearizableOntology
    {
        /// <summary>
        /// The postcoordination axes available for this foundation. An implementing ontology is defining and
        /// implementing all of the postcoordinatable axis for an UnderlyingFoundationOntology that implements IPostcoordinableConcept
        /// </summary>
        IList<PostcoordinationAxis> PostcoordinationAxes { get; }

        /// <summary>
        /// Foundation concepts use bool availability; linearization concepts use the three-state
        /// enum.
        /// </summary>
        void SetPostcoordinationScale(IPostcoordinatableConcept con, PostcoordinationAxis axis, PostcoordinationScale scale);

        PostcoordinationScale GetPostcoordinationScale
            (IPostcoordinatableConcept con, PostcoordinationAxis axis);

        IEnumerable<PostcoordinationScale> GetAllPostcoordinationScales(IPostcoordinatableConcept con);

        void SetPostcoordinationAvailability(IPostcoordinatableConcept con, PostcoordinationAxis axis, bool availability);

        bool GetPostcoordinationAvailability(IPostcoordinatableConcept con, PostcoordinationAxis axis);

        void SetPostcoordinationAvailabilityForLinearization(IPostcoordinatableLinearizationConcept con,
            PostcoordinationAxis axis, PostcoordinationAvailabilityEnum availability);

        PostcoordinationAvailabilityEnum GetPostcoordinationAvailabilityForLinearization(
            IPostcoordinatableLinearizationConcept con, PostcoordinationAxis axis);

        /// <summary>
        /// Axes can be found by full name or by a simplified name.
        /// </summary>
        PostcoordinationAxis GetPostcoordinationAxis(string axisName);

        PostcoordinationAxis GetPostcoordinationAxisBySimplifiedName(string axisName);

        /// <summary>
        /// Returns all the logically defined concepts that are between this concept (a linearization concept that is Stemed,
        /// meaning that it comes from an underlying foundation) and a given stem.
        /// For example, when you get a stem,  "is_childbirth_care_for"(id:15INLVzluH0u)-MMS, you can get a set of logically defined stems
        /// whose decendants match this stem since the stem has its descendants too.
        /// </summary>
        /// <param name="pclc"></param>
        /// <returns></returns>
        IEnumerable<ILogicallyDefinedConcept> GetLogicallDefinedConceptsByStem(IPostcoordinatableLinearizationConcept pclc);

        /// <summary>
        /// After we transposed the logically defined conceptso the underlying foundation, we want to 
        /// retrieve the logically defined postcordination concept through a foundation entity.
        /// For example, "is childbirth cared for" in ICD-11 Foundation has several logically defined postcordination concepts as its children.
        /// We can get the logically defined postcordination concepts through a pc concept of the underlying foundation(ICD-11).
        /// </summary>
        /// <param name="pclc"></param>
        /// <returns></returns>
        IEnumerable<ILogicallyDefinedConcept> GetLogicallDefinedConceptsByFoundationEntity(IConcept pclc);
    }
}
