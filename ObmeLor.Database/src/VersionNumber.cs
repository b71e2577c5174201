/*
 * Parses, compares and formats version strings in two forms. In old style a letter suffix follows
 * major.minor, and in new style a third numeric part follows. TryParse maps "???" to a development
 * version and otherwise uses one regex, and Parse wraps it with a FormatException. All ordering
 * operators and CompareTo derive from operator <. A development version ranks above every numbered
 * version and equals only another development version; ToString writes "???" for it, so it parses
 * back.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace ObmeLor.Database;

/// <summary>
/// Version number follows [major version].[minor version][optional release number]
/// </summary>
/// <example>
/// 4.25 - Major version =4; minor version =25; no release number.
/// 4.25A - Major version =4; minor version =25; release number A
/// </example>
public class VersionNumber : IComparable
{
    /// <summary>
    /// Major and minor are required digits, and the optional suffix is either letters (old style)
    /// or a dot and digits (new style). For example, "4.25" matches with neither group, "4.25A"
    /// sets oldstyle, "4.25.3" sets newstyle, and "4.25A.3" fails.
    /// </summary>
    static readonly Regex _format = new(@"^(?<major>\d+)\.(?<minor>\d+)(?:(?<oldstyle>[A-Za-z]+)|\.(?<newstyle>\d+))?$", RegexOptions.Compiled);
 
    /// <summary>
    /// Major version number
    /// </summary>
    public int MajorVersion { get; }

    /// <summary>
    /// Minor version number
    /// </summary>
    public int MinorVersion { get; }

    /// <summary>
    /// Release number
    /// </summary>
    public string Release { get; }

    /// <summary>
    /// This version is a development version (no version number)
    /// </summary>
    public bool IsDevelopmentVersion { get; }

    /// <summary>
    /// New style (4 part) version numbers.
    /// </summary>
    public bool IsNewStyle { get; private set; }
    
    /// <summary>
    /// Development-version sentinel; comparisons and equality test IsDevelopmentVersion before
    /// reading the numeric fields.
    /// </summary>
    public VersionNumber() // Development Version
    {
        IsDevelopmentVersion = true;
        MajorVersion = 0;
        MinorVersion = 0;
        Release = "0";
        IsNewStyle = true;
    }

    /// <summary>
    /// Release is stored as "0" and marked new style, so it compares numerically with other
    /// new-style releases.
    /// </summary>
    public VersionNumber(int majorVersion, int minorVersion)
    {
        IsDevelopmentVersion = false;
        MajorVersion = majorVersion;
        MinorVersion = minorVersion;
        Release = 0.ToString();
        IsNewStyle = true;
    }
    
    public VersionNumber(int majorVersion, int minorVersion, int release)
    {
        IsDevelopmentVersion = false;
        MajorVersion = majorVersion;
        MinorVersion = minorVersion;
        Release = release.ToString();
        IsNewStyle = true;
    }

    /// <summary>
    /// Create a VersionNumber object from it's constituent parts
    /// </summary>
    /// <param name="majorVersion">The major version number</param>
    /// <param name="minorVersion">The minor version number</param>
    /// <param name="release">The release letter</param>
    public VersionNumber(int majorVersion, int minorVersion, string release)
    {
        IsDevelopmentVersion = false;
        MajorVersion = majorVersion;
        MinorVersion = minorVersion;
        Release = release;
        // Old style: any comparison involving this version compares Release as text, ignoring
        // case.
        IsNewStyle = false;
    }

    /// <summary>
    /// Parse a version number string.
    /// </summary>
    /// <param name="versionStr">The string to be parsed.</param>
    /// <returns>A VersionNumber object.</returns>
    /// <exception cref="FormatException"></exception>
    public static VersionNumber Parse(string versionStr)
    {
        if (!TryParse(versionStr, out var version))
            throw new FormatException("'" + versionStr + "' is not a valid version!");
        return version;
    }
    
    public static bool TryParse(string versionStr, [NotNullWhen(true)] out VersionNumber? version)
    {
        // The development version's text form, as written by ToString.
        if (versionStr == "???")
        {
            version = new VersionNumber();
            return true;
        }

        var match = _format.Match(versionStr);
        if (!match.Success)
        {
            version = null;
            return false;
        }

        // Only one suffix group can succeed. With no suffix the release defaults to new-style 0,
        // so "4.25" and "4.25.0" compare equal.
        if (match.Groups["oldstyle"].Success)
            version = new VersionNumber(int.Parse(match.Groups["major"].Value),
                int.Parse(match.Groups["minor"].Value), match.Groups["oldstyle"].Value);
        else if (match.Groups["newstyle"].Success)
            version = new VersionNumber(int.Parse(match.Groups["major"].Value),
                int.Parse(match.Groups["minor"].Value), int.Parse(match.Groups["newstyle"].Value));
        else
            version = new VersionNumber(int.Parse(match.Groups["major"].Value),
                int.Parse(match.Groups["minor"].Value), 0);
        return true;
    }
    
    public int CompareTo(object? obj)
    {
        // Also throws for null, since null is not a VersionNumber.
        if (obj is not VersionNumber other) throw new ArgumentException("Object must be of type VersionNumber");
        if (this < other)
            return -1;
        return this == other ? 0 : 1;
    }
    
    public static bool operator <(VersionNumber a, VersionNumber b)
    {
        // A development version is never less than anything, and every numbered version is less
        // than one.
        if (a.IsDevelopmentVersion)
            return false;
        if (b.IsDevelopmentVersion)
            return true;

        if (a.MajorVersion != b.MajorVersion)
            return a.MajorVersion < b.MajorVersion;
        if (a.MinorVersion != b.MinorVersion)
            return a.MinorVersion < b.MinorVersion;
        // Both releases are numeric here, so "4.25.9" < "4.25.10" holds where a text comparison
        // would not.
        if (a.IsNewStyle && b.IsNewStyle)
            return int.Parse(a.Release) < int.Parse(b.Release);
        
        // Mixed or old-style releases compare as text ignoring case: "4.25" (Release "0") is below
        // "4.25A" because '0' sorts before 'A'.
        return string.Compare(a.Release, b.Release, StringComparison.OrdinalIgnoreCase) < 0;
    }

    public static bool operator >(VersionNumber a, VersionNumber b)
    {
        return b < a;
    }

    public static bool operator <=(VersionNumber a, VersionNumber b)
    {
        // Defined as the negation of the reversed <, so two equal versions satisfy both <= and >=.
        return !(b < a);
    }

    public static bool operator >=(VersionNumber a, VersionNumber b)
    {
        return !(a < b);
    }

    public override bool Equals(object? obj)
    {
        return obj is VersionNumber other && this == other;
    }

    public override int GetHashCode()
    {
        if (IsDevelopmentVersion)
            return 0;
        return MajorVersion ^ MinorVersion ^ Release.GetHashCode();
    }
    
    /// <summary>
    /// Two nulls are equal, and Release is compared ignoring case, so "4.25A" equals "4.25a".
    /// </summary>
    public static bool operator ==(VersionNumber? a, VersionNumber? b)
    {
        if (a is null)
            return b is null;
        if (b is null)
            return false;

        if (a.IsDevelopmentVersion)
            return b.IsDevelopmentVersion;
        if (b.IsDevelopmentVersion)
            return false;

        return a.MajorVersion == b.MajorVersion && a.MinorVersion == b.MinorVersion &&
               string.Compare(a.Release, b.Release, StringComparison.OrdinalIgnoreCase) == 0;
    }

    public static bool operator !=(VersionNumber? a, VersionNumber? b)
    {
        if (a is null)
            return b is not null;
        if (b is null)
            return true;

        if (a.IsDevelopmentVersion)
            return !b.IsDevelopmentVersion;
        if (b.IsDevelopmentVersion)
            return true;

        return a.MajorVersion != b.MajorVersion || a.MinorVersion != b.MinorVersion ||
               string.Compare(a.Release, b.Release, StringComparison.OrdinalIgnoreCase) != 0;
    }

    public override string ToString()
    {
        if (!IsDevelopmentVersion)
        {
            // Minor is padded to two digits: new VersionNumber(4, 5, "A") prints "4.05A" and new
            // VersionNumber(4, 5, 3) prints "4.05.3", and both parse back to minor 5.
            return !IsNewStyle switch
            {
                true => $"{MajorVersion}.{MinorVersion:D2}{Release}",
                _ => $"{MajorVersion}.{MinorVersion:D2}.{Release}"
            };
        }

        return "???";
    }
}
