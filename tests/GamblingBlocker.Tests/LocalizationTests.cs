/*
 * Collects every key passed literally to T in the solution's C# sources and checks that each
 * supported language's embedded JSON strings resource defines all of them.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GamblingBlocker.Core;

namespace GamblingBlocker.Tests;

public class LocalizationTests
{
    [Fact]
    public void EveryKeyTheCodeUses_StandsInEveryLanguage()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "GamblingBlocker.sln"))) root = root.Parent!;
        // Only quoted word-character keys directly after T( are collected; keys built at run time
        // are missed.
        var usedKeys = Directory.EnumerateFiles(root.FullName, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"\bT\(""(\w+)""").Select(m => m.Groups[1].Value))
            .ToHashSet();
        Assert.NotEmpty(usedKeys);

        foreach (var language in Localization.SupportedLanguages)
        {
            using var stream = typeof(Localization).Assembly.GetManifestResourceStream($"GamblingBlocker.Core.Strings.{language}.json");
            var strings = JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;
            Assert.Subset(strings.Keys.ToHashSet(), usedKeys);
        }
    }
}
