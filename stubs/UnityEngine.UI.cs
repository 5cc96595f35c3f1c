// Stand-in for Unity's UI (UnityEngine.UI): not Unity, nothing is drawn; the start prints what a
// Text or an Image shows, and a tap on a Button calls its onClick listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public int fontSize = 14;
    }

    public class Image : MonoBehaviour
    {
        public float fillAmount = 1;
    }

    public class Button : MonoBehaviour
    {
        public readonly ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() => listeners.ForEach(call => call());
        }
    }
}
