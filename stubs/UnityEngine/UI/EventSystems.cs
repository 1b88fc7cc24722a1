// Stand-in for the engine's UnityEngine.EventSystems: UIBehaviour, EventSystem (current), the input
// modules and a pointer click a host can send to a Button. No pointer is tracked or raycast.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return enabled && gameObject.activeInHierarchy;
        }
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled event systems in enabling order; the first one is current.
        private static readonly List<EventSystem> Systems = new List<EventSystem>();

        static EventSystem()
        {
            EngineHost.Resetting += () => Systems.Clear();
        }

        public static EventSystem current
        {
            get { return Systems.Count > 0 ? Systems[0] : null; }
            set
            {
                Systems.Remove(value);
                if (value != null) Systems.Insert(0, value);
            }
        }

        protected virtual void OnEnable()
        {
            if (!Systems.Contains(this)) Systems.Add(this);
        }

        protected virtual void OnDisable()
        {
            Systems.Remove(this);
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public class StandaloneInputModule : BaseInputModule
    {
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public EventSystem eventSystem { get; private set; }
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
