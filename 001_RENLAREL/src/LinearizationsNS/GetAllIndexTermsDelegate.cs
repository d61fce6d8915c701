/*
 * Type of ILinearization.IndexPropertyValues, yielding a linearization concept's index property
 * values.
 */
using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.LinearizationsNS
{
    public delegate IEnumerable<IPropertyValue> GetAllIndexTermsDelegate(ILinearizationConcept lcon, Language lang, GetPropertyValuesDelegate pvDel);
}
