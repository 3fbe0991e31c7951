namespace taurus.client
{
    /// <summary>
    /// One TCP packet: the action id, and the parameters when there are any.
    /// </summary>
    public class Packet
    {
        public int actionID;
        public ITObject parameters;
    }
}
