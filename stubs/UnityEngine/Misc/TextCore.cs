// Stand-in for UnityEngine.TextCore (Unity is not available here): callers only import the
// namespace; it holds the face metrics a font reports, as data.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }

        public float pointSize { get; set; }
    }
}
