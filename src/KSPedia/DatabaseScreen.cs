/*
 * Marks a screen's root object and carries the fields KSPediaDatabase.Screen copies when compiling
 * an entry.
 */
using UnityEngine;

namespace KSPAssets.KSPedia
{
    public class DatabaseScreen : MonoBehaviour
    {
        public string screenName;
        public string title;
        public string bundleName;
        public string assetPath;
    }
}
