// Stand-in for Odin Inspector (Sirenix.OdinInspector). The project only imports the namespace and uses
// none of its attributes; they only shape the Unity editor's inspector.
namespace Sirenix.OdinInspector
{
    public static class OdinInspectorNamespace
    {
    }
}
