// Stand-in for the engine's UI Text and Button (the engine can't be had here): a text field, and a
// click event that the host or a test invokes in place of a pointer.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
    }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action call)
            {
                this.listeners.Add(call);
            }

            public void Invoke()
            {
                foreach (var listener in this.listeners.ToArray())
                {
                    listener();
                }
            }
        }
    }
}
