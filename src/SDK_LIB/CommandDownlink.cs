/*
 * Builds a request frame through Packet and keeps it for getBytes. Both public constructors end in
 * the private one: the data constructor fixes cmdID to CMDID_EXEC, and the other sends no data
 * with any cmdID. The check byte is built last, after every field it covers has been set.
 */
namespace SDK_LIB
{
    /// <summary>
    /// A request to the terminal.
    /// </summary>
    public class CommandDownlink
    {
        private readonly Packet packet;

        public CommandDownlink(int cmdID, int cmdCode, int subCode, int timeout)
            : this(cmdID, cmdCode, subCode, timeout, new byte[0])
        {
        }

        public CommandDownlink(int cmdCode, int subCode, int timeout, byte[] data)
            : this(CmdId.CMDID_EXEC, cmdCode, subCode, timeout, data)
        {
        }

        private CommandDownlink(int cmdID, int cmdCode, int subCode, int timeout, byte[] data)
        {
            packet = new Packet(data.Length);
            packet.setCmdID((byte)cmdID);
            packet.setCmdCode((byte)cmdCode);
            packet.setCmdSubCode((byte)subCode);
            packet.setTimeOut(timeout);
            packet.setDataField(data);
            packet.buildCRC();
        }

        public byte[] getBytes()
        {
            return packet.getBytes();
        }
    }
}
