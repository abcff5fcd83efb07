/*
 * Gives the assembly's three-part version, else a fixed fallback string.
 */
using System.Reflection;
using Microsoft.Win32;

namespace MiriTo.Rescue;

public static class Build
{
    public static string Version =>
        typeof(Build).Assembly.GetName().Version?.ToString(3) ?? "4.9.0";
}
