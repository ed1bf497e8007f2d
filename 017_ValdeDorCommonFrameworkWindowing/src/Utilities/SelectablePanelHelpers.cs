/*
 * MonoBehaviour that exposes cursor lock and unlock as instance methods, so Unity events can call
 * them.
 */
using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.Utilities
{
    public class SelectablePanelHelpers : MonoBehaviour
    {
        public void LockCursor() => Cursor.lockState = CursorLockMode.Locked;
        public void UnlockCursor() => Cursor.lockState = CursorLockMode.None;
    }
}
