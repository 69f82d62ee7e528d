// Part of the plain stand-in for the Unity engine, not Unity: events, UI, TextMeshPro and video components.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners run in order; one that throws is logged and the others still run.</summary>
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> calls = new List<Delegate>();

        protected void Call(Action<Delegate> invoke)
        {
            foreach (Delegate d in calls.ToArray())
            {
                try { invoke(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() => Call(d => ((UnityAction)d)());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) => Call(d => ((UnityAction<T0>)d)(arg0));
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public Sprite sprite { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        [field: SerializeField] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>There is no layout engine here: it does nothing.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        [field: SerializeField] public string text { get; set; } = "";
    }

    public class TMP_InputField : MonoBehaviour
    {
        [field: SerializeField] public string text { get; set; } = "";
    }

    public class TMP_Dropdown : MonoBehaviour
    {
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private int m_Value;
        [field: SerializeField] public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>Setting a different value fires onValueChanged.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                if (m_Value == value) return;
                m_Value = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}

namespace UnityEngine.Video
{
    /// <summary>Plays nothing: Play with a url set makes isPlaying true until Stop.</summary>
    public class VideoPlayer : Behaviour
    {
        [field: SerializeField] public string url { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = !string.IsNullOrEmpty(url);
        public void Stop() => isPlaying = false;
    }
}
