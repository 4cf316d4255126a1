/*
 * Holds a bundle's XML manifest: its names, author text, the assets it contains and the urlNames
 * of bundles it depends on. Instances are parsed from XML text or a file with XmlSerializer, and
 * Save writes one back out. The loader later fills the XmlIgnore fields (path, dependency links,
 * found flag) and each asset's bundle back-link. After that, the lookup methods search the assets
 * list in order and return the first match, or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace KSPAssets
{
    [Serializable]
    [XmlRoot("KSPBundleDefinition")]
    public class BundleDefinition
    {
        /// <summary>
        /// Other bundles list this key in their Dependencies; the loader also compares it with a
        /// loaded AssetBundle's name so it can reuse a bundle that is already open.
        /// </summary>
        [XmlAttribute("UrlName")]
        public string urlName = "";

        [XmlAttribute("Name")]
        public string name = "";

        /// <summary>
        /// The loader fills this from the bundle file's full path, because the XML doesn't carry
        /// it.
        /// </summary>
        [XmlIgnore()]
        public string path = "";

        [XmlAttribute("CreatedTime")]
        public long createdTime = -1;

        [XmlElement("Author")]
        public string author = "";

        [XmlElement("Info")]
        public string info = "";

        [XmlArray("Assets")]
        [XmlArrayItem("Asset")]
        public List<AssetDefinition> assets = new List<AssetDefinition>();

        [XmlArray("Dependencies")]
        [XmlArrayItem("Dependency")]
        public List<string> dependencyNames = new List<string>();

        /// <summary>
        /// The loader resolves these from dependencyNames and keeps only the names that matched
        /// another definition.
        /// </summary>
        [NonSerialized]
        [XmlIgnore()]
        public List<BundleDefinition> dependencyBundles = new List<BundleDefinition>();

        /// <summary>
        /// False when at least one dependency name had no match; the names that did match are still
        /// linked.
        /// </summary>
        [XmlIgnore()]
        public bool dependenciesFound = false;

        public void Save(string path)
        {
            // Creates the parent folder first, so StreamWriter can open a file in a folder that
            // doesn't exist yet.
            var dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (var writer = new StreamWriter(path))
            {
                var serializer = new XmlSerializer(this.GetType());
                serializer.Serialize(writer, this);

                writer.Flush();
            }
        }

        public static BundleDefinition LoadFromFile(string path)
        {
            // Any failure, a missing file or bad XML alike, is caught and logged, and the method
            // returns null.
            try
            {
                // With XmlResolver set to null, external entities and DTDs that the file
                // references aren't fetched.
                using (var reader = File.OpenRead(path))
                using (var xmlReader = new XmlTextReader(reader) { XmlResolver = null })
                {
                    var serializer = new XmlSerializer(typeof(BundleDefinition));
                    return serializer.Deserialize(xmlReader) as BundleDefinition;
                }
            }
            catch
            {
                Debug.LogError("KSPBundleDefinition: Could not deserialise from '" + path + "'");
            }
            return null;
        }

        public static BundleDefinition CreateFromText(string text)
        {
            try
            {
                // Parses the same way as LoadFromFile, but reads the string through an in-memory
                // stream.
                using (var reader = GenerateStreamFromString(text))
                using (var xmlReader = new XmlTextReader(reader) { XmlResolver = null })
                {
                    var serializer = new XmlSerializer(typeof(BundleDefinition));
                    return serializer.Deserialize(xmlReader) as BundleDefinition;
                }
            }
            catch
            {
                Debug.LogError("KSPBundleDefinition: Could not deserialise from text");
            }
            return null;
        }

        /// <summary>
        /// The writer is left open because disposing it would close the stream; rewinding to
        /// position 0 lets the reader start at the first byte written.
        /// </summary>
        static MemoryStream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Returns the first asset in list order whose url matches exactly, or null.
        /// </summary>
        public AssetDefinition GetAssetWithUrl(string assetUrl)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].url == assetUrl)
                {
                    return assets[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Only the argument is lowercased, so a stored path that contains capital letters never
        /// matches.
        /// </summary>
        public AssetDefinition GetAssetWithPath(string assetPath)
        {
            string path = assetPath.ToLower();
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].path == path)
                {
                    return assets[i];
                }
            }

            return null;
        }

        public AssetDefinition GetAssetWithName(string assetName)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].name == assetName)
                {
                    return assets[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Collects every match in list order; no match gives an empty array, not null.
        /// </summary>
        public AssetDefinition[] GetAssetsWithName(string assetName)
        {
            var results = new List<AssetDefinition>();
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].name == assetName)
                {
                    results.Add(assets[i]);
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Reads each asset's bundle back-link, which stays null until the loader links assets, so
        /// calling this earlier throws NullReferenceException.
        /// </summary>
        public AssetDefinition GetAssetWithBundleName(string bundleName)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].bundle.name == bundleName)
                {
                    return assets[i];
                }
            }

            return null;
        }

        public AssetDefinition[] GetAssetsWithBundleName(string bundleName)
        {
            var results = new List<AssetDefinition>();
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].bundle.name == bundleName)
                {
                    results.Add(assets[i]);
                }
            }

            return results.ToArray();
        }

        public AssetDefinition GetAssetWithType(string assetType)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].type == assetType)
                {
                    return assets[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Type.Name is the short name without a namespace: typeof(UnityEngine.Texture2D) gives
        /// "Texture2D", which is matched against the Type attribute.
        /// </summary>
        public AssetDefinition GetAssetWithType(Type assetType)
        {
            return GetAssetWithType(assetType.Name);
        }

        public AssetDefinition[] GetAssetsWithType(string assetType)
        {
            var results = new List<AssetDefinition>();
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].type == assetType)
                {
                    results.Add(assets[i]);
                }
            }

            return results.ToArray();
        }

        public AssetDefinition[] GetAssetsWithType(Type assetType)
        {
            return GetAssetsWithType(assetType.Name);
        }

        /// <summary>
        /// Returns the first asset whose name and type both match; a name match of another type is
        /// passed over.
        /// </summary>
        public AssetDefinition GetAssetWithNameOfType(string assetName, string assetType)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].name == assetName && assets[i].type == assetType)
                {
                    return assets[i];
                }
            }

            return null;
        }

        public AssetDefinition GetAssetWithNameOfType(string assetName, Type type)
        {
            return GetAssetWithNameOfType(assetName, type.Name);
        }
    }
}
