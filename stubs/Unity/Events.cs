// Stand-in for the Unity engine's UnityEngine.Events (UnityAction, UnityEvent) and
// UnityEngine.EventSystems (UIBehaviour, EventSystem, pointer events, ExecuteEvents), written for this
// project: events call their listeners in order.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal List<Delegate> calls = new List<Delegate>();

        // An instantiated copy gets its own event with the same listeners.
        internal UnityEventBase Copy()
        {
            // Runtime listeners added with AddListener are carried into the copy here, whereas
            // Unity's Instantiate copies only the persistent listeners, since only those are
            // serialized.
            var copy = (UnityEventBase)MemberwiseClone();
            copy.calls = new List<Delegate>(calls);
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    // The first enabled EventSystem is the current one; it remembers the selected object.
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> Systems = new List<EventSystem>();
        GameObject _selected;

        public static EventSystem current
        {
            get => Systems.Count > 0 ? Systems[0] : null;
            set
            {
                if (value == null) return;
                Systems.Remove(value);
                Systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => _selected;

        /// <summary>
        /// This only stores the object, while Unity's version also sends deselect and select events
        /// to the old and new selections.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => _selected = selected;

        protected override void OnEnable()
        {
            if (!Systems.Contains(this)) Systems.Add(this);
        }

        protected override void OnDisable() => Systems.Remove(this);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
}
