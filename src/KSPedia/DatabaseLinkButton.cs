/*
 * On Awake, finds the required Button on the same object and registers OnClick, which asks
 * KSPediaController.Instance to show the screen named by linkUrl; subclasses may override OnClick.
 */
using UnityEngine;
using UnityEngine.UI;

namespace KSPAssets.KSPedia
{
    [RequireComponent(typeof(Button))]
    public class DatabaseLinkButton : MonoBehaviour 
    {
        public string linkUrl = "";
        private Button btn;

        private void Awake()
        {
            btn = GetComponent<Button>();
            btn.onClick.AddListener(OnClick);
        }

        protected virtual void OnClick()
        {
            KSPediaController.Instance.ShowScreen(linkUrl);
        }
    }
}
