using System.Collections.Generic;

namespace taurus.client
{
    /// <summary>
    /// Calls the listeners added for an event's name, in the order they were added.
    /// </summary>
    public class EventDispatcher
    {
        private readonly Dictionary<string, List<IEventListener>> _listeners = new Dictionary<string, List<IEventListener>>();

        public void addEventListener(string eventType, IEventListener listener)
        {
            List<IEventListener> list;
            if (!_listeners.TryGetValue(eventType, out list))
            {
                list = new List<IEventListener>();
                _listeners[eventType] = list;
            }
            list.Add(listener);
        }

        public void removeEventListener(string eventType, IEventListener listener)
        {
            List<IEventListener> list;
            if (_listeners.TryGetValue(eventType, out list))
            {
                list.Remove(listener);
            }
        }

        public void removeAllEventListener()
        {
            _listeners.Clear();
        }

        public void dispatchEvent(Event evt)
        {
            List<IEventListener> list;
            if (!_listeners.TryGetValue(evt.getName(), out list))
            {
                return;
            }
            // A copy, so a listener may add or remove listeners while the event is dispatched.
            foreach (var listener in list.ToArray())
            {
                listener(evt);
            }
        }
    }
}
