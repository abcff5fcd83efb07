/*
 * Holds every console read and write the tool makes: coloured status lines on stdout, errors and
 * hints on stderr, the password and yes/no prompts, and byte counts made readable. Colour is
 * decided once and shared by all writers. Prompts change course when input is redirected, so the
 * tool never waits on a keypress that cannot come.
 */
using System.Text;

namespace MiriTo.Rescue;

/// <summary>
/// The only place that talks to the person.
///
/// <para><b>A wrong number printed into a report cannot be taken back</b>, so anything that went
/// wrong is written to <c>stderr</c> rather than to the pipeline or the report, and it is never
/// softened.</para>
/// </summary>
public static class Out
{
    /// <summary>
    /// Worked out once, from stdout only. Because of that, stderr is coloured or left plain
    /// according to whether stdout is redirected.
    /// </summary>
    private static readonly bool Colour = !Console.IsOutputRedirected;

    public static void Line(string text = "") => Console.WriteLine(text);

    public static void Good(string text) => Write(text, ConsoleColor.Green);
    public static void Warn(string text) => Write(text, ConsoleColor.Yellow);

    public static void Error(string text)
    {
        // Errors go to stderr so that a redirected stdout holds only results.
        if (Colour) Console.ForegroundColor = ConsoleColor.Red;
        Console.Error.WriteLine(text);
        if (Colour) Console.ResetColor();
    }

    public static void Hint(string text)
    {
        if (Colour) Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.Error.WriteLine(text);
        if (Colour) Console.ResetColor();
    }

    public static void Heading(string text)
    {
        Console.WriteLine();
        Write(text, ConsoleColor.Cyan);
        // The underline matches the heading's length, capped at 78 dashes: a 100-character heading
        // gets 78.
        Console.WriteLine(new string('-', Math.Min(text.Length, 78)));
    }

    private static void Write(string text, ConsoleColor colour)
    {
        if (Colour) Console.ForegroundColor = colour;
        Console.WriteLine(text);
        if (Colour) Console.ResetColor();
    }

    /// <summary>
    /// Asks for the password with echo off when there is a console to ask on; reads the next line of
    /// redirected input otherwise, so <c>echo X | mirito-rescue ...</c> still works in a pipeline.
    /// </summary>
    public static string ReadPassword(string prompt)
    {
        // The prompt still goes to stdout. End of input gives an empty string rather than null.
        if (Console.IsInputRedirected)
        {
            Console.Write(prompt);
            return Console.ReadLine()?.Trim() ?? "";
        }

        Console.Write(prompt);
        var sb = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) { Console.WriteLine(); break; }
            // Escape ends the prompt by throwing, not by returning an empty password. The caller
            // has to catch OperationCanceledException.
            if (key.Key == ConsoleKey.Escape) { Console.WriteLine(); throw new OperationCanceledException(); }
            // Backspace removes only from the buffer; since nothing was echoed, nothing on screen
            // needs erasing. Control characters are dropped, and the typed value is not trimmed.
            if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            if (!char.IsControl(key.KeyChar)) sb.Append(key.KeyChar);
        }
        return sb.ToString();
    }

    public static bool Confirm(string question, bool assumeYes)
    {
        if (assumeYes) return true;
        // With input redirected and no --yes, the answer is no, so unattended runs never go ahead
        // by default.
        if (Console.IsInputRedirected) return false;
        Console.Write(question + " [y/N] ");
        var answer = Console.ReadLine()?.Trim() ?? "";
        return answer.Equals("y", StringComparison.OrdinalIgnoreCase)
            || answer.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each tier takes the largest unit the value reaches: 3,145,728 bytes gives "3.0 MB". KB has
    /// no decimal place, separators follow the current culture, and negative values fall through to
    /// plain bytes.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1 << 30 => $"{bytes / (double)(1 << 30):N1} GB",
        >= 1 << 20 => $"{bytes / (double)(1 << 20):N1} MB",
        >= 1 << 10 => $"{bytes / (double)(1 << 10):N0} KB",
        _          => $"{bytes} B",
    };
}
