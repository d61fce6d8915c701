/*
 * One property value, exposed as a general value, a simple string, a term or a concept ID.
 */
using RENLAREL.Contributions;

namespace RENLAREL.Base;

public interface IPropertyValue : IContributable
{
    IProperty TheProperty { get; }
    IPropertyType Value { get; set; }
    ISimpleString StringValue { get; set; }
    ITerm TermValue { get; set; }

    string ConceptValueId { get; set; }

    string TheConceptId { get; }
}
