/*
 * Appends exception reports to a size-bounded, rotating log file and returns a record of what was
 * written. It tries the per-user local application data folder first and the temp folder second.
 * Text is redacted for credential-like key and value pairs and is limited at several stages: per
 * message, per stack trace, per details block and finally per encoded record in bytes. One static
 * lock serializes file access. Observers are notified after writing, and an observer's failure is
 * written without a further notification. FailurePolicy decides which exceptions the when filters
 * on catches here let through.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MelriDor.Diagnostics;

/// <summary>
/// Persisted is false when neither directory accepted the write, and LogPath is then empty; Details
/// holds the record text before the byte limit.
/// </summary>
internal sealed class ErrorRecord
{
    internal ErrorRecord(string id, string context, string summary, string details, string logPath, bool persisted)
    {
        Id = id;
        Context = context;
        Summary = summary;
        Details = details;
        LogPath = logPath;
        Persisted = persisted;
    }

    public string Id { get; }
    public string Context { get; }
    public string Summary { get; }
    public string Details { get; }
    public string LogPath { get; }
    public bool Persisted { get; }
}

internal static class ApplicationErrorLog
{
    /// <summary>
    /// These are upper bounds for callers' limits: 2 MiB per file and five files, the current one
    /// plus four numbered copies.
    /// </summary>
    internal const int DefaultFileBytes = 2 * 1024 * 1024;
    internal const int DefaultFileCount = 5;
    private const string FileName = "application-errors.log";
    private const int MaximumDetailsCharacters = 32 * 1024;
    private static readonly object Gate = new();
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Group 1 keeps the key and separator, so Authorization: Bearer abc becomes Authorization:
    /// [redacted]; each match is limited to 100 ms.
    /// </summary>
    private static readonly Regex Authorization = new(
        @"(?i)(\bauthorization\b\s*[:=]\s*)(?:Bearer|Basic)\s+[^\s;,\r\n]+",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Covers quoted and unquoted values, so password="a b"; becomes password=[redacted];.
    /// </summary>
    private static readonly Regex Credentials = new(
        @"(?i)(\b(?:password|passwd|pwd|secret|access_token|refresh_token|token|authorization)\b\s*[:=]\s*)(?:""[^""\r\n]*""|'[^'\r\n]*'|[^\s;,\r\n]+)",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    internal static event Action<ErrorRecord>? NotificationRequested;

    internal static ErrorRecord WriteAndNotify(Exception error, string context) =>
        Notify(Write(error, context));

    internal static ErrorRecord WriteAndNotify(Exception error, string context, string primaryDirectory, string fallbackDirectory) =>
        Notify(Write(error, context, primaryDirectory, fallbackDirectory));

    /// <summary>
    /// Each observer is called separately from a local copy of the delegate, so one throwing
    /// observer doesn't stop the rest. Its failure goes to Write rather than WriteAndNotify, which
    /// avoids recursion, and is logged next to the record's file. When the record wasn't persisted,
    /// both directories are null and TryAppend writes nothing.
    /// </summary>
    private static ErrorRecord Notify(ErrorRecord record)
    {
        var observers = NotificationRequested;
        if (observers != null)
        {
            foreach (Action<ErrorRecord> observer in observers.GetInvocationList())
            {
                try
                {
                    observer(record);
                }
                catch (Exception observerFailure) when (!FailurePolicy.IsFatal(observerFailure))
                {
                    Write(observerFailure, "Application error notification observer",
                        record.Persisted ? System.IO.Path.GetDirectoryName(record.LogPath)! : null!, null!);
                }
            }
        }
        return record;
    }

    internal static ErrorRecord Write(Exception error, string context)
    {
        var primary = ResolveDirectory(() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var fallback = ResolveDirectory(System.IO.Path.GetTempPath);
        return Write(error, context, primary, fallback);
    }

    internal static ErrorRecord Write(Exception error, string context, string primaryDirectory, string fallbackDirectory,
        int maximumFileBytes = DefaultFileBytes, int retainedFileCount = DefaultFileCount)
    {
        error ??= new InvalidOperationException("An unspecified application error occurred.");
        // The identifier is the UTC time to the millisecond, a hyphen and 32 hex digits of a new
        // GUID, and it frames the record's start and end lines.
        var id = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
        var safeContext = SafeText(context, 512);
        var safeSummary = SafeExceptionMessage(error, 2048);
        var details = Describe(error);
        var version = SafeVersion();
        var text = "=== Application error " + id + " ===\n" +
            "UTC: " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\n" +
            "Version: " + version + "\n" +
            "Context: " + safeContext + "\n" + details + "\n=== End " + id + " ===\n\n";
        // A requested 100 bytes becomes 512 and 10 MiB becomes 2 MiB; a file count of 0 becomes 1,
        // and 9 becomes 5.
        var maximum = Math.Clamp(maximumFileBytes, 512, DefaultFileBytes);
        var fileCount = Math.Clamp(retainedFileCount, 1, DefaultFileCount);
        var payload = EncodeBounded(text, maximum);
        lock (Gate)
        {
            // The fallback is tried only after the primary fails, and written receives the path
            // that succeeded.
            if (TryAppend(primaryDirectory, payload, maximum, fileCount, out var written) ||
                TryAppend(fallbackDirectory, payload, maximum, fileCount, out written))
            {
                return new ErrorRecord(id, safeContext, safeSummary, text, written, true);
            }
        }
        return new ErrorRecord(id, safeContext, safeSummary, text, string.Empty, false);
    }

    private static string ResolveDirectory(Func<string?> getRoot)
    {
        try
        {
            var root = getRoot();
            return string.IsNullOrWhiteSpace(root) ? string.Empty : System.IO.Path.Combine(root, "MelriDor", "Logs");
        }
        catch (Exception error) when (!FailurePolicy.IsFatal(error))
        {
            return string.Empty;
        }
    }

    private static bool TryAppend(string directory, byte[] payload, int maximumFileBytes, int retainedFileCount,
        out string writtenPath)
    {
        writtenPath = string.Empty;
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }
        try
        {
            System.IO.Directory.CreateDirectory(directory);
            var path = System.IO.Path.Combine(directory, FileName);
            // Rotation happens before the append when the existing file plus this payload would
            // exceed the limit. EncodeBounded keeps each payload within the limit, so a new file
            // always has room.
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length + payload.Length > maximumFileBytes)
            {
                Rotate(directory, retainedFileCount);
            }
            // WriteThrough and Flush(true) ask the OS to put the bytes on disk before returning;
            // FileShare.Read lets readers open the file meanwhile.
            using (var stream = new System.IO.FileStream(path,
                System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read, 4096,
                System.IO.FileOptions.WriteThrough))
            {
                stream.Write(payload, 0, payload.Length);
                stream.Flush(true);
            }
            writtenPath = path;
            return true;
        }
        catch (Exception error) when (!FailurePolicy.IsFatal(error))
        {
            // Any non-fatal failure, rotation included, returns false so the caller can try the
            // next directory.
            return false;
        }
    }

    /// <summary>
    /// With count 5, application-errors.4.log is deleted, 3 moves to 4, 2 to 3, 1 to 2, and the
    /// current file to 1. With count 1 the current file is only deleted.
    /// </summary>
    private static void Rotate(string directory, int count)
    {
        var current = System.IO.Path.Combine(directory, FileName);
        if (count == 1)
        {
            System.IO.File.Delete(current);
            return;
        }
        for (var index = count - 1; index >= 1; index--)
        {
            var destination = System.IO.Path.Combine(directory,
                "application-errors." + index.ToString(CultureInfo.InvariantCulture) + ".log");
            var source = index == 1 ? current : System.IO.Path.Combine(directory,
                "application-errors." + (index - 1).ToString(CultureInfo.InvariantCulture) + ".log");
            if (System.IO.File.Exists(destination))
            {
                System.IO.File.Delete(destination);
            }
            if (System.IO.File.Exists(source))
            {
                System.IO.File.Move(source, destination);
            }
        }
    }

    /// <summary>
    /// Walks the inner-exception graph depth first using a stack; each exception gets the next
    /// number and names its parent's number. The seen set skips repeats and cycles, and the walk
    /// stops at 32 exceptions or 32K characters.
    /// </summary>
    private static string Describe(Exception error)
    {
        var builder = new StringBuilder();
        var queue = new Stack<(Exception Exception, int Parent)>();
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        queue.Push((error, -1));
        var index = 0;
        var omitted = false;
        while (queue.Count > 0 && index < 32 && builder.Length < MaximumDetailsCharacters)
        {
            var item = queue.Pop();
            if (!seen.Add(item.Exception))
            {
                continue;
            }
            builder.Append("Exception #").Append(index);
            if (item.Parent >= 0)
            {
                builder.Append(" (cause of #").Append(item.Parent).Append(')');
            }
            builder.Append(": ").Append(item.Exception.GetType().FullName).Append('\n');
            builder.Append("HResult: 0x").Append(item.Exception.HResult.ToString("X8", CultureInfo.InvariantCulture)).Append('\n');
            builder.Append("Message: ").Append(SafeExceptionMessage(item.Exception, 4096)).Append('\n');
            string? stack;
            try
            {
                stack = item.Exception.StackTrace;
            }
            catch (Exception stackFailure) when (!FailurePolicy.IsFatal(stackFailure))
            {
                stack = "[Stack trace unavailable]";
            }
            if (!string.IsNullOrEmpty(stack))
            {
                builder.Append("Stack trace:\n").Append(SafeText(stack, 8192)).Append('\n');
            }
            if (item.Exception is AggregateException aggregate)
            {
                // Children are limited to the slots still free: at index 3 with 2 items pending,
                // at most 32 - 3 - 2 - 1 = 26 children are pushed. They are pushed in reverse so
                // the first inner exception is popped first.
                var childCapacity = Math.Max(0, 32 - index - queue.Count - 1);
                var selected = Math.Min(childCapacity, aggregate.InnerExceptions.Count);
                omitted |= selected < aggregate.InnerExceptions.Count;
                for (var child = selected - 1; child >= 0; child--)
                {
                    queue.Push((aggregate.InnerExceptions[child], index));
                }
            }
            else if (item.Exception.InnerException != null)
            {
                queue.Push((item.Exception.InnerException, index));
            }
            index++;
        }
        if (queue.Count > 0 || omitted)
        {
            builder.Append("[Additional exception details omitted by size limit]\n");
        }
        return Limit(builder.ToString(), MaximumDetailsCharacters);
    }

    private static string SafeExceptionMessage(Exception error, int limit)
    {
        try
        {
            // The Message getter can throw; a placeholder is used then.
            return SafeText(error.Message, limit);
        }
        catch (Exception failure) when (!FailurePolicy.IsFatal(failure))
        {
            return "[Exception message unavailable]";
        }
    }

    private static string SafeVersion()
    {
        try
        {
            return typeof(ApplicationErrorLog).Assembly.GetName().Version?.ToString() ?? "unknown";
        }
        catch (Exception error) when (!FailurePolicy.IsFatal(error))
        {
            return "unknown";
        }
    }

    private static string SafeText(string? value, int limit)
    {
        // The text is cut to at least 8192 characters before redaction so the regexes see bounded
        // input, then cut to the caller's limit. With limit 512, redaction scans up to 8192
        // characters and the result keeps 512 plus any truncation marker. A regex timeout replaces
        // the whole text.
        var bounded = Limit(value ?? string.Empty, Math.Max(limit, 8192));
        try
        {
            bounded = Authorization.Replace(bounded, "$1[redacted]");
            bounded = Credentials.Replace(bounded, "$1[redacted]");
        }
        catch (RegexMatchTimeoutException)
        {
            return "[Text omitted: redaction limit]";
        }
        return Limit(bounded, limit);
    }

    private static string Limit(string value, int limit)
    {
        // Cuts by character count and appends a marker, so a cut result is longer than limit by
        // the marker's length.
        return value.Length <= limit ? value : value[..limit] + "\n[Text truncated]";
    }

    private static byte[] EncodeBounded(string text, int maximumBytes)
    {
        var bytes = Utf8.GetBytes(text);
        if (bytes.Length <= maximumBytes)
        {
            return bytes;
        }
        // The marker is 34 ASCII bytes, so with a 512-byte limit 478 bytes are kept. Stepping back
        // past UTF-8 continuation bytes (10xxxxxx) moves the cut to a character start, and the
        // output never exceeds the limit.
        var marker = Utf8.GetBytes("\n[Record truncated by byte limit]\n");
        var boundedCount = maximumBytes - marker.Length;
        while (boundedCount > 0 && (bytes[boundedCount] & 0b1100_0000) == 0b1000_0000)
        {
            boundedCount--;
        }
        var output = new byte[boundedCount + marker.Length];
        Buffer.BlockCopy(bytes, 0, output, 0, boundedCount);
        Buffer.BlockCopy(marker, 0, output, boundedCount, marker.Length);
        return output;
    }
}

/// <summary>
/// Treats out-of-memory, stack overflow, access violation, SEH and thread abort exceptions as
/// fatal, including when they are nested in any inner or aggregate chain. The seen set ends cyclic
/// chains, and null is not fatal.
/// </summary>
internal static class FailurePolicy
{
    internal static bool IsFatal(Exception? error)
    {
        if (error == null)
        {
            return false;
        }
        if (IsFatalType(error))
        {
            return true;
        }

        var stack = new Stack<Exception>();
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        stack.Push(error);
        while (stack.Count != 0)
        {
            var current = stack.Pop();
            if (!seen.Add(current))
            {
                continue;
            }
            if (IsFatalType(current))
            {
                return true;
            }
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    if (inner != null)
                    {
                        stack.Push(inner);
                    }
                }
            }
            else if (current.InnerException != null)
            {
                stack.Push(current.InnerException);
            }
        }
        return false;
    }

    private static bool IsFatalType(Exception error)
    {
        return error is OutOfMemoryException or StackOverflowException or AccessViolationException
            or System.Runtime.InteropServices.SEHException or System.Threading.ThreadAbortException;
    }
}
