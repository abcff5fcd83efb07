namespace MiriTo.Rescue;

/// <summary>
/// A failure worth reading, as opposed to a bug. Every one of these is something
/// the customer can act on, so it says what happened and what to do about it.
/// </summary>
public sealed class RescueException : Exception
{
    public RescueException(string message, string remedy = "", int exitCode = 2)
        : base(message)
    {
        Remedy = remedy;
        ExitCode = exitCode;
    }

    public string Remedy { get; }
    public int ExitCode { get; }
}
