using RENLAREL.Contributions;
using System;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.PostCoordination;
using RENLAREL.History;

namespace RENLAREL.Mapping
{
	public interface IMappingEndPoint
	{
		string Id
		{
			get;
		}

		string Ontology
		{
			get;
		}

		/// <summary>
		/// Propositions where this end point is among the left end points.
		/// </summary>
		IEnumerable<IMappingProposition> CurrentPropositionsThatImLeft
		{
			get;
		}

		IEnumerable<IMappingProposition> CurrentPropositionsThatImRight
		{
			get;
		}

	}

	public interface IMappingProposition
	{

		MappingConnective Connective
		{
			get;
		}

		Guid StableId
		{
			get;
		}

		IEnumerable<IMappingEndPoint> LeftEndPoints
		{
			get;
		}

		IEnumerable<IMappingEndPoint> RightEndPoints
		{
			get;
		}

		IContributable TheContributable
		{
			get;
		}

	}

	/// <summary>
	/// Equivalent, Superclass and Subclass take 0 to 2 by order, and NotSet is pinned at 99, the
	/// same as in InterpretedMappingConnective.
	/// </summary>
	public enum MappingConnective
	{
		Equivalent,
		Superclass,
		Subclass,
		NotSet = 99
	}

	/// <summary>
	/// After processing derived from MappingConnective
	/// </summary>
	public enum InterpretedMappingConnective
	{
		Equivalent,
		Superclass,
		Subclass,
		InterSects,
		PotentialIntersect,
		NotSet = 99
	}

	/// <summary>
	/// Explains why a proposition is probably wrong.
	///	- issue with the proposition
	///	- issue with surrounding mapping elements right or left
	/// </summary>
	public enum MappingIssueTypeEnum
	{
		EquaivalentMappingNotAlone = 0, // equivalent to object with other mappings
		MultipleSubClass = 1, // list or orofs without or
		MultipleSuperClass = 2, // list or orofs without or
		MappingRefersRetiredEntity = 3, // The mapping mentions an ontology object which is retired, may be ontologt error
		LogicalInconsistencyWithMappingStatementsOfLeftSideChildren = 4, // e.g. jasmine example with redundancy
		LogicalInconsistencyWithMappingStatementsOfRightSideChildren = 5,  // e.g. jasmine example with redundancy
		IncompleteStatement = 6 // find one mapping but not the other
	}
}
