/*
 * Scans every C# source under src for literal Translate<string>(key, member) calls and checks that
 * each distinct pair has a non-empty text in both Languages dictionaries, since a missing entry
 * translates to an empty string.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace WPC40.Tests
{
    /// <summary>
    /// The shipped dictionaries hold a text for every key and member the program translates.
    /// </summary>
    public class LanguagesTests
    {
        [Fact]
        public void EveryTranslatedPair_HasATextInEachDictionary()
        {
            // The src folder is expected to sit five levels up from the test output folder.
            string src = Path.Combine(System.AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src");
            var pairs = Directory.GetFiles(src, "*.cs")
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "Translate<string>\\(\\s*\"([^\"]*)\"\\s*,\\s*\"([^\"]*)\"\\s*\\)").Cast<Match>())
                .Select(m => (Key: m.Groups[1].Value, Member: m.Groups[2].Value))
                .Distinct()
                .ToList();
            string[] dictionaries = Directory.GetFiles(Path.Combine(src, "Languages"), "*.xml");

            Assert.NotEmpty(pairs);
            // Exactly two dictionaries are expected, so a third file or a lost one fails here.
            Assert.Equal(2, dictionaries.Length);
            foreach (string file in dictionaries)
            {
                XElement root = XDocument.Load(file).Root;
                Assert.Equal("Dictionary", root.Name.LocalName);
                // A pair counts as missing when no Value has its key as Id, or when that Value's
                // member attribute is absent or empty.
                var missing = pairs.Where(p => string.IsNullOrEmpty((string)root.Elements("Value")
                    .FirstOrDefault(v => (string)v.Attribute("Id") == p.Key)?.Attribute(p.Member))).ToList();
                Assert.True(missing.Count == 0, Path.GetFileName(file) + " lacks " + string.Join(", ", missing));
            }
        }
    }
}
