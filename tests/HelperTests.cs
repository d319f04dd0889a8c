/*
 * Tests the helper's link parsing, file digest, localized text and embedded XAML resources. Parse
 * must split a telrilio-desktop add link into a slug and a hash, and the string that Digest
 * returns must be a hash Parse accepts. Text tests run lookups under a French UI culture and
 * expect English results. Resource tests load embedded XAML and check the element names, types and
 * keys it must provide.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Telrilio.Helper.Tests {
    public class LinkTests {
        /// <summary>
        /// Sixty-four lowercase hex characters, the only hash shape these cases accept.
        /// </summary>
        const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Theory]
        [InlineData("telrilio-desktop://add/mochi-cat/" + Hash)]
        [InlineData("telrilio-desktop://add/mochi-cat/" + Hash + "/")]
        public void ParseGivesSlugAndHash(string link) {
            string slug, hash;
            Assert.True(Library.Parse(link, out slug, out hash));
            Assert.Equal("mochi-cat", slug);
            Assert.Equal(Hash, hash);
        }

        /// <summary>
        /// Each case breaks one rule: uppercase hex, a 16-character hash, a slug starting with a
        /// hyphen, an uppercase slug, two trailing slashes, text before or after the link, and
        /// null.
        /// </summary>
        [Theory]
        [InlineData("telrilio-desktop://add/mochi-cat/0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef")]
        [InlineData("telrilio-desktop://add/mochi-cat/0123456789abcdef")]
        [InlineData("telrilio-desktop://add/-mochi/" + Hash)]
        [InlineData("telrilio-desktop://add/Mochi/" + Hash)]
        [InlineData("telrilio-desktop://add/mochi-cat/" + Hash + "//")]
        [InlineData("open telrilio-desktop://add/mochi-cat/" + Hash)]
        [InlineData("telrilio-desktop://add/mochi-cat/" + Hash + " now")]
        [InlineData(null)]
        public void ParseRefusesOtherText(string link) {
            string slug, hash;
            Assert.False(Library.Parse(link, out slug, out hash));
        }

        /// <summary>
        /// A 150-character slug passes and 151 fails, which pins the limit at exactly 150.
        /// </summary>
        [Fact]
        public void ParseRefusesSlugOver150Characters() {
            string slug, hash;
            Assert.True(Library.Parse("telrilio-desktop://add/" + new string('a', 150) + "/" + Hash, out slug, out hash));
            Assert.False(Library.Parse("telrilio-desktop://add/" + new string('a', 151) + "/" + Hash, out slug, out hash));
        }

        [Fact]
        public void DigestIsTheLowercaseSha256ThatParseAccepts() {
            string file = Path.GetTempFileName();
            try {
                // Writes the three bytes of "abc", so the expected digest is that input's SHA-256
                // in lowercase hex.
                File.WriteAllText(file, "abc");
                string digest = Library.Digest(file), slug, hash;
                Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", digest);
                Assert.True(Library.Parse("telrilio-desktop://add/abc/" + digest, out slug, out hash));
                Assert.Equal(digest, hash);
            }
            finally { File.Delete(file); }
        }
    }

    public class TextTests {
        /// <summary>
        /// Restores the previous UI culture in finally, so a failing lookup cannot leave French set
        /// for later tests on the same thread.
        /// </summary>
        static T InFrench<T>(Func<T> read) {
            CultureInfo before = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            try { return read(); }
            finally { CultureInfo.CurrentUICulture = before; }
        }

        [Fact]
        public void WordsFallBackToEnglishByIndex() {
            Assert.Equal("Desktop pets", InFrench(() => Words.Get(0)));
            Assert.Equal("Close pet", Words.Get(9));
        }

        [Fact]
        public void MenuStringsFallBackToEnglish() {
            Assert.Equal("Roam", InFrench(() => MenuStrings.Text("roam")));
        }

        /// <summary>
        /// An underscore suffix is dropped from a known name, a plain known name stays the same,
        /// and an unknown name falls back to "Action" plus its number.
        /// </summary>
        [Theory]
        [InlineData("Walk_2", 1, "Walk")]
        [InlineData("Walk", 1, "Walk")]
        [InlineData("zzz", 3, "Action 3")]
        public void ActionNameUsesAliasOrNumber(string name, int number, string label) {
            Assert.Equal(label, InFrench(() => MenuStrings.ActionName(name, number)));
        }
    }

    public class ResourceTests {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        static XDocument Read(string name) {
            // The resource name must match exactly; the test fails if no stream with that name
            // exists.
            using (Stream stream = typeof(Library).Assembly.GetManifestResourceStream(name)) return XDocument.Load(stream);
        }

        [Fact]
        public void LibraryViewHoldsEveryNamedElementManagerCasts() {
            // Maps each x:Name to its element type; ToDictionary throws on a repeated name, so
            // duplicate names also fail the test.
            var types = Read("LibraryView").Descendants().Where(e => e.Attribute(X + "Name") != null).ToDictionary(e => (string)e.Attribute(X + "Name"), e => e.Name.LocalName);
            foreach (var expected in new[] { "Heading:TextBlock", "Intro:TextBlock", "PreviewName:TextBlock", "Status:TextBlock", "Saved:ListBox", "Preview:Image", "Import:Button", "Open:Button" }) {
                string[] pair = expected.Split(':');
                Assert.True(types.ContainsKey(pair[0]), pair[0]);
                Assert.Equal(pair[1], types[pair[0]]);
            }
        }

        [Fact]
        public void PetThemeHoldsTheKeysTheCodeFinds() {
            // Every top-level element needs an x:Key, because a missing key gives ToDictionary a
            // null key and it throws.
            var keyed = Read("PetTheme").Root.Elements().ToDictionary(e => (string)e.Attribute(X + "Key"));
            foreach (string key in new[] { "Surface", "Night", "Ink", "Lilac" }) Assert.True(keyed.ContainsKey(key), key);
            // PetMenu must be a Style that targets ContextMenu, not just any keyed entry.
            Assert.Equal("Style", keyed["PetMenu"].Name.LocalName);
            Assert.Equal("ContextMenu", (string)keyed["PetMenu"].Attribute("TargetType"));
        }
    }
}
