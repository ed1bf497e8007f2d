using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
  /// <summary>
  /// Custom logging method which prepends timestamp, source code member, and
  /// file name to logging messages to make debugging more straightforward.
  /// </summary>
  public static class LogUtility
  {
    /// <summary>
    /// Tag for general information messages that are only logged in debug mode.
    /// This makes it easier to strip them out without removing important warnings, etc.
    /// </summary>
    public static string InfoTag => "[Info]";

    /// <summary>
    /// Tag for messages that are mainly used to track direct interactions performed by the user.
    /// </summary>
    public static string EmberTag => "[Ember]";

    /// <summary>
    /// Logs a message along with the FileName and ClassName of where it was logged from. The method name need not be included.
    /// Generally, log messages should be written without punctuation and properly capitalized.
    /// </summary>
    public static void Log(string message = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      Debug.Log(FormatLog(message, memberName, filePath, lineNumber));
    }

    /// <summary>
    /// Logs an information message along with the FileName and ClassName of where it was logged from. The method name need not be included.
    /// Information logs are indicated by the InfoTag and should only be used for important information that is logged during debug mode.
    /// Generally, log messages should be written without punctuation and properly capitalized.
    /// </summary>
    public static void LogInfo(string message = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      // The tag only prefixes the line; nothing here limits it to debug builds.
      Debug.Log(FormatLog(message, memberName, filePath, lineNumber, InfoTag));
    }

    /// <summary>
    /// Logs an ember message along with the FileName and ClassName of where it was logged from. The method name need not be included.
    /// Ember logs are indicated by the EmberTag and should only be used as record direct interactions.
    /// Generally, log messages should be written without punctuation and properly capitalized.
    /// </summary>
    public static void LogEmber(string message = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      Debug.Log(FormatLog(message, memberName, filePath, lineNumber, EmberTag));
    }

    /// <summary>
    /// Logs a warning message along with the FileName and ClassName of where it was logged from. The method name need not be included.
    /// Generally, warning messages should be written in past-tense and should end with a punctuation mark.
    /// </summary>
    public static void LogWarning(string message = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      Debug.LogWarning(FormatLog(message, memberName, filePath, lineNumber));
    }

    /// <summary>
    /// Logs an error message along with the FileName and ClassName of where it was logged from. The method name need not be included.
    /// Generally, error messages should be written in past-tense and should end with a punctuation mark.
    /// </summary>
    public static void LogError(string message = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      Debug.LogError(FormatLog(message, memberName, filePath, lineNumber));
    }

    /// <summary>
    /// Logs an exception.
    /// </summary>
    public static void LogException(Exception ex)
    {
      // Passed straight through without caller details, so the line carries no file or member tag.
      Debug.LogException(ex);
    }

    /// <summary>
    /// Logs a collection of elements to console (one per line), logs a label at the top of the list.
    /// The label can be left blank or omitted.
    /// </summary>
    public static void LogElements<T>(IEnumerable<T> elements,
      string label = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      // An empty label still produces the caller suffix line, followed by one element per line.
      string log = FormatLog(label, memberName, filePath, lineNumber);
      log += "\n";
      // A null collection logs just the header rather than throwing.
      if (elements != null)
      {
        foreach (T element in elements)
        {
          // A null element is logged as "null".
          log += (element?.ToString() ?? "null") + "\n";
        }
      }
      Debug.Log(log);
    }

    /// <summary>
    /// Logs the names of root and all descendants, indented one level per depth.
    /// </summary>
    public static void LogHierarchy(Transform root,
      string label = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append(FormatLog(label, memberName, filePath, lineNumber));
      sb.Append('\n');
      HierarchyToString(root, sb);
      Debug.Log(sb.ToString());
    }

    public static void LogHierarchyWarning(Transform root,
      string label = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append(FormatLog(label, memberName, filePath, lineNumber));
      sb.Append('\n');
      HierarchyToString(root, sb);
      Debug.LogWarning(sb.ToString());
    }

    public static void LogHierarchyError(Transform root,
      string label = "",
      [CallerMemberName] string memberName = "",
      [CallerFilePath] string filePath = "",
      [CallerLineNumber] int lineNumber = 0)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append(FormatLog(label, memberName, filePath, lineNumber));
      sb.Append('\n');
      HierarchyToString(root, sb);
      Debug.LogError(sb.ToString());
    }

    /// <summary>
    /// Walks depth-first, so each child appears directly under its parent before the next sibling.
    /// </summary>
    private static void HierarchyToString(Transform root, StringBuilder sb)
    {
      void AddChildrenRecursive(Transform element, int depth, StringBuilder b)
      {
        AddElement(element, depth, b);
        for (int i = 0; i < element.childCount; i++)
        {
          AddChildrenRecursive(element.GetChild(i), depth + 1, b);
        }
      }

      void AddElement(Transform element, int depth, StringBuilder c)
      {
        for (int i = 0; i < depth; i++)
        {
          // Each depth level adds "|   ", e.g. a grandchild is prefixed by two of them.
          c.Append("|   ");
        }

        c.Append(element.name);
        c.Append('\n');
      }

      AddChildrenRecursive(root, 0, sb);
    }

    /// <summary>
    /// Logs a message along with the FileName and ClassName of where it was logged from. The method name need not be included.
    /// </summary>
    private static string FormatLog(string message,
      string memberName,
      string filePath,
      int lineNumber,
      string tag = "")
    {
      // Result looks like "[Info] Saved  --  [Load](42) [Scene]"; with no tag the prefix and its
      // space are omitted.
      return String.Format("{0}{1}  --  [{2}]({3}) [{4}]",
        !string.IsNullOrEmpty(tag) ? tag + " " : "",
        message,
        memberName,
        lineNumber,
        FileName(filePath));
    }

    private static string FileName(string filePath)
    {
      // Only the bare file name is kept, so two files with the same name in different folders look
      // identical.
      return Path.GetFileNameWithoutExtension(filePath);
    }
  }
}
