// Stand-in for the engine's UnityEngine.Events: UnityAction and a UnityEvent whose runtime listeners
// really run (AddListener, RemoveAllListeners, Invoke). Persistent (serialized)
// listeners are not modelled.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            if (call != null) _listeners.Add(call);
        }

        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke()
        {
            // A snapshot, so a listener that adds or removes listeners doesn't disturb this call.
            foreach (UnityAction call in _listeners.ToArray())
                call();
        }
    }
}
