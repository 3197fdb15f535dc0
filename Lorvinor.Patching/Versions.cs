using System;

namespace Lorvinor.Patching;

/// <summary>Build versions are <c>major.minor.patch</c>. Lexical comparison would put 0.10.0 before 0.9.3.</summary>
public static class Versions
{
    /// <summary>
    /// Unparsable input falls back to treating any differing string as newer.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b)
            ? a > b
            : candidate != current;
}
