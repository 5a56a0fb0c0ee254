using System;
using System.IO;
namespace JALLAZO.Core;
public static class VersionPolicy
{
    public static Version Parse(string text)
    {
        if (!Version.TryParse(text, out var v)) throw new IOException("Invalid version: " + text);
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }
    public static bool IsNewer(string incoming, string installed) => Parse(incoming) > Parse(installed);
}
