/*
 * Uploads the Unity console log (current or previous run) to the Apex log endpoint with login
 * tokens masked. SubmitAsync reads the token and module on the calling thread. It then runs
 * PrepareSnapshot on a worker thread. That method copies the log to a temp file and streams it
 * through FilterSnapshot into a second temp file. The filtered bytes are sent through
 * ApexAPIHandler.SubmitLog, whose callbacks complete a TaskCompletionSource. A session ID found in
 * the log becomes part of the uploaded file name, and both temp files are deleted whatever the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValdeDor.Common.Utilities;
using TallaVan.Apex;
using UnityEngine;

namespace ValdeDor.Builder.Manager.Main {
  public static class BuilderLogSubmission {
    internal const string SESSION_MARKER = "[Builder] Apex session ID: ";
    private const int UPLOAD_TIMEOUT_SECONDS = 120;
    private const long MAX_LOG_BYTES = 64000000L;
    /// <summary>
    /// Four alternatives: a JSON "Token" field, a pixotoken URL parameter, known log phrases that
    /// print a token, and JWT-shaped text starting with eyJ. The prefix group is kept and the value
    /// is replaced. The JWT alternative has no prefix group, so the whole JWT is replaced.
    /// </summary>
    private const string TOKEN_PATTERN = @"(?<prefix>(?<json>""Token""\s*:\s*""))(?<value>[^""\r\n]*)|(?<prefix>(?<url>\bpixotoken=))(?<value>[^&#\s""<>]*)|(?<prefix>(?<logged>Getting passed login token as |Setting passed login token to |Login Token:\s*|Calling LoginWithToken\s*\(|Logging in with token:\s*|Found pixotoken\s+|Found argument pixotoken\s*-\s*|Login with token of token ))(?<value>[A-Za-z0-9_.~+/%=-]+)|(?<jwt>\beyJ[A-Za-z0-9_-]*\.[A-Za-z0-9_-]*\.[A-Za-z0-9_-]*)(?<value>)";

    /// <summary>
    /// With previous set, the file name gets "-prev" before its extension in the same folder, e.g.
    /// Player.log becomes Player-prev.log.
    /// </summary>
    public static string GetLogPath(bool previous) {
      string path = Application.consoleLogPath;
      if (!previous || string.IsNullOrEmpty(path)) return path;
      return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path) ?? string.Empty,
        System.IO.Path.GetFileNameWithoutExtension(path) + "-prev" + System.IO.Path.GetExtension(path));
    }

    /// <summary>
    /// Resolves to the uploaded file name without its extension only when the server's Location
    /// ends with that name; otherwise it resolves to null.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> SubmitAsync(bool previous, System.Threading.CancellationToken lifetime) {
      string path = GetLogPath(previous);
      string token = ApexSystem.CurrentUser?.Token;
      int module = ApexSystem.ModuleID;
      string timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ",
        System.Globalization.CultureInfo.InvariantCulture);
      // Token, module and timestamp are read before Task.Run, so the worker thread touches only
      // plain values and files.
      LogSubmissionRequest body = await System.Threading.Tasks.Task.Run(
        () => PrepareSnapshot(path, token, module, timestamp, lifetime), lifetime);
      lifetime.ThrowIfCancellationRequested();
      using System.Threading.CancellationTokenSource uploadLifetime =
        System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime);
      try {
        // The 120-second limit sits on a linked source, so a timeout can be told apart from the
        // caller cancelling.
        uploadLifetime.CancelAfter(TimeSpan.FromSeconds(UPLOAD_TIMEOUT_SECONDS));
        TaskCompletionSource<string> completion = new TaskCompletionSource<string>();
        using System.Threading.CancellationTokenRegistration cancellation =
          uploadLifetime.Token.Register(() => completion.TrySetCanceled());
        ApexSystem.ApexAPIHandler.SubmitLog(body,
          (x, response) => {
            // A response without a matching Location still completes the task, but with null.
            bool returnedTheUploadedLog = response?.Location?.EndsWith(body.FileName, StringComparison.Ordinal) == true;
            completion.TrySetResult(returnedTheUploadedLog ? System.IO.Path.GetFileNameWithoutExtension(body.FileName) : null);
          },
          (x, error) => completion.TrySetException(new System.IO.IOException(
            ObderexPlatformMessageUtility.ToUserFacing(error?.Message, "The log could not be uploaded. Please try again."))));
        return await completion.Task;
      } catch (OperationCanceledException) when (!lifetime.IsCancellationRequested) {
        throw new TimeoutException("The log upload timed out. Delivery could not be confirmed. Please try again.");
      }
    }

    private static LogSubmissionRequest PrepareSnapshot(string path, string token, int module, string timestamp,
      System.Threading.CancellationToken lifetime) {
      // A missing token is rejected before any temp file is created.
      if (string.IsNullOrEmpty(token)) throw new System.IO.IOException("You need to be signed in to submit a log.");
      if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        throw new System.IO.IOException("The log file could not be found.");

      string rawPath = null;
      string sanitizedPath = null;
      try {
        rawPath = System.IO.Path.GetTempFileName();
        sanitizedPath = System.IO.Path.GetTempFileName();
        string logName;
        // ReadWrite sharing lets the logger keep writing. Only the length seen at open time is
        // copied, so appended text is left out.
        using (System.IO.FileStream rawSource = new System.IO.FileStream(path, System.IO.FileMode.Open,
                 System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) {
          if (rawSource.Length > MAX_LOG_BYTES)
            throw new System.IO.IOException("The log file is larger than the 64 MB upload limit.");
          using (System.IO.FileStream rawSnapshot = new System.IO.FileStream(rawPath, System.IO.FileMode.Create,
                   System.IO.FileAccess.Write, System.IO.FileShare.None)) {
            byte[] buffer = new byte[81920];
            long remaining = rawSource.Length;
            while (remaining > 0) {
              lifetime.ThrowIfCancellationRequested();
              int read = rawSource.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
              // A zero-byte read before that length is reached means the file shrank mid-copy.
              if (read == 0) throw new System.IO.IOException("The log changed while being read. Please try again.");
              rawSnapshot.Write(buffer, 0, read);
              remaining -= read;
            }
          }
        }

        using (System.IO.StreamReader reader = new System.IO.StreamReader(rawPath,
                 System.Text.Encoding.UTF8, true))
        using (System.IO.StreamWriter writer = new System.IO.StreamWriter(sanitizedPath, false,
                 new System.Text.UTF8Encoding(false))) {
          logName = FilterSnapshot(reader, writer, token, lifetime);
        }
        if (new System.IO.FileInfo(sanitizedPath).Length > MAX_LOG_BYTES)
          throw new System.IO.IOException("The filtered log file is larger than the 64 MB upload limit.");
        lifetime.ThrowIfCancellationRequested();

        return new LogSubmissionRequest {
          AuthToken = token,
          FormFields = new Dictionary<string, string> {
            { "moduleId", module.ToString(System.Globalization.CultureInfo.InvariantCulture) }
          },
          FileData = System.IO.File.ReadAllBytes(sanitizedPath),
          FileName = logName == null ? timestamp + ".log" : logName + "-" + timestamp + ".log"
        };
      } finally {
        if (rawPath != null) System.IO.File.Delete(rawPath);
        if (sanitizedPath != null) System.IO.File.Delete(sanitizedPath);
      }
    }

    private static string FilterSnapshot(System.IO.StreamReader reader, System.IO.StreamWriter writer, string token,
      System.Threading.CancellationToken lifetime) {
      // The user's actual token is added as an escaped literal alternative, so it is masked
      // wherever it appears, even without a known prefix.
      System.Text.RegularExpressions.Regex pattern = new System.Text.RegularExpressions.Regex(TOKEN_PATTERN +
        "|(?<literal>" + System.Text.RegularExpressions.Regex.Escape(token) + ")",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding(false);
      char[] chunk = new char[8192];
      // This many trailing characters of each chunk are held back and rescanned with the next
      // chunk, so a match spanning a chunk boundary is seen whole.
      int overlap = Math.Max(512, token.Length + 64);
      string pending = string.Empty;
      string continuation = string.Empty;
      bool dotEnded = false;
      long outputBytes = 0;
      string sessionId = null;
      System.Text.StringBuilder sessionLine = new System.Text.StringBuilder(128);
      bool longLine = false;
      int read;
      do {
        lifetime.ThrowIfCancellationRequested();
        read = reader.Read(chunk, 0, chunk.Length);
        // Each line's first 128 characters are buffered for session-ID detection; longer lines are
        // flagged and ignored.
        for (int index = 0; index < read; index++) {
          if (chunk[index] == '\r' || chunk[index] == '\n') {
            CaptureSessionId();
            sessionLine.Clear();
            longLine = false;
          } else if (sessionLine.Length < 128) {
            sessionLine.Append(chunk[index]);
          } else {
            longLine = true;
          }
        }
        bool lastChunk = read == 0;
        string text = pending + new string(chunk, 0, read);
        int safeEnd = lastChunk ? text.Length : Math.Max(0, text.Length - overlap);
        // The cut point is pulled back so it never splits a surrogate pair.
        if (!lastChunk && safeEnd > 0 && char.IsHighSurrogate(text[safeEnd - 1])) safeEnd--;
        int cursor = 0;
        while (cursor < safeEnd) {
          lifetime.ThrowIfCancellationRequested();
          // A previous match ran to the end of the buffered text, so its value may continue here;
          // those characters are skipped unwritten.
          if (continuation.Length > 0) {
            while (cursor < text.Length && IsTokenCharacter(text[cursor], continuation)) {
              dotEnded = text[cursor] == '.';
              cursor++;
            }
            // The value still reaches the end of the text, so skipping carries into the next
            // chunk.
            if (cursor == text.Length && !lastChunk) break;
            // A trailing '.' is taken as sentence punctuation and restored: "Login Token: abc."
            // becomes "Login Token: [REDACTED]."
            if (continuation == "logged" && dotEnded) Write(".");
            continuation = string.Empty;
            if (cursor >= safeEnd) break;
          }
          System.Text.RegularExpressions.Match match = pattern.Match(text, cursor);
          // Text up to safeEnd is written; the held-back tail becomes pending for the next pass.
          if (!match.Success || match.Index >= safeEnd) {
            Write(text.Substring(cursor, safeEnd - cursor));
            cursor = safeEnd;
            break;
          }
          Write(text.Substring(cursor, match.Index - cursor));
          Write(match.Groups["prefix"].Value);
          Write("[REDACTED]");
          cursor = match.Index + match.Length;
          string kind = match.Groups["json"].Success ? "json" : match.Groups["url"].Success ? "url" :
            match.Groups["logged"].Success ? "logged" : "jwt";
          // A match ending exactly at the buffer's end may be cut off, so the remaining value
          // characters are marked for skipping.
          if (cursor == text.Length && !lastChunk && !match.Groups["literal"].Success) {
            continuation = kind;
            dotEnded = text[cursor - 1] == '.';
          } else if (kind == "logged" && text[cursor - 1] == '.') {
            Write(".");
          }
        }
        // At end of input, safeEnd equals text length, so nothing meaningful is left pending.
        pending = text.Substring(cursor);
      } while (read > 0);
      // A continuation still open at end of input gets the same trailing-dot restore.
      if (continuation == "logged" && dotEnded) Write(".");
      // Checks the final line, which may have no line break.
      CaptureSessionId();
      return sessionId;

      // Counts UTF-8 bytes before writing and throws as soon as the 64 MB limit would be passed,
      // so the output file never exceeds it.
      void Write(string value) {
        outputBytes += encoding.GetByteCount(value);
        if (outputBytes > MAX_LOG_BYTES)
          throw new System.IO.IOException("The filtered log file is larger than the 64 MB upload limit.");
        writer.Write(value);
      }

      void CaptureSessionId() {
        if (longLine) return;
        string line = sessionLine.ToString();
        int id;
        // The marker must be followed only by digits (NumberStyles.None forbids sign or spaces)
        // forming a positive int. The last such line wins, e.g. "[Builder] Apex session ID: 42"
        // gives "42".
        if (line.StartsWith(SESSION_MARKER, StringComparison.Ordinal) &&
            int.TryParse(line.Substring(SESSION_MARKER.Length),
              System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out id) && id > 0)
          sessionId = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// Matches the value character classes of TOKEN_PATTERN per kind: JSON stops at a quote or line
    /// break, and URL stops at whitespace, &amp;, #, quote or angle brackets. JWT allows letters,
    /// digits, _, - and '.', and logged tokens also allow ~ + / % =.
    /// </summary>
    private static bool IsTokenCharacter(char value, string kind) {
      if (kind == "json") return value != '"' && value != '\r' && value != '\n';
      if (kind == "url") return !char.IsWhiteSpace(value) && value != '&' && value != '#' && value != '"' &&
        value != '<' && value != '>';
      return (value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z') || (value >= '0' && value <= '9') ||
        value == '_' || value == '-' || value == '.' || (kind == "logged" &&
        (value == '~' || value == '+' || value == '/' || value == '%' || value == '='));
    }

  }
}
