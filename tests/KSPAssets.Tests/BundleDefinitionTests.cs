/*
 * Checks that a bundle definition survives a Save and LoadFromFile round trip, and that the
 * lookups on the loaded copy find assets by url, path, name and type. It also checks that
 * CreateFromText reads a minimal definition. Unclosed text, a different root element and a missing
 * file each give null.
 */
using System.IO;
using Xunit;

namespace KSPAssets.Tests
{
    public class BundleDefinitionTests
    {
        [Fact]
        public void SaveAndLoadFromFile_KeepTheDefinition_AndItsAssetsAreFound()
        {
            var definition = new BundleDefinition { urlName = "core", author = "Tester", createdTime = 42 };
            // Three assets, with the TextAsset placed between two GameObjects, so the first-match
            // type lookups below have a choice to make.
            definition.assets.Add(new AssetDefinition("assets/kspedia/engines.prefab", "Engines", "GameObject"));
            definition.assets.Add(new AssetDefinition("assets/kspedia/core_kspedia.xml", "core_kspedia", "TextAsset"));
            definition.assets.Add(new AssetDefinition("assets/kspedia/fuel.prefab", "Fuel", "GameObject"));
            definition.dependencyNames.Add("shared");
            // The random directory doesn't exist yet, so the test relies on Save creating it.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "core_bundle.xml");
            try
            {
                definition.Save(path);
                var loaded = BundleDefinition.LoadFromFile(path);

                Assert.Equal(("core", "Tester", 42L), (loaded.urlName, loaded.author, loaded.createdTime));
                Assert.Equal(new[] { "shared" }, loaded.dependencyNames);
                Assert.Equal(3, loaded.assets.Count);
                // The url comes from the path with the leading "assets/" and the extension
                // dropped: "assets/kspedia/engines.prefab" becomes "kspedia/engines".
                Assert.Equal("kspedia/engines", loaded.assets[0].url);
                Assert.Equal("Engines", loaded.GetAssetWithUrl("kspedia/engines").name);
                // The path lookup ignores case: the mixed-case query matches the lower-case stored
                // path.
                Assert.Equal("Engines", loaded.GetAssetWithPath("Assets/KSPedia/Engines.prefab").name);
                Assert.Equal("core_kspedia", loaded.GetAssetWithName("core_kspedia").name);
                Assert.Equal("core_kspedia", loaded.GetAssetWithType("TextAsset").name);
                // Engines and Fuel are both GameObjects, so this expects the first one in list
                // order.
                Assert.Equal("Engines", loaded.GetAssetWithType(typeof(UnityEngine.GameObject)).name);
                Assert.Equal(2, loaded.GetAssetsWithType("GameObject").Length);
                Assert.Equal("Fuel", loaded.GetAssetWithNameOfType("Fuel", typeof(UnityEngine.GameObject)).name);
                // Both name and type must match, so Fuel as a TextAsset finds nothing.
                Assert.Null(loaded.GetAssetWithNameOfType("Fuel", "TextAsset"));
                // Url lookups use the form without the extension, so the ".prefab" form misses.
                Assert.Null(loaded.GetAssetWithUrl("kspedia/fuel.prefab"));
            }
            finally
            {
                // Deletes the random directory recursively in finally, so it goes even when an
                // assertion fails.
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }

        [Fact]
        public void CreateFromText_ReadsADefinition_AndGivesNullOnBadInput()
        {
            var definition = BundleDefinition.CreateFromText(
                "<KSPBundleDefinition UrlName=\"core\"><Assets><Asset Name=\"A\" Type=\"TextAsset\" Path=\"assets/a.txt\" Url=\"a\" /></Assets></KSPBundleDefinition>");
            Assert.Equal("core", definition.urlName);
            Assert.Equal("a", Assert.Single(definition.assets).url);

            // The unclosed root element must give null rather than an exception, as must the wrong
            // root on the next line.
            Assert.Null(BundleDefinition.CreateFromText("<KSPBundleDefinition>"));
            Assert.Null(BundleDefinition.CreateFromText("<Other />"));
            Assert.Null(BundleDefinition.LoadFromFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())));
        }
    }
}
