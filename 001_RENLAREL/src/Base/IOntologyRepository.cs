using System.Collections.Generic;

namespace RENLAREL.Base
{
    /// <summary>
    /// Defines the contract for managing and retrieving ontologies within a repository.
    /// </summary>
    /// <remarks>This interface abstracts ontology storage and retrieval, allowing implementations to provide
    /// flexible access patterns such as key-based lookup and sequential enumeration. It is suitable for use cases where
    /// ontologies need to be efficiently queried or iterated over, regardless of the underlying storage
    /// mechanism.</remarks>
    public interface IOntologyRepository
    {
        /// <summary>
        /// Keys used by the indexer need not equal ontology IDs; GetOntologyKeyByOntologyId maps an
        /// ontology ID to its key.
        /// </summary>
        int Count { get; }
        IEnumerable<string> Keys { get; }
        IOntology this[string key] { get; }
        IEnumerable<IOntology> Values { get; }

        /// <summary>
        /// Check Contains before indexing, since the indexer's behaviour for an absent key is not
        /// fixed by this contract.
        /// </summary>
        bool Contains(string key);
        string GetOntologyKeyByOntologyId(string ontologyId);
    }
}
