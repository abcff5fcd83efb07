/*
 * Runs the command-line rescue tool. With no arguments or a help flag it prints usage and
 * succeeds. Otherwise it parses all arguments into options, dispatches on the first one to a
 * command handler, and returns that handler's result as the process exit code. Failures are mapped
 * in one place: cancellation to Cancelled, a RescueException to its own code after its message and
 * any remedy, and anything else to BadArchive with a hint to run verify.
 */
using MiriTo.Core.Archive;

namespace MiriTo.Rescue;

/// <summary>
/// The command line. It runs on a machine that has never had MiriTo installed,
/// against archives that may be years old.
/// </summary>
public static class Cli
{
    /// <summary>
    /// These are the process exit codes; the usage text's exit-code section repeats these numbers,
    /// so change both together.
    /// </summary>
    public const int Ok = 0;
    public const int BadRequest = 1;
    public const int BadArchive = 2;
    public const int Cancelled = 3;

    public static async Task<int> RunAsync(string[] args)
    {
        // This is set first so that file names outside the console's default code page are written
        // as UTF-8 rather than replaced.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // Help is checked before option parsing, so asking for help never fails on bad options;
        // only the first argument is tested.
        if (args.Length == 0 || IsHelp(args[0]))
        {
            Help();
            return Ok;
        }

        try
        {
            // Parsing happens inside the try and before dispatch, so an exception from a malformed
            // option lands in the catch blocks below; the command word is passed along with the
            // rest.
            var options = Options.Parse(args);
            // The command word is lower-cased, so commands and their aliases match in any case.
            // Unmatched words fall through to Unknown, which prints usage and returns BadRequest.
            return args[0].ToLowerInvariant() switch
            {
                "open" or "extract" => await Commands.OpenAsync(options),
                "list" or "ls" => await Commands.ListAsync(options),
                "test" or "verify" => await Commands.VerifyAsync(options),
                "password" or "key" => Commands.Password(options),
                "repair" => Commands.Repair(options),
                "scan" => Commands.Scan(options),
                "version" or "-v" or "--version" => Version(),
                _ => Unknown(args[0]),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a warning, not an error, and exits with Cancelled.
            Out.Warn("Cancelled.");
            return Cancelled;
        }
        catch (RescueException rx)
        {
            // A RescueException carries its own exit code, which defaults to 2, and its remedy
            // line is printed only when non-empty.
            Out.Error(rx.Message);
            if (rx.Remedy.Length > 0)
            {
                Out.Hint(rx.Remedy);
            }

            return rx.ExitCode;
        }
        catch (Exception ex)
        {
            // Any other exception is treated as an unreadable archive and exits with BadArchive,
            // after a hint to run verify and send its output to support.
            Out.Error(ex.Message);
            Out.Hint("If this is an archive MiriTo wrote and it still will not open, run \"mirito-rescue verify <archive>\" and send the output to support@mirito.example.");
            return BadArchive;
        }
    }

    /// <summary>
    /// Five spellings count as help, and the match is exact and case-sensitive, unlike command
    /// words.
    /// </summary>
    private static bool IsHelp(string arg) =>
        arg is "-h" or "--help" or "/?" or "help" or "-?";

    /// <summary>
    /// The unrecognised word is echoed in quotes before the usage text, so a typo is easy to spot.
    /// </summary>
    private static int Unknown(string command)
    {
        Out.Error($"\"{command}\" is not a command this tool knows.");
        Help();
        return BadRequest;
    }

    /// <summary>
    /// Prints the version and a one-line description, then returns Ok.
    /// </summary>
    private static int Version()
    {
        Console.WriteLine($"MiriTo Rescue {Build.Version}");
        Console.WriteLine("Reads MiriTo Backup archives without MiriTo Backup.");
        return Ok;
    }

    private static void Help()
    {
        // In a raw interpolated string the closing quotes' indentation is stripped from every
        // line, so each line must stay indented at least that far; Build.Version is filled in at
        // run time.
        Console.WriteLine($"""
            MiriTo Rescue {Build.Version}
            Opens MiriTo Backup archives on a machine that has never had MiriTo installed.

            USAGE
              mirito-rescue <command> [options]

            COMMANDS
              open <archive>        Extract the database dump out of an archive. For a
                                    "Files and folders" backup, extract every file under
                                    the -o folder and check each against its SHA-256.
                                    For a file-set differential (_diff.zip), bring back the
                                    whole set as it was then: the changed files from it, the
                                    rest from its full, found beside it or named with --base.
              list <archive>        Show what is inside an archive without extracting it.
                                    For a file-set differential, the complete set, with the
                                    files its full holds marked "full" (needs the password).
              verify <archive>      Check an archive is intact and the password is right.
                                    A file backup is checked file by file; a differential's
                                    files in its full are checked too when the full is found.
              scan <folder>         Work out what is restorable in a folder of archives,
                                    per database or file set, in the order the files go back.
              password              Recover the archive password. Must be run on the machine
                                    that MADE the backups; it cannot work anywhere else.
              repair <path>         Fix archives written by MiriTo 4.7.1 and earlier so that
                                    7-Zip and WinRAR will open them. 4.7.2 and later do not need it.
              version               Print the version.

            OPTIONS
              -o, --out <folder>    Where to extract to. Default: beside the archive.
              -p, --password <pw>   The archive password. Prompted for if omitted.
                  --password-file <path>
                                    Read the password from a file instead. Preferred in
                                    scripts: a password on a command line is visible in the
                                    process list and left behind in shell history.
                  --base <full.zip> For a file-set differential: its full backup, when it is
                                    not in the same folder. Checked to be the right one.
                  --database <path> For "password": which mirito.db to read.
                                    Default: %ProgramData%\MiriTo\mirito.db
                  --in-place        For "repair": fix the files themselves rather than
                                    writing a repaired copy beside each one.
                  --permissions     For a file set backed up by 4.11.2 or later: put back each
                                    file's and folder's NTFS owner and access entries. Run
                                    elevated to restore owners; otherwise access only.
              -y, --yes             Do not ask before overwriting an existing file.
                  --bare            Print only the answer, for scripts. With "password",
                                    prints the password and nothing else.

            EXAMPLES
              mirito-rescue open "Sales_20260901_020000_full.zip"
              mirito-rescue open "Sales_20260901_020000_full.zip" -o "D:\restore"
              mirito-rescue open "Office_20260901_020000_full.zip" -o "D:\Restored"
                                    (a file set: D:\Data comes back as D:\Restored\D\Data)
              mirito-rescue open "Office_20260905_020000_diff.zip" -o "D:\Restored"
                  --base "E:\copies\Office_20260901_020000_full.zip"
                                    (a differential and the full it builds on)
              mirito-rescue scan "\\nas\backups"
              mirito-rescue password
              mirito-rescue verify "Sales_20260901_020000_full.zip"

            WHERE THE PASSWORD COMES FROM
              Archives are AES-256 encrypted with a password generated on the machine that
              made them and bound to it. Look, in order: the archive password sheet printed
              when MiriTo was set up; any surviving MiriTo installation on that machine
              (Settings, Reveal archive password); your password manager. If that machine is
              still running, "mirito-rescue password" on it will print the password.

              Nobody else holds it. Fabrikam Works cannot recover it for you, and that is the
              same property that means nobody else can read your backups.

            EXIT CODES
              0 done   1 bad arguments   2 the archive could not be read   3 cancelled
              A differential whose full cannot be found, or a --base that is not its
              full, is 1: nothing is wrong with the archive, only something is missing.
            """);
    }
}
