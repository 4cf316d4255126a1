/*
 * Finds asset bundle files under the game folder, reads the XML definition packed inside each, and
 * later opens the bundles again on request to pull out single assets. The scan takes the core
 * subfolder first and then the rest. It links each bundle's dependencies by urlName, sorts the
 * bundles, flattens all assets into one list and only then sets ready. LoadAssets queues requests,
 * and a single coroutine serves them in order. It opens dependency bundles before an asset's own
 * bundle, reuses bundles that are already open, and unloads them all when the queue empties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KSPAssets.Loaders
{
    public class AssetLoader : MonoBehaviour
    {
        public static AssetLoader Instance { get; private set; }

        /// <summary>
        /// These getters dereference Instance, so reading them before any AssetLoader has run Awake
        /// throws NullReferenceException.
        /// </summary>
        public static List<BundleDefinition> BundleDefinitions { get { return Instance.bundleDefinitions; } }
        public static List<AssetDefinition> AssetDefinitions { get { return Instance.assetDefinitions; } }

        public static bool Ready { get { return Instance.ready; } }
        public static List<AssetBundle> LoadedBundles { get { return Instance.loadedBundles; } }
        public static List<string> AssetBlacklist { get { return Instance.assetBlacklist; } }

        /// <summary>
        /// This folder name is joined to ApplicationRootPath; both scans, and the bundle naming in
        /// CompileBundleDefinitions, measure paths from it.
        /// </summary>
        [SerializeField]
        protected string assetDirectory = "GameData";

        /// <summary>
        /// Bundle files in this subfolder of assetDirectory are placed ahead of all others in the
        /// scan.
        /// </summary>
        protected string coreDirectory = "Squad";

        [SerializeField]
        protected string assetExtension = "ksp";

        /// <summary>
        /// A packed asset whose name ends with this suffix is read as the bundle's XML definition.
        /// </summary>
        [SerializeField]
        protected string assetDefinitionSuffix = "_bundle.xml";

        /// <summary>
        /// When true, Start begins the scan as soon as the component starts.
        /// </summary>
        [SerializeField]
        protected bool loadAtStart = false;

        [SerializeField]
        List<BundleDefinition> bundleDefinitions = new List<BundleDefinition>();

        List<AssetDefinition> assetDefinitions = new List<AssetDefinition>();

        [SerializeField]
        List<AssetBundle> loadedBundles = new List<AssetBundle>();

        /// <summary>
        /// Holds bare file names such as "parts.ksp" and compares them with each file's name
        /// without its folder, so a listed name is skipped wherever it lies.
        /// </summary>
        List<string> assetBlacklist = new List<string>();

        protected bool ready = false;

        /// <summary>
        /// Non-null while LoaderRoutine runs, so LoadAssets starts at most one routine at a time.
        /// </summary>
        Coroutine loaderRoutine = null;
        /// <summary>
        /// Holds the requests waiting for LoaderRoutine, served first in, first out.
        /// </summary>
        List<Loader> loaderQueue = new List<Loader>();

        #region MonoBehaviour Methods

        void Awake()
        {
            if (Instance != null)
            {
                Debug.Log("AssetLoader: Instance already exists. Destroying potential usurper", gameObject);
                // Destroy(this) removes only this component; the GameObject and the existing
                // Instance stay.
                Destroy(this);
                return;
            }

            Instance = this;
        }

        void Start()
        {
            if (loadAtStart)
            {
                LoadDefinitions();
            }
        }

        #endregion
        #region Load Methods

        public void LoadDefinitions()
        {
            Debug.Log("AssetLoader: Loading bundle definitions");
            // Returns at once; Ready turning true shows that loading has finished.
            StartCoroutine(LoadDefinitionsAsync());
        }

        public IEnumerator LoadDefinitionsAsync()
        {
            Debug.Log("AssetLoader: Loading bundle definitions");
            // Starting with a fresh list and ready = false keeps Ready false for the whole scan,
            // so waiters such as CodeAssetLoader don't read half-filled lists.
            this.bundleDefinitions = new List<BundleDefinition>();
            this.ready = false;


            // With the default fields this is root/GameData/Squad; GetFiles throws
            // DirectoryNotFoundException if the folder is missing.
            var coreDir = new DirectoryInfo(Path.Combine(CreateApplicationPath(assetDirectory), coreDirectory));
            var assetDir = new DirectoryInfo(CreateApplicationPath(assetDirectory));

            var coreFiles = coreDir.GetFiles("*." + this.assetExtension, SearchOption.AllDirectories);

            var files = new List<FileInfo>(coreFiles
                .Where(f => !this.assetBlacklist.Contains(Path.GetFileName(f.FullName))));
            // This recursive scan also reaches the core subfolder, which is why the loop below
            // compares each file against coreFiles.
            var assetFiles = assetDir.GetFiles("*." + this.assetExtension, SearchOption.AllDirectories);
            for (int i = 0; i < assetFiles.Length; ++i)
            {
                bool alreadyAdded = false;
                string path = assetFiles[i].FullName;
                if (this.assetBlacklist.Contains(Path.GetFileName(path)))
                {
                    continue;
                }

                // A file already taken from the core folder is skipped, so it is not added twice.
                for (int j = 0; j < coreFiles.Length; ++j)
                {
                    if (coreFiles[j].FullName == path)
                    {
                        alreadyAdded = true;
                        break;
                    }
                }

                if (!alreadyAdded)
                {
                    files.Add(assetFiles[i]);
                }
            }

            for (int i = 0; i < files.Count; ++i )
            {
                FileInfo assetFile = files[i];
                BundleDefinition bundleDefinition = null;
                using (var www = new WWW("file://" + assetFile.FullName))
                {
                    yield return www;

                    if (!string.IsNullOrEmpty(www.error))
                    {
                        Debug.LogError("AssetLoader - WWW error: " + www.error);
                        // Continuing inside the using still disposes www; the file ends up with no
                        // definition and is left out.
                        continue;
                    }

                    AssetBundle bundle = www.assetBundle;
                    if (bundle == null)
                    {
                        Debug.LogError("AssetLoader: Bundle is null");
                        continue;
                    }

                    Debug.Log("AssetLoader: Loaded bundle '" + assetFile.FullName + "'");

                    var assetNames = bundle.GetAllAssetNames();

                    foreach (var assetName in assetNames)
                    {
                        // The first suffix-matching asset that parses wins; if parsing returns
                        // null, the search moves on to the next match.
                        if (assetName.EndsWith(this.assetDefinitionSuffix))
                        {
                            AssetBundleRequest definitionRequest = bundle.LoadAssetAsync<TextAsset>(assetName);
                            yield return definitionRequest;

                            var definition = BundleDefinition.CreateFromText((definitionRequest.asset as TextAsset).text);

                            if (definition != null)
                            {
                                bundleDefinition = definition;
                                break;
                            }
                        }
                    }

                    // Unload(true) frees the bundle and anything loaded from it; only the parsed
                    // definition survives, and LoaderRoutine opens the file again later.
                    bundle.Unload(true);
                }

                if (bundleDefinition != null)
                {
                    // path is XmlIgnore, so it is set from the file here; only bundles with a
                    // parsed definition join bundleDefinitions.
                    bundleDefinition.path = assetFile.FullName;
                    bundleDefinitions.Add(bundleDefinition);
                }
                else
                {
                    bundleDefinition = new BundleDefinition();
                    bundleDefinition.name = assetFile.Name;
                    bundleDefinition.path = assetFile.FullName;
                }
            }
            

            // The order matters: linking fills the dependencyBundles that the sort compares, and
            // the flat asset list is built after sorting so that it follows the sorted bundle
            // order.
            this.CompileBundleDefinitions();
            this.OrderBundleDependencies();
            this.OrderBundleDependencies();
            this.CreateAssetDefinitionList();

            Debug.Log("AssetLoader: Finished loading. " + bundleDefinitions.Count + " bundle definitions loaded.");

            // Ready is set only after every list has been rebuilt.
            this.ready = true;
        }

        /// <summary>
        /// Renames every definition from its file path relative to assetDirectory, which overrides
        /// the Name attribute. It also links each asset back to its bundle and resolves the
        /// dependency names.
        /// </summary>
        void CompileBundleDefinitions()
        {
            int applicationPathLength = new DirectoryInfo(CreateApplicationPath(assetDirectory)).FullName.Length + 1;
            int assetExtensionLength = this.assetExtension.Length + 1;
            for (int i = 0; i < bundleDefinitions.Count; ++i)
            {
                var def = bundleDefinitions[i];
                // Take root "C:/Game/GameData" (16 characters, plus 1 for the separator gives 17)
                // and path "C:/Game/GameData/Squad/parts.ksp" (32 characters): Substring(17, 32 -
                // 4 - 17 = 11) gives "Squad/parts", and any Windows backslashes become forward
                // slashes.
                def.name = def.path.Substring(applicationPathLength, def.path.Length - assetExtensionLength - applicationPathLength).Replace('\\', '/');

                for (int j = 0; j < def.assets.Count; ++j)
                {
                    def.assets[j].bundle = def;
                }

                def.dependenciesFound = true;
                // Each name is matched against the urlName of the other definitions, and the first
                // match wins; an unmatched name clears dependenciesFound, but the remaining names
                // are still resolved.
                for (int j = 0; j < def.dependencyNames.Count; ++j)
                {
                    string dependencyName = def.dependencyNames[j];
                    BundleDefinition dependency = null;
                    for (int k = 0; k < bundleDefinitions.Count; ++k)
                    {
                        if (i == k)
                        {
                            continue;
                        }

                        if (bundleDefinitions[k].urlName == dependencyName)
                        {
                            dependency = bundleDefinitions[k];
                            break;
                        }
                    }

                    if (dependency == null)
                    {
                        def.dependenciesFound = false;
                    }
                    else
                    {
                        def.dependencyBundles.Add(dependency);
                    }
                }
            }
        }

        void OrderBundleDependencies()
        {
            // If b lists a as a direct dependency, a sorts first; if a lists b, b sorts first; any
            // other pair compares equal.
            bundleDefinitions.Sort((a, b) =>
            {
                if (b.dependencyBundles.Contains(a))
                {
                    return -1;
                }

                if (a.dependencyBundles.Contains(b))
                {
                    return 1;
                }

                return 0;
            });
        }

        void CreateAssetDefinitionList()
        {
            // The list is replaced, not cleared, so a list handed out earlier keeps its old
            // contents.
            assetDefinitions = new List<AssetDefinition>();
            for (int i = 0; i < bundleDefinitions.Count; ++i)
            {
                BundleDefinition bd = bundleDefinitions[i];
                for (int j = 0; j < bd.assets.Count; ++j)
                {
                    assetDefinitions.Add(bd.assets[j]);
                }
            }
        }

        #endregion
        #region Public Find Methods

        /// <summary>
        /// Matches the path-derived name set in CompileBundleDefinitions (for example
        /// "Squad/parts"), not urlName; a miss logs an error and returns null.
        /// </summary>
        public static BundleDefinition GetBundleDefinition(string bundleName)
        {
            for (int i = 0; i < Instance.bundleDefinitions.Count; ++i)
            {
                if (Instance.bundleDefinitions[i].name == bundleName)
                {
                    return Instance.bundleDefinitions[i];
                }
            }

            Debug.LogError("AssetLoader: Cannot find bundle definition with name '" + bundleName + "'");
            return null;
        }

        public static AssetDefinition GetAssetDefinitionWithName(string bundleName, string assetName)
        {
            // A missing bundle has already been logged here, and the overload below returns null
            // for it without logging again.
            return GetAssetDefinitionWithName(GetBundleDefinition(bundleName), assetName);
        }

        public static AssetDefinition GetAssetDefinitionWithName(BundleDefinition bundleDefinition, string assetName)
        {
            if (bundleDefinition == null)
            {
                return null;
            }

            var def = bundleDefinition.GetAssetWithName(assetName);
            if (def == null)
            {
                Debug.LogError("AssetLoader: Cannot find asset with name '"
                    + assetName + "' in bundle '" + bundleDefinition.name + "'");
                return null;
            }

            return def;
        }

        /// <summary>
        /// Walks the bundles from last to first, so when several bundles hold the same path, the
        /// one latest in the sorted order wins; the comparison is exact, unlike the per-bundle
        /// overload, which lowercases its argument.
        /// </summary>
        public static AssetDefinition GetAssetDefinitionWithPath(string assetPath)
        {
            for (int i = Instance.bundleDefinitions.Count - 1; i >= 0; --i)
            {
                BundleDefinition def = Instance.bundleDefinitions[i];

                for (int j = 0; j < def.assets.Count; ++j)
                {
                    if (def.assets[j].path == assetPath)
                    {
                        return def.assets[j];
                    }
                }
            }
            return null;
        }

        public static AssetDefinition GetAssetDefinitionWithPath(string bundleName, string assetPath)
        {
            return GetAssetDefinitionWithPath(GetBundleDefinition(bundleName), assetPath);
        }

        public static AssetDefinition GetAssetDefinitionWithPath(BundleDefinition bundleDefinition, string assetPath)
        {
            if (bundleDefinition == null)
            {
                return null;
            }

            var def = bundleDefinition.GetAssetWithPath(assetPath);
            if (def == null)
            {
                Debug.LogError("AssetLoader: Cannot find asset with path '"
                    + assetPath + "' in bundle '" + bundleDefinition.name + "'");
                return null;
            }

            return def;
        }

        /// <summary>
        /// Uses the same last-to-first order as the path search, so a later bundle's asset shadows
        /// an earlier one with the same url.
        /// </summary>
        public static AssetDefinition GetAssetDefinitionWithUrl(string assetUrl)
        {
            for (int i= Instance.bundleDefinitions.Count - 1; i >= 0; --i)
            {
                BundleDefinition def = Instance.bundleDefinitions[i];

                for (int j = 0; j < def.assets.Count; ++j)
                {
                    if (def.assets[j].url == assetUrl)
                    {
                        return def.assets[j];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Also requires the type attribute to equal typeof(T).Name, for example "Texture2D" for T
        /// = Texture2D, so assets of other types with the same url are passed over.
        /// </summary>
        public static AssetDefinition GetAssetDefinitionWithUrl<T>(string assetUrl)
        {
            var type = typeof(T).Name;
            for (int i = Instance.bundleDefinitions.Count - 1; i >= 0; --i)
            {
                BundleDefinition def = Instance.bundleDefinitions[i];

                for (int j = 0; j < def.assets.Count; ++j)
                {
                    if (def.assets[j].url == assetUrl
                        && def.assets[j].type == type)
                    {
                        return def.assets[j];
                    }
                }
            }
            return null;
        }

        public static AssetDefinition GetAssetDefinitionWithUrl(string bundleName, string assetUrl)
        {
            return GetAssetDefinitionWithUrl(GetBundleDefinition(bundleName), assetUrl);
        }

        public static AssetDefinition GetAssetDefinitionWithUrl(BundleDefinition bundleDefinition, string assetUrl)
        {
            if (bundleDefinition == null)
            {
                return null;
            }

            var def = bundleDefinition.GetAssetWithUrl(assetUrl);
            if (def == null)
            {
                Debug.LogError("AssetLoader: Cannot find asset with url '"
                    + assetUrl + "' in bundle '" + bundleDefinition.name + "'");
                return null;
            }

            return def;
        }

        /// <summary>
        /// A null bundle, as returned for an unknown name, yields an empty array.
        /// </summary>
        public static AssetDefinition[] GetAssetDefinitionsWithType(BundleDefinition bundle, string typeName)
        {
            List<AssetDefinition> results = new List<AssetDefinition>();

            if (bundle != null)
            {
                for (int j = 0; j < bundle.assets.Count; ++j)
                {
                    AssetDefinition def = bundle.assets[j];
                    if (def.type == typeName)
                    {
                        results.Add(def);
                    }
                }
            }

            return results.ToArray();
        }

        public static AssetDefinition[] GetAssetDefinitionsWithType(string bundleName, string typeName)
        {
            return GetAssetDefinitionsWithType(GetBundleDefinition(bundleName), typeName);
        }

        /// <summary>
        /// Gathers the matches from every bundle in sorted order; finding none gives an empty
        /// array.
        /// </summary>
        public static AssetDefinition[] GetAssetDefinitionsWithType(string typeName)
        {
            List<AssetDefinition> results = new List<AssetDefinition>();
            for (int i = 0; i < Instance.bundleDefinitions.Count; ++i)
            {
                results.AddRange(GetAssetDefinitionsWithType(Instance.bundleDefinitions[i], typeName));
            }

            return results.ToArray();
        }

        public static AssetDefinition[] GetAssetDefinitionsWithType(string bundleName, Type type)
        {
            return GetAssetDefinitionsWithType(bundleName, type.Name);
        }

        public static AssetDefinition[] GetAssetDefinitionsWithType(Type type)
        {
            return GetAssetDefinitionsWithType(type.Name);
        }

        #endregion
        #region Loading Assets

        /// <summary>
        /// Returns false and queues nothing when the callback is null or the list is null or empty;
        /// otherwise the queued request is served by the coroutine, which calls onFinished with the
        /// loaded objects.
        /// </summary>
        public static bool LoadAssets(Action<Loader> onFinished, params AssetDefinition[] assetDefinitions)
        {
            if (onFinished == null || assetDefinitions == null || assetDefinitions.Length == 0)
            {
                return false;
            }

            Instance.loaderQueue.Add(new Loader(onFinished, assetDefinitions));

            if (Instance.loaderRoutine == null)
            {
                // The running routine picks up later queue entries itself, so a second routine
                // starts only when none is running.
                Instance.loaderRoutine = Instance.StartCoroutine(Instance.LoaderRoutine());
            }

            return true;
        }

        IEnumerator LoaderRoutine()
        {
            // The queue is checked again after each request, so requests added during a load are
            // served in the same run.
            while (this.loaderQueue.Count > 0)
            {
                Loader loader = this.loaderQueue[0];
                this.loaderQueue.RemoveAt(0);
                
                for (int i = 0; i < loader.definitions.Length; ++i)
                {
                    AssetDefinition asset = loader.definitions[i];
                    // Only CompileBundleDefinitions sets asset.bundle, so the definitions passed
                    // in must come from the loaded lists.
                    BundleDefinition bundleDef = asset.bundle;

                    // Load dependencies first
                    if (bundleDef.dependencyBundles.Count > 0)
                    {
                        // Counts the dependencies that are still unavailable; one that is already
                        // open, found by an AssetBundle.name equal to its urlName, counts as done
                        // without being reloaded.
                        int depsToLoad = bundleDef.dependencyBundles.Count;
                        for (int j = 0; j < bundleDef.dependencyBundles.Count; ++j)
                        {
                            BundleDefinition depDef = bundleDef.dependencyBundles[j];

                            if (this.loadedBundles.FirstOrDefault(b => b.name == depDef.urlName) != null)
                            {
                                depsToLoad--;
                                continue;
                            }

                            using (var www = new WWW("file://" + depDef.path))
                            {
                                yield return www;

                                if (!string.IsNullOrEmpty(www.error))
                                {
                                    Debug.LogError("AssetLoader - WWW error: " + www.error);
                                    // Leaving the loop early keeps depsToLoad above zero, which
                                    // makes the check below skip this asset.
                                    break;
                                }

                                AssetBundle bundle = www.assetBundle;
                                if (bundle == null)
                                {
                                    Debug.LogError("AssetLoader: Dependency bundle is null");
                                    break;
                                }

                                this.loadedBundles.Add(bundle);
                                depsToLoad--;
                            }
                        }

                        // If we failed to load one of the dependencies, just stop
                        // We don't want broken objects if dependencies are missing
                        if (depsToLoad > 0)
                        {
                            Debug.LogError("AssetLoader: Dependency bundles were ont loaded correctly");
                            // This asset's slot in loader.objects stays null, and the remaining
                            // definitions are still processed.
                            continue;
                        }
                    }

                    // Load the actual asset, from its bundle when this queue run has loaded it
                    // already: a loaded bundle can't be opened again.
                    AssetBundle assetBundle = this.loadedBundles.FirstOrDefault(b => b.name == bundleDef.urlName);
                    if (assetBundle == null)
                    {
                        using (var www = new WWW("file://" + bundleDef.path))
                        {
                            yield return www;

                            if (!string.IsNullOrEmpty(www.error))
                            {
                                Debug.LogError("AssetLoader - WWW error: " + www.error);
                                continue;
                            }

                            assetBundle = www.assetBundle;
                            if (assetBundle == null)
                            {
                                Debug.LogError("AssetLoader: Bundle is null");
                                continue;
                            }

                            this.loadedBundles.Add(assetBundle);
                        }
                    }

                    // Loads the asset by its path field; objects[i] lines up with definitions[i],
                    // and a failed load leaves null there.
                    AssetBundleRequest assetRequest = assetBundle.LoadAssetAsync(asset.path);
                    yield return assetRequest;

                    loader.objects[i] = assetRequest.asset;
                }

                if (loader.onFinished != null)
                {
                    // Called once per request, after all its definitions have been tried, with
                    // null slots for any that failed.
                    loader.onFinished(loader);
                }
            }

            // The field is cleared before unloading so the next LoadAssets starts a new routine;
            // bundles stay open across all requests served in this run and are released together
            // here.
            this.loaderRoutine = null;

            AssetLoader.UnloadBundles();
        }

        /// <summary>
        /// One queued request: the definitions asked for, an objects array of the same length
        /// filled in by index, and the callback.
        /// </summary>
        public class Loader
        {
            public AssetDefinition[] definitions;
            public UnityEngine.Object[] objects;
            public Action<Loader> onFinished;

            public Loader(Action<Loader> onFinished, params AssetDefinition[] assetDefinitions)
            {
                this.onFinished = onFinished;
                this.definitions = assetDefinitions;
                this.objects = new UnityEngine.Object[assetDefinitions.Length];
            }
        }
        #endregion

        /// <summary>
        /// Unload(false) releases each bundle but leaves objects already loaded from it alive; the
        /// list is then emptied, so later loads open the bundles again.
        /// </summary>
        public static void UnloadBundles()
        {
            for (int i = 0; i < AssetLoader.Instance.loadedBundles.Count; ++i)
            {
                if (AssetLoader.Instance.loadedBundles[i] != null)
                {
                    AssetLoader.Instance.loadedBundles[i].Unload(false);
                }
            }

            AssetLoader.Instance.loadedBundles.Clear();
        }

        public static string ApplicationRootPath
        {
            get
            {
                // On a macOS player, dataPath is the Contents folder inside the .app, so two
                // levels up reach the folder that holds the app; elsewhere, one level up leaves
                // the Data folder.
                return Application.platform == RuntimePlatform.OSXPlayer ?
                    Application.dataPath + "/../../" : Application.dataPath + "/../";
            }
        }

        public static string CreateApplicationPath(string relativePath)
        {
            return Path.Combine(ApplicationRootPath, relativePath);
        }
    }
}
