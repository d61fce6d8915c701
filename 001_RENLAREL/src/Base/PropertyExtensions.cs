/*
 * Classifies a property by its value type as term, simple string or concept, checking in that
 * order, so a type implementing several gets the first match; any other type throws.
 */
namespace RENLAREL.Base
{
    public static class PropertyExtensions
    {
        public static PropertyTypeEnum GetPropertTypeEnum(this IProperty p)
        {
            if (typeof(ITerm).IsAssignableFrom(p.PropertyType))
            {
                return PropertyTypeEnum.Term;
            }
            if (typeof(ISimpleString).IsAssignableFrom(p.PropertyType))
            {
                return PropertyTypeEnum.SimpleString;
            }
            if (typeof(IConcept).IsAssignableFrom(p.PropertyType))
            {
                return PropertyTypeEnum.Concept;
            }

            throw new RENLARELException("Unexpected property type for property:" + p.PropertyID);
        }
    }
}
