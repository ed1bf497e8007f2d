// Stand-in for UnityEngine.Assertions (Unity is not available here): a failed assertion logs an
// assertion message, as Unity's players do.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
                Debug.Assert(false, "Assertion failure. Value was False\nExpected: True\n" + message);
        }
    }
}
