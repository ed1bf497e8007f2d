/*
 * Supplies the LayoutManager base with the builder's default layout file name, "Builder", and its
 * directory, "Layouts".
 */
using ValdeDor.Common.Framework.Windowing.Utilities.Unity;

namespace ValdeDor.Builder.Utilities
{
    public class BuilderLayoutManager : LayoutManager
    {
        protected override string GetDefaultLayoutFileName()
        {
            return "Builder";
        }

        protected override string GetDefaultLayoutDirectory()
        {
            return "Layouts";
        }
    }
}
