/*
 * Describes one asset inside a bundle as XML attributes, plus a runtime-only link back to the
 * bundle definition that owns it.
 */
using System;
using System.Xml.Serialization;

namespace KSPAssets
{
    [Serializable]
    public class AssetDefinition
    {
        [XmlAttribute("Name")]
        public string name = "";

        [XmlAttribute("Type")]
        public string type = "";

        [XmlAttribute("Path")]
        public string path = "";

        [XmlAttribute("Url")]
        public string url = "";

        [XmlAttribute("AutoLoad")]
        public bool autoLoad = false;

        [NonSerialized]
        [XmlIgnore()]
        public BundleDefinition bundle = null;

        public AssetDefinition() { }

        public AssetDefinition(string path, string name, string type)
        {
            this.path = path;
            this.name = name;
            this.type = type;
            // Cuts the path at its first dot and drops the first seven characters, so
            // "assets/parts/engine.prefab" becomes "parts/engine"; a path without a dot makes
            // IndexOf return -1 and Substring throw.
            this.url = path.Substring(0, path.IndexOf('.')).Substring("assets/".Length);
        }

        public override string ToString()
        {
            return "(" + this.type + ") " + this.name + " : '" + this.url + "'";
        }
    }
}
