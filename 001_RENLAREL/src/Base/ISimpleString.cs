/*
 * A property value holding one settable string, equatable with other simple strings.
 */
using System;

namespace RENLAREL.Base
{
    public interface ISimpleString : IPropertyType, IEquatable<ISimpleString>
    {
        string TheString { get; set; }
    }
}
