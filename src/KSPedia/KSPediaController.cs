using System.Collections;
using System.Collections.Generic;
using KSPAssets.Loaders;
using UnityEngine;
using UnityEngine.UI;

namespace KSPAssets.KSPedia
{
    public class KSPediaController : MonoBehaviour
    {
        [System.Serializable]
        protected class BundleWrapper
        {
            public BundleWrapper(string name, string url)
            {
                this.name = name;
                this.url = url;
            }

            public string name;
            public string url;
            public AssetBundle bundle;
        }


        AssetLoader.Loader loader;
        protected List<BundleWrapper> bundles;

        protected KSPediaDatabase db;
        protected GameObject loadedScreen;

        Coroutine loadScreenRoutine;

        public static KSPediaController Instance { get; private set; }


        private void Awake()
        {
            // Only the first controller registers; a later one removes just this component and
            // leaves Instance pointing at the first.
            if (KSPediaController.Instance != null)
            {
                Debug.LogError("KSPediaController: Instance already exists - destroying second", gameObject);
                Destroy(this);
                return;
            }

            KSPediaController.Instance = this;
        }


        IEnumerator Start()
        {
            // Runs before the asset wait, so overrides cannot use the database here.
            OnStart();

            while (!AssetLoader.Ready)
            {
                yield return null;
            }

            // Rebuilt on every Start, so databases are merged into an empty database each time.
            db = new KSPediaDatabase();

            bundles = new List<BundleWrapper>();

            // Load & compile the databases in the scene bundles
            yield return StartCoroutine(CompileDatabase());

            OnDatabaseReady();
        }


        /// <summary>
        /// A rejected duplicate also reaches here, and leaves Instance to the controller that
        /// registered it.
        /// </summary>
        private void OnDestroy()
        {
            HideScreen();
            if (KSPediaController.Instance == this)
                KSPediaController.Instance = null;
        }


        IEnumerator CompileDatabase()
        {
            Debug.Log("KSPediaController: Compiling KSPedia databases");


            // Find all the database TextAssets
            List<AssetDefinition> definitions = new List<AssetDefinition>();

            for (int i = 0; i < AssetLoader.AssetDefinitions.Count; i++)
            {
                var def = AssetLoader.AssetDefinitions[i];

                // All KSPedia database packs end in _kspedia
                if (def.type == "TextAsset" && def.name.EndsWith("_kspedia"))
                    definitions.Add(def);
            }

            // Now traverse the list and load each one

            Debug.Log($"KSPediaController: Compiling {definitions.Count} KSPedia databases");

            // With no packs the routine ends at once and OnDatabaseReady is still called on an
            // empty database.
            if (definitions.Count > 0)
            {
                AssetLoader.LoadAssets(OnAssetsLoaded, definitions.ToArray());
            }
            else
            {
                yield break;
            }

            // Cleared after the load request, so a loader set before this point would be discarded
            // and the wait below would never end.
            loader = null;

            // CompileDatabase and LoadScreen share this field as their completion signal, so a
            // screen requested before compilation ends can overwrite or clear what the other is
            // waiting on.
            while (loader == null)
                yield return null;

            // The loaderwill contain all the database text assets, which we need
            // To load as XML and merge them into a single database
            for (int i = 0; i < loader.definitions.Length; i++)
            {
                AssetDefinition def = loader.definitions[i];

                // Failed or non-text results are skipped so that one bad pack does not stop the
                // rest from merging.
                if (loader.objects[i] == null)
                    continue;

                TextAsset dbasset = loader.objects[i] as TextAsset;

                if (dbasset == null)
                    continue;

                Debug.Log("KSPediaController: Merging " + def.name + " database");

                var xdb = KSPediaDatabase.CreateFromText(dbasset.text);
                // Packs merge in definition order into one database.
                db.Merge(xdb, false);
            }

            Debug.Log("KSPediaController: Completed compiling databases");

            loader = null;
        }


        #region BundleLoading

        private void OnAssetsLoaded(AssetLoader.Loader loader)
        {
            this.loader = loader;
        }
        #endregion

        #region ScreenManagement

        public bool ShowScreen(string name)
        {
            // db is created only after AssetLoader is ready in Start, so calling this earlier
            // throws on a null db.
            KSPediaDatabase.Screen screen = db.GetScreen(name);

            if (screen == null)
            {
                return false;
            }

            // Only one screen load runs at a time; a request made while another is loading returns
            // false rather than queueing.
            if (loadScreenRoutine == null)
            {
                loadScreenRoutine = StartCoroutine(LoadScreen(screen));

                return true;
            }

            return false;
        }

        IEnumerator LoadScreen(KSPediaDatabase.Screen dbScreen)
        {
            Debug.Log("KSPediaController: Loading screen " + dbScreen.name);


            AssetDefinition def = AssetLoader.GetAssetDefinitionWithPath(dbScreen.assetPath);

            if (def == null)
            {
                Debug.LogError("KSPediaController: Cannot find asset definition with path '" + dbScreen.assetPath + "' for screen '" + dbScreen.name);
                // Every exit path must clear the routine handle, otherwise ShowScreen would refuse
                // all later requests. This one waits a frame first, since ShowScreen stores the
                // handle only once the routine has reached its first yield.
                yield return null;
                loadScreenRoutine = null;
                yield break;
            }

            // Must be cleared before the request so a loader left from an earlier load is not
            // mistaken for this one's result.
            loader = null;
            bool status = AssetLoader.LoadAssets(OnScreenLoaded, def);

            if (!status)
            {
                Debug.LogError("KSPediaController: Asset load request invalid");
                loadScreenRoutine = null;
                yield break;
            }

            while (loader == null)
                yield return null;

            // Only one definition is requested, so the result is at index 0; a null entry means
            // the load itself failed.
            if (loader.objects[0] == null)
            {
                Debug.LogError("KSPediaController: Asset load failed");
                loadScreenRoutine = null;
                yield break;
            }

            GameObject loadedAsset = loader.objects[0] as GameObject;

            if (loadedAsset == null)
            {
                Debug.LogError("KSPediaController: GameObject cast failed");
                loadScreenRoutine = null;
                yield break;
            }

            InstantiateScreen(loadedAsset, dbScreen);

            loadScreenRoutine = null;
        }

        #endregion

        #region ScreenLoading

        private void OnScreenLoaded(AssetLoader.Loader loader)
        {
            this.loader = loader;
        }

        #endregion

        #region ScreenCompilation

        /// <summary>
        /// Any previous screen is destroyed before the new one spawns, so at most one screen exists
        /// at a time.
        /// </summary>
        GameObject InstantiateScreen(GameObject prefab, KSPediaDatabase.Screen dbScreen)
        {
            // If we were previously showing a database entry, immediately get rid of it
            if (loadedScreen != null)
                DestroyImmediate(loadedScreen);

            // Spawn the instance from the prefab
            loadedScreen = Instantiate<GameObject>(prefab);

            // Call function to post-process the instance, such as setting up its parent
            OnInstantiateScreenPrefab(loadedScreen);

            // Take the database input, search for the URIs in the asset and populate them
            OnCompileScreen(loadedScreen, dbScreen);

            // Do whatever kind of extra work we need before we reveal this to the user,
            // such as adding physics, animation, etc.
            OnShowScreen(dbScreen);

            return loadedScreen;
        }

        #endregion


        #region SampleUIImplemenation

        protected virtual void OnStart() { }

        protected virtual void OnDatabaseReady() { }

        protected virtual void OnShowScreen(KSPediaDatabase.Screen dbScreen) { }


        /// <summary>
        /// worldPositionStays is false, so the prefab keeps its local layout under this transform
        /// instead of its world position.
        /// </summary>
        protected virtual void OnInstantiateScreenPrefab(GameObject go)
        {
            go.transform.SetParent(this.transform, false);
        }

        /// <summary>
        /// Both passes run on the new instance before OnShowScreen reveals it.
        /// </summary>
        protected virtual void OnCompileScreen(GameObject go, KSPediaDatabase.Screen dbScreen)
        {
            OnCompileText(go, dbScreen);
            OnCompileTooltips(go, dbScreen);
        }

        protected virtual void OnCompileText(GameObject go, KSPediaDatabase.Screen dbScreen)
        {
            // Passing true includes inactive children, so hidden text is filled as well.
            Text[] texts = go.GetComponentsInChildren<Text>(true);

            for (int i = 0; i < texts.Length; i++)
            {
                string URL = KSPediaDatabase.Screen.GetComponentURL(go.transform, texts[i].transform);
                var dbText = dbScreen.GetText(URL);

                // Text with no database entry keeps the prefab's own text.
                if (dbText != null)
                {
                    texts[i].text = dbText.text;
                }
            }
        }

        protected virtual void OnCompileTooltips(GameObject go, KSPediaDatabase.Screen dbScreen)
        {
            // Inactive tooltip objects are included too.
            DatabaseTooltip[] tooltips = go.GetComponentsInChildren<DatabaseTooltip>(true);

            for (int i = 0; i < tooltips.Length; i++)
            {
                string URL = KSPediaDatabase.Screen.GetComponentURL(go.transform, tooltips[i].transform);
                var dbTooltip = dbScreen.GetTooltip(URL);

                if (dbTooltip != null)
                {
                    tooltips[i].text = dbTooltip.text;
                }
            }
        }

        /// <summary>
        /// Safe to call when nothing is shown; OnHideScreen still runs every time.
        /// </summary>
        public void HideScreen()
        {
            // If we were previously showing a database entry, immediately get rid of it
            if (loadedScreen != null)
                DestroyImmediate(loadedScreen);


            OnHideScreen();
        }

        protected virtual void OnHideScreen() { }

        #endregion
    }
}
