/*
 * Names the cmdID values. Requests with data go out as CMDID_EXEC, and BRIRIVEXService.checkCmdId
 * accepts only CMDID_COMPLETED.
 */
namespace SDK_LIB
{
    /// <summary>
    /// The frame's cmdID byte (byte 3).
    /// </summary>
    public class CmdId
    {
        public const int CMDID_EXEC = 0x21;
        public const int CMDID_COMPLETED = 0x24;
        public const int CMDID_QUERY = 0x25;
        public const int CMDID_WAITING = 0x26;
        public const int CMDID_CRCERROR = 0x27;
        public const int CMDID_EMV_TRANS_PLS_SEE_PHONE = 0x28;
        public const int CMDID_PART_DATA = 0x29;
    }
}
