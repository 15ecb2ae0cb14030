/*
 * Extension methods converting between long ids and Revit ElementId both ways, through the
 * ElementId long constructor and its Value property.
 */
using Autodesk.Revit.DB;

namespace BrasaVan
{
    internal static class ElementIdCompat
    {
        public static ElementId ToElementId(this long id)
        {
            return new ElementId(id);
        }

        public static long IdValue(this ElementId id)
        {
            return id.Value;
        }
    }
}
