/*
 * Turns the raw argument array into one settled set of choices that the rest of the tool reads
 * through getters only. The first argument is the command, and everything after it is either a
 * known option or the target path. An unknown option, a value-taking option left without its
 * value, or an unusable password file stops parsing with a RescueException that carries a message
 * and, where one is given, a hint.
 */
namespace MiriTo.Rescue;

/// <summary>
/// What the person typed after the program name.
///
/// <para><c>--password</c> on a command line is visible to every other process on the machine
/// (it is <c>ps</c>-able and it lands in shell history). So a password can come from <c>--password-file</c> as well,
/// and when it does not come at all the tool asks for it with echo off.</para>
/// </summary>
public sealed class Options
{
    public string Command { get; private set; } = "";
    public string Target { get; private set; } = "";

    public string? OutFolder { get; private set; }
    public string? Password { get; private set; }
    public string? DatabasePath { get; private set; }

    public string? BasePath { get; private set; }

    public bool InPlace { get; private set; }
    public bool Permissions { get; private set; }
    public bool AssumeYes { get; private set; }

    public bool Bare { get; private set; }

    public static Options Parse(string[] args)
    {
        // The command is kept exactly as typed, not lowercased, so whoever dispatches on it
        // decides how case is treated.
        var o = new Options { Command = args.Length > 0 ? args[0] : "" };

        for (var i = 1; i < args.Length; i++)
        {
            var a = args[i];
            // Options match case-insensitively, so "--OUT" works. A repeated option overwrites the
            // earlier one, and the same holds across --password and --password-file: whichever
            // comes later wins.
            switch (a.ToLowerInvariant())
            {
                case "-o" or "--out" or "--output":           o.OutFolder = Next(args, ref i, "--out"); break;
                case "-p" or "--password":                    o.Password = Next(args, ref i, "--password"); break;
                case "--password-file":
                    var file = Next(args, ref i, "--password-file");
                    if (!File.Exists(file)) throw new RescueException($"No password file at {file}.", exitCode: Cli.BadRequest);
                    // Trimming drops the trailing newline that most editors add. A file holding
                    // only whitespace therefore counts as empty below.
                    o.Password = File.ReadAllText(file).Trim();
                    if (o.Password.Length == 0) throw new RescueException($"{file} is empty.",
                                                                           "Write the archive password into it, or drop --password-file and let the tool prompt.",
                                                                           Cli.BadRequest);
                    break;
                case "--database" or "--db":                  o.DatabasePath = Next(args, ref i, "--database"); break;
                case "--base" or "--full":                    o.BasePath = Next(args, ref i, "--base"); break;
                case "--in-place":                            o.InPlace = true; break;
                case "--permissions":                         o.Permissions = true; break;
                case "-y" or "--yes":                         o.AssumeYes = true; break;
                case "--bare" or "--quiet":                   o.Bare = true; break;
                default:
                    // A lone "-" also lands here and is rejected.
                    if (a.StartsWith('-'))
                        throw new RescueException($"\"{a}\" is not an option this tool knows.",
                                                  "Run \"mirito-rescue --help\" for the list.", Cli.BadRequest);
                    // Only the first bare argument becomes the target; any later ones are ignored
                    // without an error.
                    if (o.Target.Length == 0) o.Target = a;
                    break;
            }
        }
        return o;
    }

    /// <summary>
    /// Called by commands that cannot run without a path. The hint builds its example from the
    /// command actually typed.
    /// </summary>
    public string RequireTarget(string what) =>
        Target.Length > 0 ? Target
            : throw new RescueException($"This command needs {what}.",
                $"For example: mirito-rescue {Command} \"D:\\Backups\\Sales_20260901_020000_full.zip\"", Cli.BadRequest);

    private static string Next(string[] args, ref int i, string option)
    {
        // Advancing i through the ref makes the caller's loop skip the value. The value is taken
        // as-is even if it starts with '-', so "--out --yes" sets the folder to "--yes".
        if (++i >= args.Length) throw new RescueException($"{option} needs a value after it.", exitCode: Cli.BadRequest);
        return args[i];
    }
}
