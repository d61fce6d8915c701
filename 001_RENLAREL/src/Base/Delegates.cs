/*
 * Callback signatures: concept to a date, and concept, property ID and language to values.
 */
using System;
using System.Collections.Generic;

namespace RENLAREL.Base
{
    public delegate DateTime GetLastUpdateDateDelegate(IConcept con);

    public delegate IEnumerable<IPropertyValue> GetPropertyValuesDelegate(IConcept con, string propertyID, Language lang);

}
