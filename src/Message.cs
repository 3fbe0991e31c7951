/*
 * Plain data holders: a Message carries a command, an object or text parameter and callback
 * bookkeeping, and MessageResponse pairs it with a return code.
 */
using System;

namespace taurus.client
{
    public class MessageResponse
    {
        public Message messageData;
        public int returnCode;
    }
    public class Message
    {
        public bool useText;
        public string command;
        public ITObject param;
        public string textParam;
        public Action<MessageResponse> callback;
        public object data;
        public long lastTime;
        public int gid;
    }
}
