// Stand-in for the engine's WWW, AssetBundle, AssetBundleRequest and TextAsset (the engine can't
// be had here). A bundle here is a zip archive whose entries are its assets, named by their
// lower-case path. An entry ending in ".prefab" loads as a GameObject built from its lines, one
// object below the prefab's root a line: "<slash path> <component type> [field=value]", e.g.
// "Panel/Title UnityEngine.UI.Text text=Rocket engines". Any other entry loads as a TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Reads the file that a file:// url names when it is made.
    /// </summary>
    public sealed class WWW : IDisposable
    {
        const string FileScheme = "file://";

        readonly string path;
        readonly byte[] bytes;
        AssetBundle bundle;

        public WWW(string url)
        {
            if (!url.StartsWith(FileScheme))
            {
                this.error = "Only file:// urls can be read: '" + url + "'";
                return;
            }

            this.path = url.Substring(FileScheme.Length);
            try
            {
                this.bytes = File.ReadAllBytes(this.path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                this.error = e.Message;
            }
        }

        public string error { get; }

        /// <summary>
        /// The file opened as a bundle, or null when it is not one.
        /// </summary>
        public AssetBundle assetBundle
        {
            get
            {
                if (this.bundle is null && this.bytes != null)
                {
                    this.bundle = AssetBundle.Open(this.path, this.bytes);
                }

                return this.bundle;
            }
        }

        /// <summary>
        /// The file is read whole when the WWW is made, so nothing is left open.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Named by its file's name without the extension. As in the engine, a file can't be opened
    /// as a bundle again until the bundle opened from it is unloaded.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        static readonly HashSet<string> openFiles = new HashSet<string>();

        string file;
        readonly Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal static AssetBundle Open(string path, byte[] bytes)
        {
            string file = Path.GetFullPath(path);
            if (openFiles.Contains(file))
            {
                Debug.LogError("The bundle '" + path + "' can't be loaded because it is already loaded");
                return null;
            }

            var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path), file = file };
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith("/")))
                    {
                        using (var stream = entry.Open())
                        using (var content = new MemoryStream())
                        {
                            stream.CopyTo(content);
                            bundle.entries[entry.FullName] = content.ToArray();
                        }
                    }
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }

            openFiles.Add(file);
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            return this.entries.Keys.ToArray();
        }

        /// <summary>
        /// The request's asset is null when the bundle has no such entry or it is no T.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            return new AssetBundleRequest(this.Load(name) as T);
        }

        public AssetBundleRequest LoadAssetAsync(string name)
        {
            return new AssetBundleRequest(this.Load(name));
        }

        /// <summary>
        /// Frees the bundle; with true, the assets loaded from it are destroyed too.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (var asset in this.loaded.Values)
                {
                    DestroyImmediate(asset);
                }
            }

            openFiles.Remove(this.file);
            DestroyImmediate(this);
        }

        /// <summary>
        /// An asset is made once; loading it again gives the same object.
        /// </summary>
        Object Load(string name)
        {
            Object asset;
            byte[] bytes;
            if (this.loaded.TryGetValue(name, out asset) || !this.entries.TryGetValue(name, out bytes))
            {
                return asset;
            }

            string assetName = Path.GetFileNameWithoutExtension(name);
            if (name.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
            {
                asset = ReadPrefab(assetName, Encoding.UTF8.GetString(bytes));
            }
            else
            {
                asset = new TextAsset(bytes) { name = assetName };
            }

            this.loaded[name] = asset;
            return asset;
        }

        /// <summary>
        /// Objects on a line's path are made as needed; a component already on the object is
        /// reused, so that several lines can set its fields. No Awake runs in a prefab.
        /// </summary>
        static GameObject ReadPrefab(string name, string text)
        {
            var root = new GameObject(name);
            foreach (var line in text.Split('\n'))
            {
                var parts = line.Trim().Split(' ', 3);
                if (parts.Length < 2)
                {
                    continue;
                }

                Transform target = root.transform;
                foreach (var step in parts[0].Split('/'))
                {
                    Transform child = target.children.FirstOrDefault(c => c.gameObject.name == step);
                    if (child is null)
                    {
                        child = new GameObject(step).transform;
                        child.SetParent(target, false);
                    }

                    target = child;
                }

                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(parts[1]))
                    .FirstOrDefault(t => t != null && typeof(Component).IsAssignableFrom(t));
                if (type == null)
                {
                    Debug.LogError("Prefab '" + name + "': unknown component type '" + parts[1] + "'");
                    continue;
                }

                Component component = target.gameObject.GetComponent(type) ?? target.gameObject.AddComponent(type, false);
                if (parts.Length == 3)
                {
                    var pair = parts[2].Split('=', 2);
                    var field = type.GetField(pair[0]);
                    if (field == null || pair.Length < 2)
                    {
                        Debug.LogError("Prefab '" + name + "': cannot set '" + parts[2] + "' on " + type.Name);
                        continue;
                    }

                    field.SetValue(component, Convert.ChangeType(pair[1], field.FieldType));
                }
            }

            return root;
        }
    }

    public sealed class AssetBundleRequest
    {
        internal AssetBundleRequest(Object asset)
        {
            this.asset = asset;
        }

        public Object asset { get; }
    }

    public class TextAsset : Object
    {
        internal TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; }

        public string text
        {
            get { return Encoding.UTF8.GetString(this.bytes); }
        }
    }
}
