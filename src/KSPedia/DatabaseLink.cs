/*
 * Attaches a link target string to a scene object as a plain component.
 */
using UnityEngine;

namespace KSPAssets.KSPedia
{
    public class DatabaseLink : MonoBehaviour
    {
        public string linkUrl = "";
    }
}
