// Stand-in for the Unity engine's UI containers (UnityEngine.UI and UnityEngine): ScrollRect,
// ToggleGroup, LayoutRebuilder, CanvasGroup and RawImage hold the state the code sets.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        [SerializeField] RectTransform m_Content;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        /// <summary>
        /// The stub stores and clamps this value, and setting it never moves the content. The real
        /// ScrollRect derives the position from where the content sits in the viewport, and setting
        /// it moves the content.
        /// </summary>
        Vector2 m_NormalizedPosition = new Vector2(0f, 1f);

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get; set; }

        public Vector2 normalizedPosition
        {
            get => m_NormalizedPosition;
            set => SetNormalized(value);
        }

        public float horizontalNormalizedPosition
        {
            get => m_NormalizedPosition.x;
            set => SetNormalized(new Vector2(value, m_NormalizedPosition.y));
        }

        /// <summary>1 is the top, 0 the bottom, as in Unity.</summary>
        public float verticalNormalizedPosition
        {
            get => m_NormalizedPosition.y;
            set => SetNormalized(new Vector2(m_NormalizedPosition.x, value));
        }

        void SetNormalized(Vector2 value)
        {
            value = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
            if (value.x == m_NormalizedPosition.x && value.y == m_NormalizedPosition.y) return;
            m_NormalizedPosition = value;
            // Here the event fires at once, inside the setter; the real ScrollRect raises
            // onValueChanged from its LateUpdate after the content has moved.
            m_OnValueChanged.Invoke(value);
        }

        public void StopMovement() => velocity = Vector2.zero;

        /// <summary>A wheel step: the content moves by the scroll delta over its height (a blank layout counts 100 units).</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            Vector2 delta = data.scrollDelta;
            float height = m_Content != null ? Mathf.Max(1f, m_Content.sizeDelta.y) : 100f;
            float width = m_Content != null ? Mathf.Max(1f, m_Content.sizeDelta.x) : 100f;
            var next = m_NormalizedPosition;
            if (m_Vertical) next.y += delta.y * m_ScrollSensitivity / height;
            // Each axis takes only its own delta here; Unity's ScrollRect turns a vertical wheel
            // step into a horizontal move when only horizontal scrolling is on, and the reverse.
            if (m_Horizontal) next.x -= delta.x * m_ScrollSensitivity / width;
            SetNormalized(next);
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        readonly List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        public void RegisterToggle(Toggle toggle)
        {
            if (toggle != null && !m_Toggles.Contains(toggle)) m_Toggles.Add(toggle);
        }

        public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

        /// <summary>One toggle went on: the others of the group go off.</summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // Here a toggle outside the group is accepted without complaint; Unity's ToggleGroup
            // throws an ArgumentException for a toggle that is not part of it.
            foreach (Toggle other in m_Toggles.ToArray())
            {
                if (other == toggle) continue;
                if (sendCallback) other.isOn = false;
                else other.SetIsOnWithoutNotify(false);
            }
        }

        public bool AnyTogglesOn() => m_Toggles.Any(t => t != null && t.isOn);
        public IEnumerable<Toggle> ActiveToggles() => m_Toggles.Where(t => t != null && t.isOn);
        public Toggle GetFirstActiveToggle() => ActiveToggles().FirstOrDefault();

        public void SetAllTogglesOff(bool sendCallback = true)
        {
            bool old = m_AllowSwitchOff;
            m_AllowSwitchOff = true;
            foreach (Toggle t in m_Toggles.ToArray())
            {
                if (sendCallback) t.isOn = false;
                else t.SetIsOnWithoutNotify(false);
            }
            m_AllowSwitchOff = old;
        }
    }

    /// <summary>Layout is not computed by the stand-in: rebuilds are accepted and do nothing.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        [field: SerializeField] public float alpha { get; set; } = 1f;
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
        [field: SerializeField] public bool ignoreParentGroups { get; set; }
    }
}
