using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace KSPAssets.Tests
{
    /// <summary>
    /// A game folder in a temporary directory, with bundles written as the engine stand-in reads
    /// them, and a host game object for the scripts. Disposing destroys the object, so that the
    /// next test's scripts register, and deletes the folder.
    /// </summary>
    sealed class GameFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly GameObject Host = new GameObject("Host");

        public GameFolder()
        {
            Directory.CreateDirectory(Path.Combine(this.Root, "GameData", "Squad"));
            Application.dataPath = Path.Combine(this.Root, "Game_Data");
        }

        public string PathOf(string file)
        {
            return Path.Combine(this.Root, "GameData", file);
        }

        public static BundleDefinition Definition(string urlName, string[] dependencies, params (string path, string name, string type)[] assets)
        {
            var definition = new BundleDefinition { urlName = urlName };
            definition.dependencyNames.AddRange(dependencies);
            foreach (var asset in assets)
            {
                definition.assets.Add(new AssetDefinition(asset.path, asset.name, asset.type));
            }

            return definition;
        }

        /// <summary>
        /// Writes a zip bundle at GameData/file holding the definition (when given) as
        /// assets/{urlName}_bundle.xml and each entry's content, a string or bytes.
        /// </summary>
        public void Bundle(string file, BundleDefinition definition, params (string path, object content)[] entries)
        {
            string path = this.PathOf(file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                if (definition != null)
                {
                    string xml = path + ".xml";
                    definition.Save(xml);
                    archive.CreateEntryFromFile(xml, "assets/" + definition.urlName + "_bundle.xml");
                    File.Delete(xml);
                }

                foreach (var entry in entries)
                {
                    using (var stream = archive.CreateEntry(entry.path).Open())
                    {
                        stream.Write(entry.content as byte[] ?? Encoding.UTF8.GetBytes((string)entry.content));
                    }
                }
            }
        }

        public static void RunUntilIdle()
        {
            for (int frame = 0; frame < 1000; frame++)
            {
                if (!EngineLoop.RunFrame())
                {
                    return;
                }
            }

            throw new TimeoutException("The scripts still run after 1000 frames");
        }

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(this.Host);
            RunUntilIdle();
            Directory.Delete(this.Root, true);
        }
    }
}
