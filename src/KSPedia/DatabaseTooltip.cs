/*
 * Attaches tooltip text to an object; Screen compilation collects it by hierarchy path.
 */
using UnityEngine;

namespace KSPAssets.KSPedia
{
    public class DatabaseTooltip : MonoBehaviour
    {
        public string text = "";
    }
}
