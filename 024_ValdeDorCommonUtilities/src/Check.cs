/*
 * Logging assertions for Unity code. Each method tests one condition and, when it fails, writes an
 * error through Debug.LogError with the calling member, source file and line appended. The method
 * then returns normally, so execution continues after a failed check.
 */
namespace ValdeDor.Common.Utilities
{
    using System.Runtime.CompilerServices;
    using UnityEngine;

    public static class Check
    {
        /// <summary>
        /// Uses Unity's Object truth test, which is false both for null and for destroyed objects,
        /// so a destroyed dependency is reported as missing too. Nothing is logged when owner
        /// itself is null or destroyed.
        /// </summary>
        public static void Dependency<T>(Object owner, T dependency, [CallerArgumentExpression(nameof(dependency))] string dependencyName = null, string message = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) where T : Object
        {
            if (owner && !(Object) dependency)
            {
                Debug.LogError(string.Format("{0} named '{1}' is missing field '{2}' of type {3}. {4}\n", owner.GetType(), owner.name, dependencyName, typeof (T), message) + memberName + '\n' + sourceFilePath + '\n' + string.Format("{0}\n", sourceLineNumber));
            }
        }

        /// <summary>
        /// The caller attributes let the compiler fill in the item's name (the expression passed),
        /// the calling member, file and line, so callers pass only the item and an optional message.
        /// </summary>
        public static void NotNull<T>(T item, [CallerArgumentExpression(nameof(item))] string itemName = null, string message = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (item == null)
            {
                Debug.LogError(string.Format("'{0}' of type {1} is null. {2}\n", itemName, typeof (T), message) + memberName + '\n' + sourceFilePath + '\n' + string.Format("{0}\n", sourceLineNumber));
            }
        }

        /// <summary>
        /// Reverse of NotNull: logs when item already holds a value. The bonds call it at the start
        /// of Bind to report a second Bind made without Dispose.
        /// </summary>
        public static void Null<T>(T item, [CallerArgumentExpression(nameof(item))] string itemName = null, string message = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (item != null)
            {
                Debug.LogError(string.Format("'{0}' of type {1} is expected to be null, but it isn't. {2}\n", itemName, typeof (T), message) + memberName + '\n' + sourceFilePath + '\n' + string.Format("{0}\n", sourceLineNumber));
            }
        }

        /// <summary>
        /// Valid indices run from 0 to length - 1. For example, index 3 with length 3 logs, and any
        /// index logs when length is 0 or less.
        /// </summary>
        public static void IndexInBounds(int index, int length, string message = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (index < 0 || index >= length)
            {
                Debug.LogError(string.Format("Index {0} is outside range [0, {1}).\n", index, length) + memberName + '\n' + sourceFilePath + '\n' + string.Format("{0}\n", sourceLineNumber));
            }
        }
    }
}
