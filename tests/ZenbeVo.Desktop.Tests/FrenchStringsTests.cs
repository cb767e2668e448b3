/*
 * Scans every .cs file under src, skipping obj folders, for localization calls and pulls each key
 * and fallback text out of the call's arguments. It then asserts that Strings.fr.xaml defines
 * every key with the same set of numbered placeholders as the fallback. FindRepositoryRoot climbs
 * from the test output folder until it finds src/ZenbeVo.Desktop.csproj. A call whose arguments
 * fit none of the three accepted shapes is recorded as unread and fails the test, so every call
 * must use one of those shapes.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ZenbeVo.Desktop.Tests;

public class FrenchStringsTests
{
    /// <summary>
    /// Matches a C# string literal, optionally marked $ for interpolation, and captures its
    /// content; escapes are consumed as backslash pairs, and a literal cannot span lines.
    /// </summary>
    private const string Literal = @"\$?""((?:[^""\\\n]|\\.)*)""";

    /// <summary>
    /// Matches Loc as a whole word, or any identifier containing localization or Localization,
    /// followed by .Get, .Format or .GetString and the opening parenthesis.
    /// </summary>
    private static readonly Regex Call = new(
        @"(?:\bLoc|\w*[Ll]ocalization\w*)\s*\.\s*(?:Get|Format|GetString)\(");

    /// <summary>
    /// \G pins the match to the position just after the call's parenthesis, and the fallback must
    /// be followed by another argument or the closing parenthesis.
    /// </summary>
    private static readonly Regex KeyAndFallback = new(@"\G\s*" + Literal + @"\s*,\s*" + Literal + @"\s*[,)]");

    /// <summary>Two keys chosen by one condition, such as <c>Get(a ? "k1" : "k2", a ? "f1" : "f2")</c>.</summary>
    private static readonly Regex ChosenKeyAndFallback = new(
        @"\G\s*[\w.!]+\s*\?\s*" + Literal + @"\s*:\s*" + Literal + @"\s*,\s*[\w.!]+\s*\?\s*" + Literal + @"\s*:\s*" + Literal);

    /// <summary>A method that hands its own key and fallback on, as LocalizationService.GetString does.</summary>
    private static readonly Regex Forwarded = new(@"\G\s*key\s*,\s*fallback\s*\)");

    /// <summary>
    /// Captures the index of {0}, {1:N2} and the like, ignoring any format after the number.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)[^{}]*\}");

    [Fact]
    public void FrenchDictionaryHoldsEveryKeyTheCodeUsesWithItsPlaceholders()
    {
        var root = FindRepositoryRoot();
        // x:Key is the XAML namespace attribute that names each resource entry.
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var french = XDocument.Load(Path.Combine(root, "src", "Localization", "Strings.fr.xaml")).Root!
            .Elements()
            .ToDictionary(element => (string)element.Attribute(x + "Key")!, element => element.Value);

        var used = new List<(string Key, string Fallback, string Site)>();
        var unread = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories)
                     .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
        {
            var text = File.ReadAllText(file);
            foreach (Match call in Call.Matches(text))
            {
                // The site is the relative path plus a 1-based line number, counted as the
                // newlines before the match.
                var site = $"{Path.GetRelativePath(root, file)}:{text[..call.Index].Count(c => c == '\n') + 1}";
                var end = call.Index + call.Length;
                // Match with a start index lets \G anchor exactly at end.
                if (KeyAndFallback.Match(text, end) is { Success: true } single)
                {
                    used.Add((single.Groups[1].Value, single.Groups[2].Value, site));
                }
                else if (ChosenKeyAndFallback.Match(text, end) is { Success: true } chosen)
                {
                    // Group 1 pairs with 3 and group 2 with 4, so each key is checked against the
                    // fallback picked by the same condition.
                    used.Add((chosen.Groups[1].Value, chosen.Groups[3].Value, site));
                    used.Add((chosen.Groups[2].Value, chosen.Groups[4].Value, site));
                }
                else if (!Forwarded.IsMatch(text, end))
                {
                    unread.Add(site);
                }
            }
        }

        Assert.Empty(unread);
        // This guards against patterns that match nothing, which would let the checks below pass
        // vacuously.
        Assert.NotEmpty(used);
        var faults = used
            .Select(use => !french.TryGetValue(use.Key, out var value)
                ? $"{use.Site}: {use.Key} is missing"
                : Placeholders(value) != Placeholders(use.Fallback)
                    ? $"{use.Site}: {use.Key} has {Placeholders(value)} for {Placeholders(use.Fallback)}"
                    : null)
            .OfType<string>()
            .ToList();
        Assert.Empty(faults);
    }

    private static string Placeholders(string text) =>
        string.Join(",", Placeholder.Matches(text).Select(match => match.Groups[1].Value).Distinct().Order());

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "src", "ZenbeVo.Desktop.csproj")))
        {
            // Once the file-system root is passed without finding the project, Parent is null and
            // this throws.
            directory = directory.Parent ?? throw new DirectoryNotFoundException("Repository root not found.");
        }

        return directory.FullName;
    }
}
