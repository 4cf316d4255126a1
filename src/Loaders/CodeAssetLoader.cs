/*
 * Once AssetLoader reports Ready, asks it to load every asset whose type attribute is "dll", then
 * loads each returned TextAsset's bytes as an assembly and keeps the results in assemblies. The
 * load callback only stores the finished request in a field, which the compile coroutine polls
 * each frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KSPAssets.Loaders
{
    public class CodeAssetLoader : MonoBehaviour
    {
        public static CodeAssetLoader Instance { get; private set; }

        public bool Ready { get { return this.ready; } }

        private bool ready = false;

        List<Assembly> assemblies = new List<Assembly>();
        AssetLoader.Loader loader;

        private void Awake()
        {
            if (Instance != null)
            {
                Debug.Log("CodeAssetLoader: Instance already exists. Destroying potential usurper", gameObject);
                Destroy(this);
                return;
            }

            Instance = this;
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so this checks Ready once per frame
        /// until the definition scan has finished.
        /// </summary>
        IEnumerator Start()
        {
            ready = false;
            while (!AssetLoader.Ready)
            {
                yield return null;
            }

            CompileAll();
        }

        public bool CompileAll()
        {
            Debug.Log("CodeAssetLoader: Compiling all code assets");
            ready = false;

            if (!AssetLoader.Ready)
            {
                return false;
            }

            StartCoroutine(this.CompileAllAsync());

            return true;
        }

        IEnumerator CompileAllAsync()
        {
            var defs = AssetLoader.GetAssetDefinitionsWithType("dll");

            // With no "dll" definitions, LoadAssets returns false, the routine stops and ready
            // stays false.
            if (!AssetLoader.LoadAssets(OnAsyncTextAssetLoaded, defs))
            {
                yield break;
            }

            // Cleared before polling, so only the callback for this request ends the wait.
            loader = null;
            while (loader == null)
            {
                yield return null;
            }

            for (int i = 0; i < loader.definitions.Length; ++i )
            {
                var asset = loader.definitions[i];
                // A null slot is an asset that failed to load in AssetLoader.
                if (loader.objects[i] == null)
                {
                    continue;
                }

                var textAsset = loader.objects[i] as TextAsset;
                this.LoadAssembly(asset, textAsset.bytes);
            }

            loader = null;
            ready = true;
        }

        void OnAsyncTextAssetLoaded(AssetLoader.Loader loader)
        {
            this.loader = loader;
        }

        void LoadAssembly(AssetDefinition assetDef, byte[] bytes)
        {
            Debug.Log("CodeAssetLoader: Loading code asset '" + assetDef.name + "'");

            // Assembly.Load(byte[]) reads a raw assembly image and throws BadImageFormatException
            // on bytes that aren't one.
            var assembly = Assembly.Load(bytes);
            if (assembly != null)
            {
                this.assemblies.Add(assembly);
            }
        }
    }
}
