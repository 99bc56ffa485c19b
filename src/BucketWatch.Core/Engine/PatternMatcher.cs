using System.Text.RegularExpressions;

namespace BucketWatch.Core.Engine;

/// <summary>File-name patterns such as "*.csv;*.hl7": * and ? as on Windows, letter case ignored.</summary>
public static class PatternMatcher
{
    /// <summary>A test of a file name; an empty pattern takes every file.</summary>
    public static Func<string, bool> Build(string pattern)
    {
        var parts = (pattern ?? "").Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (parts.Count == 0) return _ => true;
        var regex = new Regex(
            "^(?:" + string.Join("|", parts.Select(p => Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", "."))) + ")$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromSeconds(1));
        return name => regex.IsMatch(name);
    }
}
