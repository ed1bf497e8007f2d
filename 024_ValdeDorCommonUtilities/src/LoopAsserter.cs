/*
 * Guards loops against running away. Each Assert call counts one pass, and once the count reaches
 * the limit it fails a Unity assertion tagged with the caller's location. Calls are compiled away
 * unless UNITY_ASSERTIONS is defined.
 */
namespace ValdeDor.Common.Utilities
{
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    public struct LoopAsserter
    {
        private int i;
        private int max;

        public LoopAsserter(int max)
        {
            i = 0;
            this.max = max;
        }

        [Conditional("UNITY_ASSERTIONS")]
        public void Assert([CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            // The limit never goes below 100, so a default LoopAsserter, with max 0, allows 100
            // passes.
            max = max < 100 ? 100 : max;
            UnityEngine.Assertions.Assert.IsTrue(i++ < max, memberName + '\n' + sourceFilePath + '\n' + string.Format("{0}\n", sourceLineNumber));
        }
    }
}
