// Stand-in for SharpFont (a FreeType binding). The project only imports the namespace and calls nothing
// in it.
namespace SharpFont
{
    public static class SharpFontNamespace
    {
    }
}
