/*
 * Callback type for listeners; each call is handed one Event.
 */
namespace taurus.client
{
public delegate void IEventListener(Event evt);
}
