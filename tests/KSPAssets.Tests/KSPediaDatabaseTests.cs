/*
 * Tests the KSPedia database model in memory and on disk. The areas covered are adding screens
 * from marker components, a two-level category tree, screen lookup and moves, listing, saving and
 * reloading, merging a patch database, and walking screens in reading order. Categories refer to
 * screens by name, so most tests start from Sample and keep its screen list and category name
 * lists in agreement.
 */
using System.IO;
using System.Linq;
using KSPAssets.KSPedia;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace KSPAssets.Tests
{
    public class KSPediaDatabaseTests
    {
        /// <summary>
        /// Rockets (title Rockets; Fuel) with subcategory Engines (title EnginesTitle; Thrust, Isp),
        /// then Planets (Moons); Stray is in no category.
        /// </summary>
        static KSPediaDatabase Sample()
        {
            // All seven screens are added first. Categories below refer to them only by name, and
            // Stray is left out of every category.
            var db = new KSPediaDatabase("Help");
            foreach (var name in new[] { "Rockets", "Fuel", "EnginesTitle", "Thrust", "Isp", "Moons", "Stray" })
            {
                db.screens.Add(new KSPediaDatabase.Screen { name = name });
            }

            // One call creates the root and its Engines subcategory and returns the root. The
            // later test shows that the root ends up with exactly one subcategory.
            var rockets = db.AddCategory("Rockets", "Engines");
            rockets.titleScreen = "Rockets";
            rockets.screens.Add("Fuel");
            var engines = db.GetCategory("Rockets", "Engines");
            engines.titleScreen = "EnginesTitle";
            engines.screens.AddRange(new[] { "Thrust", "Isp" });
            // AddCategory returns the new category, so its screen list can be filled at once. For
            // an existing name it returns null instead.
            db.AddCategory("Planets").screens.Add("Moons");
            return db;
        }

        static string[] Names(KSPediaDatabase.Screen[] screens)
        {
            return screens.Select(s => s.name).ToArray();
        }

        [Fact]
        public void AddScreen_SnapshotsTextsAndTooltipsByComponentPath_AndRefusesADuplicateName()
        {
            // This test builds its objects without a game folder, so the finally block must
            // destroy the root itself.
            var root = new GameObject("EnginesScreen");
            try
            {
                var marker = root.AddComponent<DatabaseScreen>();
                marker.screenName = "Engines";
                marker.title = "Rocket engines";
                marker.assetPath = "assets/kspedia/engines.prefab";
                // The hierarchy is EnginesScreen/Panel/Title and EnginesScreen/Panel/Hint. Paths
                // are stored relative to the marker's object, giving "Panel/Title".
                var panel = new GameObject("Panel");
                panel.transform.SetParent(root.transform, false);
                var title = new GameObject("Title");
                title.transform.SetParent(panel.transform, false);
                title.AddComponent<Text>().text = "Thrust and efficiency";
                var hint = new GameObject("Hint");
                hint.transform.SetParent(panel.transform, false);
                hint.AddComponent<DatabaseTooltip>().text = "More thrust, more fuel";

                var db = new KSPediaDatabase();
                Assert.True(db.AddScreen(marker));
                // A second screen with the same name returns false and leaves one entry.
                Assert.False(db.AddScreen(marker));

                var screen = Assert.Single(db.screens);
                Assert.Equal(("Engines", "Rocket engines", "assets/kspedia/engines.prefab"), (screen.name, screen.title, screen.assetPath));
                // The tooltip goes into tooltips, not text, so text holds one entry.
                Assert.Equal("Thrust and efficiency", Assert.Single(screen.text).text);
                Assert.Equal("Thrust and efficiency", screen.GetText("Panel/Title").text);
                Assert.Equal("More thrust, more fuel", screen.GetTooltip("Panel/Hint").text);
                // Lookups need the full relative path, so "Title" alone finds nothing.
                Assert.Null(screen.GetText("Title"));
            }
            finally
            {
                Object.DestroyImmediate(root);
            }
        }

        [Fact]
        public void AddScreen_TakesTheMarkerValuesThatAPrefabSets()
        {
            using (var game = new GameFolder())
            {
                // The bundle has no definition and one prefab whose marker has its screenName set
                // from the content line.
                game.Bundle("Squad/help.ksp", null, ("assets/help/engines.prefab", "Screen KSPAssets.KSPedia.DatabaseScreen screenName=Engines"));
                using (var www = new WWW("file://" + game.PathOf("Squad/help.ksp")))
                {
                    var prefab = (GameObject)www.assetBundle.LoadAssetAsync("assets/help/engines.prefab").asset;
                    var db = new KSPediaDatabase();
                    db.AddScreen(prefab.GetComponentsInChildren<DatabaseScreen>(true).Single());
                    // The bundle is unloaded before the assertions, so the screen's name must
                    // already be held by the database.
                    www.assetBundle.Unload(true);

                    Assert.Equal("Engines", Assert.Single(db.screens).name);
                }
            }
        }

        [Fact]
        public void Categories_AreAddedOnce_FoundByNameScreenAndIndex_AndScreensMoveBetweenThem()
        {
            var db = Sample();
            var rockets = db.GetCategory("Rockets");
            var engines = db.GetCategory("Rockets", "Engines");
            // Adding an existing root, or an existing root and subcategory pair, returns null and
            // adds no duplicate.
            Assert.Null(db.AddCategory("Rockets"));
            Assert.Null(db.AddCategory("Rockets", "Engines"));
            Assert.Same(engines, rockets.subcategories.Single());
            Assert.Null(db.GetCategory("Rockets", "Wings"));

            var thrust = db.GetScreen("Thrust");
            var stray = db.GetScreen("Stray");
            // A screen maps to its innermost category. The Rockets title screen maps to Rockets
            // itself.
            Assert.Same(engines, db.GetCategory(thrust));
            Assert.Same(rockets, db.GetCategory(db.GetScreen("Rockets")));
            // Index lookups take a root index and an optional subcategory index. Any index out of
            // range, including -1, gives null.
            Assert.Same(engines, db.GetCategory(0, 0));
            Assert.Same(db.GetCategory("Planets"), db.GetCategory(1));
            Assert.Null(db.GetCategory(2));
            Assert.Null(db.GetCategory(-1, 0));
            Assert.Null(db.GetCategory(0, 1));

            // Thrust is (0,0); Fuel sits in the root itself, so (0,-1); Stray is in no category,
            // so (-1,-1).
            Assert.Equal((0, 0), (db.GetRootCategoryIndex(thrust), db.GetSubcategoryIndex(thrust)));
            Assert.Equal((0, -1), (db.GetRootCategoryIndex(db.GetScreen("Fuel")), db.GetSubcategoryIndex(db.GetScreen("Fuel"))));
            Assert.Equal((-1, -1), (db.GetRootCategoryIndex(stray), db.GetSubcategoryIndex(stray)));
            Assert.Equal(new[] { "Rockets", "Planets" }, db.GetRootCategoryNames());
            Assert.Equal(new[] { "Engines" }, db.GetSubcategoryNames(rockets));
            // A category without subcategories gives null here, not an empty array.
            Assert.Null(db.GetSubcategoryNames(engines));
            Assert.Equal("Rockets/Engines", db.GetCategoryURL(thrust));
            // The category URL joins names with "/". It is "Undefined" for a screen in no
            // category.
            Assert.Equal("Undefined", db.GetCategoryURL(stray));
            Assert.True(db.IsTitleScreen(db.GetScreen("EnginesTitle")));
            Assert.False(db.IsTitleScreen(thrust));

            // Moves Thrust from Engines into the Planets root; -1 selects the root itself. Engines
            // keeps only Isp.
            db.SetCategory(thrust, 1, -1);
            Assert.Equal(new[] { "Isp" }, engines.screens);
            Assert.Equal("Planets", db.GetCategoryURL(thrust));
            // Indices that point to no category take Thrust out of Planets and put it nowhere.
            db.SetCategory(thrust, 5, 0);
            Assert.Null(db.GetCategory(thrust));
        }

        [Fact]
        public void GetScreens_ByCategory_AndByAssignment()
        {
            var db = Sample();
            var rockets = db.GetCategory("Rockets");
            Assert.Equal(new[] { "Fuel" }, Names(db.GetScreens("Rockets")));
            Assert.Equal(new[] { "Thrust", "Isp" }, Names(db.GetScreens("Rockets", "Engines")));
            // An unknown category name gives an empty array, not null.
            Assert.Empty(db.GetScreens("Wings"));
            Assert.Equal(new[] { "Fuel" }, Names(db.GetScreens(rockets)));
            // With true, a category's own screens come first, then its subcategories' screens.
            // Title screens such as Rockets are not listed.
            Assert.Equal(new[] { "Fuel", "Thrust", "Isp" }, Names(db.GetScreens(rockets, true)));
            Assert.Equal(new[] { "Thrust", "Isp" }, Names(db.GetScreens(db.GetCategory("Rockets", "Engines"), true)));

            // The first flag selects screens in some category, title screens included. The second
            // selects screens in none, which here is only Stray.
            Assert.Equal(new[] { "Rockets", "Fuel", "EnginesTitle", "Thrust", "Isp", "Moons" }, Names(db.GetScreens(true, false)));
            Assert.Equal(new[] { "Stray" }, Names(db.GetScreens(false, true)));
            Assert.Equal(7, db.GetScreens(true, true).Length);
            Assert.Empty(db.GetScreens(false, false));
        }

        [Fact]
        public void SaveLoadFromFileAndCreateFromText_KeepScreensAndCategories()
        {
            var db = Sample();
            // Adds a text so the round trip also covers screen texts.
            db.GetScreen("Thrust").text.Add(new KSPediaDatabase.ScreenText("Panel/Title", "Thrust"));
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + "_kspedia.xml");
            try
            {
                db.Save(path);
                // The same checks run on the file load and on the text parse.
                foreach (var loaded in new[] { KSPediaDatabase.LoadFromFile(path), KSPediaDatabase.CreateFromText(File.ReadAllText(path)) })
                {
                    Assert.Equal(("Help", db.createdTime), (loaded.name, loaded.createdTime));
                    Assert.Equal(Names(db.screens.ToArray()), Names(loaded.screens.ToArray()));
                    Assert.Equal("Thrust", loaded.GetScreen("Thrust").GetText("Panel/Title").text);
                    // The URL proves that categories and their screen names were restored, not
                    // only the screen list.
                    Assert.Equal("Rockets/Engines/Thrust", loaded.GetScreenUrl(loaded.GetScreen("Thrust")));
                    Assert.Equal(new[] { "Fuel", "Thrust", "Isp" }, Names(loaded.GetScreens(loaded.GetCategory("Rockets"), true)));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Merge_PatchesAScreenWithoutAssetPath_AndAddsNewScreens()
        {
            var db = new KSPediaDatabase();
            var engines = new KSPediaDatabase.Screen { name = "Engines", assetPath = "assets/engines.prefab", title = "Engines" };
            engines.text.Add(new KSPediaDatabase.ScreenText("Panel/Title", "Engines"));
            engines.text.Add(new KSPediaDatabase.ScreenText("Panel/Body", "Old body"));
            engines.tooltips.Add(new KSPediaDatabase.ScreenText("Panel/Hint", "Old hint"));
            db.screens.Add(engines);

            var patch = new KSPediaDatabase();
            var patched = new KSPediaDatabase.Screen { name = "Engines", title = "Rocket engines" };
            patched.text.Add(new KSPediaDatabase.ScreenText("Panel/Title", "Rocket engines"));
            // Per the assertion below, an empty patch text leaves "Old body" in place.
            patched.text.Add(new KSPediaDatabase.ScreenText("Panel/Body", ""));
            // Panel/New has no counterpart in the original screen, and the assertion shows it is
            // dropped.
            patched.text.Add(new KSPediaDatabase.ScreenText("Panel/New", "Dropped"));
            patched.tooltips.Add(new KSPediaDatabase.ScreenText("Panel/Hint", "New hint"));
            patch.screens.Add(patched);
            patch.screens.Add(new KSPediaDatabase.Screen { name = "Fuel" });

            // The patch's Engines has no asset path, so the original object is kept and changed in
            // place: title, matching texts and the tooltip are replaced. Fuel is new, so it is
            // appended.
            db.Merge(patch);

            Assert.Equal(new[] { "Engines", "Fuel" }, Names(db.screens.ToArray()));
            Assert.Same(engines, db.GetScreen("Engines"));
            Assert.Equal(("Rocket engines", "assets/engines.prefab"), (engines.title, engines.assetPath));
            Assert.Equal(new[] { "Rocket engines", "Old body" }, engines.text.Select(t => t.text));
            Assert.Equal("New hint", engines.GetTooltip("Panel/Hint").text);
        }

        [Fact]
        public void Merge_ReplacesAScreenWithAssetPath_AndMergesCategoryTitlesAndSubcategories()
        {
            var db = Sample();
            var patch = new KSPediaDatabase();
            // The patch's Thrust has an asset path, so it replaces the existing screen object
            // entirely.
            var thrust = new KSPediaDatabase.Screen { name = "Thrust", assetPath = "assets/thrust.prefab" };
            patch.screens.Add(thrust);
            var rockets = patch.AddCategory("Rockets", "Engines");
            rockets.title = "Rocketry";
            rockets.subcategories[0].title = "Motors";
            rockets.subcategories.Add(new KSPediaDatabase.Category("Wings"));
            rockets.screens.Add("Ignored");
            patch.AddCategory("Stations");

            // With true, the patch's categories are merged as well.
            db.Merge(patch, true);

            Assert.Same(thrust, db.GetScreen("Thrust"));
            // The replaced screen moves to the end of the screen list.
            Assert.Equal("Thrust", db.screens.Last().name);
            Assert.Equal("Rocketry", db.GetCategory("Rockets").title);
            // Category titles and new subcategories come from the patch, but its screen names do
            // not: "Ignored" is not added, and Engines keeps Thrust and Isp.
            Assert.Equal(new[] { "Fuel" }, db.GetCategory("Rockets").screens);
            Assert.Equal("Motors", db.GetCategory("Rockets", "Engines").title);
            Assert.Equal(new[] { "Thrust", "Isp" }, db.GetCategory("Rockets", "Engines").screens);
            Assert.NotNull(db.GetCategory("Rockets", "Wings"));
            // A new root from the patch is appended after the existing ones.
            Assert.Equal(new[] { "Rockets", "Planets", "Stations" }, db.GetRootCategoryNames());
        }

        [Fact]
        public void ScreenNextAndPrevious_WalkTheCategoriesDepthFirst()
        {
            var db = Sample();
            // The reading order is depth-first: a category's title screen, its own screens, then
            // each subcategory the same way, then the next root. Stray, in no category, is never
            // visited.
            var order = new[] { "Rockets", "Fuel", "EnginesTitle", "Thrust", "Isp", "Moons" };
            for (int i = 0; i < order.Length - 1; i++)
            {
                Assert.Equal(order[i + 1], db.GetScreenNext(db.GetScreen(order[i])).name);
            }

            // There is no screen after the last one, so the result is null; the same holds before
            // the first.
            Assert.Null(db.GetScreenNext(db.GetScreen("Moons")));
            Assert.Equal("Isp", db.GetScreenPrevious(db.GetScreen("Moons")).name);
            Assert.Equal("Thrust", db.GetScreenPrevious(db.GetScreen("Isp")).name);
            Assert.Equal("EnginesTitle", db.GetScreenPrevious(db.GetScreen("Thrust")).name);
            Assert.Equal("Fuel", db.GetScreenPrevious(db.GetScreen("EnginesTitle")).name);
            Assert.Equal("Rockets", db.GetScreenPrevious(db.GetScreen("Fuel")).name);
            Assert.Null(db.GetScreenPrevious(db.GetScreen("Rockets")));

            var rockets = db.GetCategory("Rockets");
            var engines = db.GetCategory("Rockets", "Engines");
            var planets = db.GetCategory("Planets");
            // A root's range covers its subcategories, from its title screen Rockets to Isp in
            // Engines.
            Assert.Equal(("Rockets", "Isp"), (db.GetScreenFirst(rockets).name, db.GetScreenLast(rockets).name));
            // Category walking is depth-first too: Rockets, Engines, Planets, then null.
            Assert.Equal(new object[] { engines, planets, null }, new object[] { db.GetCategoryNext(rockets), db.GetCategoryNext(engines), db.GetCategoryNext(planets) });
            Assert.Equal(new object[] { engines, rockets, null }, new object[] { db.GetCategoryPrevious(planets), db.GetCategoryPrevious(engines), db.GetCategoryPrevious(rockets) });

            // A root without screens of its own, whose later subcategory has screens.
            db.screens.AddRange(new[] { new KSPediaDatabase.Screen { name = "Hab" }, new KSPediaDatabase.Screen { name = "Port" } });
            // Stations has no title screen and no screens of its own. Next from Moons must skip it
            // and land in the Modules subcategory, and Previous from Hab must skip it going back.
            db.AddCategory("Stations", "Modules");
            db.GetCategory("Stations", "Modules").screens.Add("Hab");
            db.AddCategory("Stations", "Docking").screens.Add("Port");
            Assert.Equal("Hab", db.GetScreenNext(db.GetScreen("Moons")).name);
            Assert.Equal("Moons", db.GetScreenPrevious(db.GetScreen("Hab")).name);
        }

        [Fact]
        public void ScreenUpAndUrl_FollowTheCategoryTitles()
        {
            var db = Sample();
            // Up leads to the enclosing category's title screen. A subcategory's title screen goes
            // up to its root's title screen.
            Assert.Equal("EnginesTitle", db.GetScreenUp(db.GetScreen("Thrust")).name);
            Assert.Equal("Rockets", db.GetScreenUp(db.GetScreen("EnginesTitle")).name);
            Assert.Equal("Rockets", db.GetScreenUp(db.GetScreen("Fuel")).name);
            Assert.Null(db.GetScreenUp(db.GetScreen("Rockets")));
            // A root title screen has nothing above it. Planets has no title screen, so Moons has
            // no Up either.
            Assert.Null(db.GetScreenUp(db.GetScreen("Moons")));

            // A title screen's URL is its category path. Any other screen adds its own name after
            // the path.
            Assert.Equal("Rockets", db.GetScreenUrl(db.GetScreen("Rockets")));
            Assert.Equal("Rockets/Fuel", db.GetScreenUrl(db.GetScreen("Fuel")));
            Assert.Equal("Rockets/Engines", db.GetScreenUrl(db.GetScreen("EnginesTitle")));
            Assert.Equal("Rockets/Engines/Thrust", db.GetScreenUrl(db.GetScreen("Thrust")));
        }
    }
}
