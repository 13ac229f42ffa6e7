/*
 * Stand-in for the Unity engine's UI and event system: selectables, buttons with their click
 * event, sliders and scrollbars with their values, and the pointer-click event path.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        public bool IsActive() { return isActiveAndEnabled; }
        /// <summary>
        /// Unlike Unity, whose IsInteractable also asks any enclosing CanvasGroups, this stub reads
        /// only the interactable flag.
        /// </summary>
        public bool IsInteractable() { return interactable; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        /// <summary>
        /// Unlike Unity's Slider, this setter neither clamps to minValue..maxValue nor raises
        /// onValueChanged.
        /// </summary>
        public float value { get; set; }

        public float normalizedValue
        {
            get { return Mathf.InverseLerp(minValue, maxValue, value); }
            set { this.value = minValue + (maxValue - minValue) * Mathf.Clamp01(value); }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        private float position;

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float size { get; set; } = 0.2f;

        public float value
        {
            get { return position; }
            set { position = Mathf.Clamp01(value); }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler
        {
            get { return delegate(IPointerClickHandler handler, BaseEventData data) { handler.OnPointerClick((PointerEventData)data); }; }
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            bool handled = false;
            // Every matching component is called here, unlike Unity, which skips components that
            // are disabled or inactive.
            foreach (T handler in target.GetComponents<T>())
            {
                functor(handler, eventData);
                handled = true;
            }
            return handled;
        }
    }
}
