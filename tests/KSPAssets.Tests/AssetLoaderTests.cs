using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using KSPAssets.Loaders;
using UnityEngine;
using Xunit;

namespace KSPAssets.Tests
{
    public class AssetLoaderTests
    {
        static readonly string[] None = new string[0];

        /// <summary>
        /// Definitions load asynchronously: Ready must still be false right after the call and true
        /// only once pending work has run to idle, so a load that finishes at once or never both
        /// fail here.
        /// </summary>
        static void LoadDefinitions()
        {
            AssetLoader.Instance.LoadDefinitions();
            Assert.False(AssetLoader.Ready);
            GameFolder.RunUntilIdle();
            Assert.True(AssetLoader.Ready);
        }

        [Fact]
        public void LoadDefinitions_ReadsSquadFirst_SkipsWhatIsNoDefinedBundle_NamesAndLinksBundles()
        {
            using (var game = new GameFolder())
            {
                // The definition lists readme.txt, and the bundle also holds that file, so the
                // definition and the bundle contents agree.
                game.Bundle("Squad/core.ksp", GameFolder.Definition("core", None, ("assets/core/readme.txt", "readme", "TextAsset")), ("assets/core/readme.txt", "core"));
                game.Bundle("Mod/extra.ksp", GameFolder.Definition("extra", new[] { "core", "missing" }, ("assets/extra/notes.txt", "notes", "TextAsset")));
                game.Bundle("Mod/skip.ksp", GameFolder.Definition("skip", None));
                // A bundle without a definition must be skipped rather than listed with no assets.
                game.Bundle("Mod/bare.ksp", null, ("assets/bare/notes.txt", "no definition"));
                // A file that is not a bundle at all must not stop the files after it from
                // loading.
                File.WriteAllText(game.PathOf("Mod/broken.ksp"), "not a bundle");
                game.Host.AddComponent<AssetLoader>();
                // The blacklist matches the file name alone and is only read during
                // LoadDefinitions, so adding to it here still takes effect.
                AssetLoader.AssetBlacklist.Add("skip.ksp");

                LoadDefinitions();

                // Squad is read before Mod. Names are folder plus file name without extension,
                // e.g. "Squad/core.ksp" gives "Squad/core".
                Assert.Equal(new[] { "Squad/core", "Mod/extra" }, AssetLoader.BundleDefinitions.Select(b => b.name));
                var core = AssetLoader.BundleDefinitions[0];
                var extra = AssetLoader.BundleDefinitions[1];
                Assert.Equal(game.PathOf("Squad/core.ksp"), core.path);
                Assert.True(core.dependenciesFound);
                // One unknown dependency ("missing") is enough to leave dependenciesFound false,
                // while dependencyBundles still keeps the one that was found.
                Assert.False(extra.dependenciesFound);
                Assert.Equal(new[] { core }, extra.dependencyBundles);
                Assert.Equal(new[] { "readme", "notes" }, AssetLoader.AssetDefinitions.Select(a => a.name));
                Assert.Same(extra, AssetLoader.AssetDefinitions[1].bundle);
            }
        }

        [Fact]
        public void LoadDefinitions_MovesADependencyListedAfterItsDependentBeforeIt()
        {
            using (var game = new GameFolder())
            {
                game.Bundle("Squad/app.ksp", GameFolder.Definition("app", new[] { "lib" }));
                game.Bundle("Mod/lib.ksp", GameFolder.Definition("lib", None));
                game.Host.AddComponent<AssetLoader>();

                LoadDefinitions();

                // Squad is read first, yet lib must come before app because app depends on it.
                Assert.Equal(new[] { "Mod/lib", "Squad/app" }, AssetLoader.BundleDefinitions.Select(b => b.name));
                Assert.True(AssetLoader.BundleDefinitions[1].dependenciesFound);
            }
        }

        [Fact]
        public void Lookups_FindByBundleNamePathUrlAndType_ALaterBundleWinning()
        {
            using (var game = new GameFolder())
            {
                game.Bundle("Squad/core.ksp", GameFolder.Definition("core", None,
                    ("assets/shared/icon.txt", "icon", "TextAsset"), ("assets/core/part.prefab", "part", "GameObject")));
                game.Bundle("Mod/extra.ksp", GameFolder.Definition("extra", None, ("assets/shared/icon.txt", "icon", "TextAsset")));
                game.Host.AddComponent<AssetLoader>();
                LoadDefinitions();
                var core = AssetLoader.GetBundleDefinition("Squad/core");
                var extra = AssetLoader.GetBundleDefinition("Mod/extra");

                Assert.Equal("core", core.urlName);
                Assert.Same(core, AssetLoader.GetAssetDefinitionWithName("Squad/core", "part").bundle);
                // Without a bundle name, the bundle read later wins when two define the same path.
                Assert.Same(extra, AssetLoader.GetAssetDefinitionWithPath("assets/shared/icon.txt").bundle);
                Assert.Same(core, AssetLoader.GetAssetDefinitionWithPath("Squad/core", "assets/shared/icon.txt").bundle);
                // The url is the path without "assets/" and extension: "assets/shared/icon.txt"
                // gives "shared/icon".
                Assert.Same(extra, AssetLoader.GetAssetDefinitionWithUrl("shared/icon").bundle);
                Assert.Same(core, AssetLoader.GetAssetDefinitionWithUrl("Squad/core", "shared/icon").bundle);
                Assert.Equal("part", AssetLoader.GetAssetDefinitionWithUrl<GameObject>("core/part").name);
                // The typed lookup gives null when the url matches but the type does not.
                Assert.Null(AssetLoader.GetAssetDefinitionWithUrl<TextAsset>("core/part"));
                Assert.Equal(2, AssetLoader.GetAssetDefinitionsWithType("TextAsset").Length);
                Assert.Single(AssetLoader.GetAssetDefinitionsWithType("Squad/core", typeof(GameObject)));
                Assert.Null(AssetLoader.GetAssetDefinitionWithName("Squad/core", "nothing"));

                // An unknown bundle name is reported on the console. Output is captured and
                // restored in finally so later tests do not write into this buffer.
                var log = new StringWriter();
                var console = Console.Out;
                Console.SetOut(log);
                try
                {
                    Assert.Null(AssetLoader.GetBundleDefinition("Nope"));
                    Assert.Null(AssetLoader.GetAssetDefinitionWithUrl("Nope", "shared/icon"));
                    Assert.Empty(AssetLoader.GetAssetDefinitionsWithType("Nope", "TextAsset"));
                }
                finally
                {
                    Console.SetOut(console);
                }

                Assert.Contains("Error: AssetLoader: Cannot find bundle definition with name 'Nope'", log.ToString());
            }
        }

        [Fact]
        public void LoadAssets_LoadsDependenciesFirst_ServesQueuedRequestsInOrder_ThenUnloadsTheBundles()
        {
            using (var game = new GameFolder())
            {
                game.Bundle("Squad/core.ksp", GameFolder.Definition("core", None, ("assets/core/base.txt", "base", "TextAsset")), ("assets/core/base.txt", "base text"));
                game.Bundle("Mod/extra.ksp", GameFolder.Definition("extra", new[] { "core" },
                    ("assets/extra/notes.txt", "notes", "TextAsset"), ("assets/extra/panel.prefab", "panel", "GameObject")),
                    ("assets/extra/notes.txt", "notes text"), ("assets/extra/panel.prefab", "Panel/Title UnityEngine.UI.Text text=Hello"));
                game.Host.AddComponent<AssetLoader>();
                LoadDefinitions();
                var done = new System.Collections.Generic.List<AssetLoader.Loader>();
                AssetBundle[] bundlesWhileLoading = null;

                // The snapshot is taken inside the callback, while the bundles are still held open
                // for the request.
                Assert.True(AssetLoader.LoadAssets(l => { done.Add(l); bundlesWhileLoading = AssetLoader.LoadedBundles.ToArray(); },
                    AssetLoader.GetAssetDefinitionWithName("Mod/extra", "notes"), AssetLoader.GetAssetDefinitionWithName("Mod/extra", "panel")));
                Assert.True(AssetLoader.LoadAssets(done.Add, AssetLoader.GetAssetDefinitionWithName("Squad/core", "base")));
                // A null callback is refused, even with valid definitions.
                Assert.False(AssetLoader.LoadAssets(null, AssetLoader.AssetDefinitions.ToArray()));
                // No definitions at all is refused too, so neither refused call queues anything.
                Assert.False(AssetLoader.LoadAssets(done.Add));
                GameFolder.RunUntilIdle();

                // Only the two accepted requests complete, in the order they were queued.
                Assert.Equal(2, done.Count);
                Assert.Equal("notes text", ((TextAsset)done[0].objects[0]).text);
                Assert.Equal("Hello", ((GameObject)done[0].objects[1]).GetComponentsInChildren<UnityEngine.UI.Text>(true).Single().text);
                Assert.Equal("base text", ((TextAsset)done[1].objects[0]).text);
                // The dependency core is opened before extra.
                Assert.Equal(new[] { "core", "extra" }, bundlesWhileLoading.Select(b => b.name));
                // "==" uses Unity's equality, which counts the unloaded bundles as null even
                // though the snapshot still holds references.
                Assert.All(bundlesWhileLoading, b => Assert.True(b == null));
                Assert.Empty(AssetLoader.LoadedBundles);
            }
        }

        [Fact]
        public void LoadAssets_LeavesAnAssetNull_WhenItsDependencyCannotBeOpened()
        {
            using (var game = new GameFolder())
            {
                game.Bundle("Squad/core.ksp", GameFolder.Definition("core", None));
                game.Bundle("Mod/extra.ksp", GameFolder.Definition("extra", new[] { "core" }, ("assets/extra/notes.txt", "notes", "TextAsset")), ("assets/extra/notes.txt", "notes text"));
                game.Host.AddComponent<AssetLoader>();
                LoadDefinitions();
                // The definitions were read while the file existed; deleting it now makes opening
                // the dependency fail only at load time.
                File.Delete(game.PathOf("Squad/core.ksp"));
                AssetLoader.Loader done = null;

                Assert.True(AssetLoader.LoadAssets(l => done = l, AssetLoader.GetAssetDefinitionWithName("Mod/extra", "notes")));
                GameFolder.RunUntilIdle();

                Assert.NotNull(done);
                // The request still completes, with its slot left null; "==" is used so Unity's
                // equality decides what counts as null.
                Assert.True(done.objects[0] == null);
            }
        }

        [Fact]
        public void CodeAssetLoader_LoadsEveryDllAssetAsAnAssembly_ThenIsReady()
        {
            // A real assembly image built in memory, so the loader has bytes it can load as an
            // assembly.
            var assembly = new PersistedAssemblyBuilder(new AssemblyName("GeneratedCodeAsset"), typeof(object).Assembly);
            assembly.DefineDynamicModule("GeneratedCodeAsset").DefineType("GeneratedCodeAsset.Marker", TypeAttributes.Public).CreateType();
            var bytes = new MemoryStream();
            assembly.Save(bytes);
            using (var game = new GameFolder())
            {
                // The asset type "dll" is what marks this asset as code.
                game.Bundle("Squad/code.ksp", GameFolder.Definition("code", None, ("assets/plugins/generated.bytes", "generated", "dll")), ("assets/plugins/generated.bytes", bytes.ToArray()));
                game.Host.AddComponent<AssetLoader>();
                var code = game.Host.AddComponent<CodeAssetLoader>();

                LoadDefinitions();

                // The code loader becomes Ready during the same run to idle as the definitions.
                Assert.True(code.Ready);
                Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "GeneratedCodeAsset" && a.GetType("GeneratedCodeAsset.Marker") != null);
            }
        }
    }
}
