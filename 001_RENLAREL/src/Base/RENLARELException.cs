/*
 * Defines a base exception that carries only a message, and three subclasses of it that callers
 * can catch separately or all through the base type; ConceptExtension throws the
 * property-not-found and circularity subclasses.
 */
namespace RENLAREL.Base;

[Serializable()]
public class RENLARELException : System.Exception
{
    public RENLARELException(string message) : base(message) { }
}

[Serializable()]
public class PropertyNotFoundException : RENLARELException
{
    public PropertyNotFoundException(string message) : base(message) { }
}

[Serializable()]
public class CircularityException : RENLARELException
{
    public CircularityException(string message) : base(message) { }
}

[Serializable()]
public class NullContributableIdException : RENLARELException
{
    public NullContributableIdException(string message) : base(message) { }
}
