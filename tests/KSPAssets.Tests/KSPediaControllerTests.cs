/*
 * Runs the help controller end to end. Start writes two zipped bundles into a temporary game
 * folder, adds the loader and the controller to the host object, asks for definitions and runs
 * frames until nothing is left to do. Each test then shows screens by name and collects every Text
 * and DatabaseTooltip under the controller, keyed by path. From these it checks the merged patch
 * text, switching and hiding screens, link buttons, and a screen whose prefab is in no bundle.
 */
using System.Collections.Generic;
using System.Linq;
using KSPAssets.KSPedia;
using KSPAssets.Loaders;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace KSPAssets.Tests
{
    public class KSPediaControllerTests
    {
        /// <summary>
        /// The Rockets category lists Engines, Thrust and Lost. Lost points to lost.prefab, which
        /// no bundle below holds. Text and tooltip names are paths below the screen's prefab root.
        /// </summary>
        const string CoreDatabase = @"<KSPedia Name=""core"">
  <Categories><Category Name=""Rockets""><Screens><Screen>Engines</Screen><Screen>Thrust</Screen><Screen>Lost</Screen></Screens></Category></Categories>
  <Screens>
    <Screen Name=""Engines""><AssetPath>assets/help/engines.prefab</AssetPath>
      <Text><Text Name=""Panel/Title""><Text>Engines</Text></Text><Text Name=""Panel/Body""><Text>Fuel in, thrust out</Text></Text></Text>
      <Tooltips><Tooltip Name=""Panel/Hint""><Text>More thrust, more fuel</Text></Tooltip></Tooltips></Screen>
    <Screen Name=""Thrust""><AssetPath>assets/help/thrust.prefab</AssetPath>
      <Text><Text Name=""Title""><Text>Thrust</Text></Text></Text></Screen>
    <Screen Name=""Lost""><AssetPath>assets/help/lost.prefab</AssetPath></Screen>
  </Screens>
</KSPedia>";

        /// <summary>
        /// The patch's Engines screen has no AssetPath and carries only a new Panel/Title. Tests
        /// expect Body and Hint to keep their core values, so the patch changes matching entries
        /// rather than replacing the screen.
        /// </summary>
        const string PatchDatabase = @"<KSPedia Name=""patch"">
  <Screens><Screen Name=""Engines""><Text><Text Name=""Panel/Title""><Text>Rocket engines</Text></Text></Text></Screen></Screens>
</KSPedia>";

        /// <summary>
        /// Each line names a child path and a component type, with a field setting. The placeholder
        /// texts differ from the database's, so the assertions show that the database values
        /// replaced them. The link button's linkUrl names the Thrust screen.
        /// </summary>
        const string EnginesPrefab = @"Panel/Title UnityEngine.UI.Text text=(title)
Panel/Body UnityEngine.UI.Text text=(body)
Panel/Hint KSPAssets.KSPedia.DatabaseTooltip text=(hint)
Panel/Next KSPAssets.KSPedia.DatabaseLinkButton linkUrl=Thrust";

        /// <summary>
        /// A core help pack with the Engines and Thrust screens in Squad, and a mod's pack patching
        /// the Engines title; the controller's database is compiled once this returns.
        /// </summary>
        static KSPediaController Start(GameFolder game)
        {
            // The Squad bundle holds the core database and the Engines and Thrust prefabs.
            // lost.prefab is neither listed nor written.
            game.Bundle("Squad/help.ksp", GameFolder.Definition("help", new string[0],
                    ("assets/help/core_kspedia.xml", "core_kspedia", "TextAsset"),
                    ("assets/help/engines.prefab", "engines", "GameObject"),
                    ("assets/help/thrust.prefab", "thrust", "GameObject")),
                ("assets/help/core_kspedia.xml", CoreDatabase), ("assets/help/engines.prefab", EnginesPrefab), ("assets/help/thrust.prefab", "Title UnityEngine.UI.Text"));
            // The patch pack sits in a separate Mod folder, so the merge must gather databases
            // from more than one folder.
            game.Bundle("Mod/patch.ksp", GameFolder.Definition("patch", new string[0], ("assets/patch/patch_kspedia.xml", "patch_kspedia", "TextAsset")),
                ("assets/patch/patch_kspedia.xml", PatchDatabase));
            game.Host.AddComponent<AssetLoader>();
            var controller = game.Host.AddComponent<KSPediaController>();
            // Loading finishes over several frames, so RunUntilIdle must follow before the
            // controller is used.
            AssetLoader.Instance.LoadDefinitions();
            GameFolder.RunUntilIdle();
            return controller;
        }

        /// <summary>
        /// ShowScreen returns true for a screen the database knows, but the prefab appears only
        /// after the following frames run.
        /// </summary>
        static KSPediaController Show(KSPediaController controller, string name)
        {
            Assert.True(controller.ShowScreen(name));
            GameFolder.RunUntilIdle();
            return controller;
        }

        /// <summary>
        /// The texts and tooltips below the controller, by path from it: the shown screen's.
        /// </summary>
        static Dictionary<string, string> Shown(KSPediaController controller)
        {
            // Includes inactive objects, and keys each entry by its path from the controller, such
            // as "engines/Panel/Title", where "engines" is the shown prefab's root. Two components
            // on one path would make ToDictionary throw.
            return controller.GetComponentsInChildren<Text>(true).Select(t => (t.transform, t.text))
                .Concat(controller.GetComponentsInChildren<DatabaseTooltip>(true).Select(t => (t.transform, t.text)))
                .ToDictionary(t => KSPediaDatabase.Screen.GetComponentURL(controller.transform, t.transform), t => t.text);
        }

        [Fact]
        public void Start_MergesEveryKSPediaPackIntoOneDatabase()
        {
            using (var game = new GameFolder())
            {
                var shown = Shown(Show(Start(game), "Engines"));

                // The title comes from the patch pack and the body from the core pack, which
                // together show that both databases were merged.
                Assert.Equal("Rocket engines", shown["engines/Panel/Title"]);
                Assert.Equal("Fuel in, thrust out", shown["engines/Panel/Body"]);
            }
        }

        [Fact]
        public void ShowScreen_FillsTheScreenFromTheDatabase_UnderTheController_AndHideScreenRemovesIt()
        {
            using (var game = new GameFolder())
            {
                var controller = Start(game);
                // An unknown screen name returns false, and nothing is shown.
                Assert.False(controller.ShowScreen("Nope"));
                Show(controller, "Engines");

                Assert.Equal(new Dictionary<string, string>
                {
                    ["engines/Panel/Title"] = "Rocket engines",
                    ["engines/Panel/Body"] = "Fuel in, thrust out",
                    ["engines/Panel/Hint"] = "More thrust, more fuel",
                }, Shown(controller));
                // Title sits under Panel under the prefab root, so two parents up is the screen
                // object, which must hang directly under the controller.
                var engines = controller.GetComponentsInChildren<Text>(true)[0].transform.parent.parent;
                Assert.Same(controller.transform, engines.parent);
                Show(controller, "Thrust");
                // Unity reports a destroyed object as equal to null, so showing Thrust must have
                // destroyed the Engines screen.
                Assert.True(engines == null);
                Assert.Equal(new Dictionary<string, string> { ["thrust/Title"] = "Thrust" }, Shown(controller));

                controller.HideScreen();
                Assert.Empty(Shown(controller));
            }
        }

        [Fact]
        public void ClickingALinkButton_ShowsTheScreenItsLinkUrlNames()
        {
            using (var game = new GameFolder())
            {
                var controller = Show(Start(game), "Engines");

                // Clicks the button on Panel/Next, whose linkUrl is Thrust.
                controller.GetComponentsInChildren<DatabaseLinkButton>(true).Single().GetComponent<Button>().onClick.Invoke();
                GameFolder.RunUntilIdle();

                // Only Thrust's text remains, so the link replaced the Engines screen rather than
                // adding to it.
                Assert.Equal(new[] { "thrust/Title" }, Shown(controller).Keys);
            }
        }

        [Fact]
        public void ShowScreen_WhoseAssetIsInNoBundle_ShowsNothing_AndLaterScreensStillShow()
        {
            using (var game = new GameFolder())
            {
                // Lost is in the database, so ShowScreen still returns true, but with no prefab to
                // load nothing appears.
                var controller = Show(Start(game), "Lost");
                Assert.Empty(Shown(controller));

                // A failed load must not block the next screen.
                Show(controller, "Thrust");
                Assert.Equal(new[] { "thrust/Title" }, Shown(controller).Keys);
            }
        }
    }
}
