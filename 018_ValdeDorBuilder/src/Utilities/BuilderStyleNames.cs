/*
 * Holds shared style name strings so callers reference one constant.
 */
namespace Utilities
{
    public class BuilderStyleNames
    {
        public static readonly string BreadcrumbTextLighter = "Breadcrumb Text Lighter";
    }
}
