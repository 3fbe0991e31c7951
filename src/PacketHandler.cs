using System;

namespace taurus.client
{
    /// <summary>
    /// Wire format: a header byte (HEADER, plus COMPRESSED when the body is zlib data), the body's
    /// length as a big-endian int, then the body: the action id as one byte, followed by the
    /// parameters' TObject.toBinary() when there are any. A read may hold part of a packet or
    /// several.
    /// </summary>
    public class PacketHandler
    {
        public const byte HEADER = 0x80;
        public const byte COMPRESSED = 0x20;

        private readonly SocketEngine _engine;
        private PacketReadState _state = PacketReadState.WAIT_NEW_PACKET;
        private bool _compressed;
        private int _size;
        private ByteArray _pending = new ByteArray();

        public PacketHandler(SocketEngine engine)
        {
            this._engine = engine;
        }

        public void onDataWrite(Packet packet)
        {
            _engine.writeBytes(toBytes(packet, _engine._client.getProtocolCompression()));
        }

        /// <summary>
        /// The packet on the wire; a body longer than compression bytes goes compressed.
        /// </summary>
        public static byte[] toBytes(Packet packet, int compression)
        {
            var body = new ByteArray();
            body.writeByte((byte)packet.actionID);
            if (packet.parameters != null)
                body.writeBytes(packet.parameters.toBinary().bytes);
            byte header = HEADER;
            if (body.length > compression)
            {
                body.compress();
                header |= COMPRESSED;
            }
            var data = new ByteArray();
            data.writeByte(header);
            data.writeInt(body.length);
            data.writeBytes(body.bytes);
            return data.bytes;
        }

        public void onDataRead(byte[] data, int count)
        {
            int pos = 0;
            while (pos < count || _state == PacketReadState.INVALID_DATA)
            {
                switch (_state)
                {
                    case PacketReadState.WAIT_NEW_PACKET:
                        byte header = data[pos++];
                        _compressed = (header & COMPRESSED) != 0;
                        _state = (header & ~COMPRESSED) == HEADER ? PacketReadState.WAIT_DATA_SIZE : PacketReadState.INVALID_DATA;
                        break;
                    case PacketReadState.WAIT_DATA_SIZE:
                    case PacketReadState.WAIT_DATA_SIZE_FRAGMENT:
                        pos += take(data, pos, count, 4);
                        if (_pending.length < 4)
                        {
                            _state = PacketReadState.WAIT_DATA_SIZE_FRAGMENT;
                            break;
                        }
                        _size = _pending.readInt();
                        _pending = new ByteArray();
                        _state = PacketReadState.WAIT_DATA;
                        break;
                    case PacketReadState.WAIT_DATA:
                        pos += take(data, pos, count, _size);
                        if (_pending.length < _size)
                            break;
                        var body = _pending;
                        _pending = new ByteArray();
                        _state = PacketReadState.WAIT_NEW_PACKET;
                        onPacket(body);
                        break;
                    case PacketReadState.INVALID_DATA:
                        // The rest of this read can't be framed: it is dropped, and the next read
                        // starts a new packet.
                        pos = count;
                        _state = PacketReadState.WAIT_NEW_PACKET;
                        break;
                }
            }
        }

        private int take(byte[] data, int pos, int count, int wanted)
        {
            int n = Math.Min(wanted - _pending.length, count - pos);
            _pending.writeBytes(data, pos, n);
            return n;
        }

        private void onPacket(ByteArray body)
        {
            if (_compressed)
                body.uncompress();
            var packet = new Packet();
            packet.actionID = body.readByte();
            if (body.bytesAvailable > 0)
                packet.parameters = TObject.newFromBinary(body);
            _engine._controller.handlePacket(packet);
        }
    }
}
