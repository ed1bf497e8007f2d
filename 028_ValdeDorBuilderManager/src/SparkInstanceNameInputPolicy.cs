/*
 * Caps instance-name input at 50 characters, but never below an existing longer name.
 */
using System;

namespace ValdeDor.Builder.Manager {
    public static class SparkInstanceNameInputPolicy {
    public const int MAX_NAME_LENGTH = 50;

    public static int GetCharacterLimit(string currentName) {
      return Math.Max(MAX_NAME_LENGTH, currentName?.Length ?? 0);
    }
  }
}
