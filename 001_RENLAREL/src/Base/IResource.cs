/*
 * Gives a resource both a URI and a URI part.
 */
namespace RENLAREL.Base;

public interface IResource
{
    string URI { get; }

    string UriPart { get; }
}
