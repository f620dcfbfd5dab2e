/*
 * Appends timestamped stage markers, with optional exception text, to one crash log file in the
 * temp folder.
 */
using System;
using System.IO;

namespace Talvivex.Diagnostics;

public static class AppLog
{
    public static string Path => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "talvivex-crash.txt");

    public static void Write(string stage, Exception? exception = null)
    {
        // IO and permission failures are swallowed so a failed write does not reach the caller;
        // each entry ends with a blank line, and the file is never trimmed.
        try
        {
            File.AppendAllText(Path, exception is null
                ? $"{DateTime.Now:O} {stage}{Environment.NewLine}{Environment.NewLine}"
                : $"{DateTime.Now:O} {stage}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
