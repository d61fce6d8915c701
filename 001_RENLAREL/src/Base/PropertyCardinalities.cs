using System;

namespace RENLAREL.Base
{
    /// <summary>
    /// Defines the kinds of cardinalities allowed for properties. Cardinalities inform about the multiplicity of
    /// <see cref="IPropertyValue"/>s for any <see cref="IProperty"/> (e.g. single, multiple values, one value per language, etc)
    /// </summary>
    [Serializable]
    public enum PropertyCardinalities
    {
        /// <summary>
        /// Single allows one value; SinglePerLanguage allows one value for each language; Multiple
        /// allows any number.
        /// </summary>
        Single,
        SinglePerLanguage,
        Multiple
    }
}
