/*
 * Keeps the block address, key and length that a caller sets, and hands each operation with the
 * VPos to a GetMifareCard helper built around this service. Results come back through the abstract
 * callbacks. checkCmdId checks a reply: only a completed reply passes, and anything else reports
 * CMD_NOT_AVAILABLE through onError before returning false. disConnect ends the link by closing
 * and then disconnecting the VPos.
 */
using System.Collections.Generic;

namespace SDK_LIB
{
    /// <summary>
    /// Drives the Mifare card operations on a VPos. The library's caller implements the callbacks,
    /// sets the block, key and length that an operation needs, then calls doMifareCard with the
    /// operation's hex code.
    /// </summary>
    public abstract class BRIRIVEXService
    {
        public enum Error
        {
            INPUT_INVALID,
            /// <summary>
            /// checkCmdId reports this for any reply whose cmdID is not CMDID_COMPLETED.
            /// </summary>
            CMD_NOT_AVAILABLE
        }

        private readonly VPos pos;
        private readonly GetMifareCard mifareCard;
        /// <summary>
        /// Block, key and length start empty or zero. The setters store any value without checking
        /// it, and each value stays until it is set again, so later operations reuse it.
        /// </summary>
        private string blockaddr = "";
        private string keyValue = "";
        private int mafireLen = 0;

        protected BRIRIVEXService(VPos pos)
        {
            this.pos = pos;
            // The helper receives this service, which gives it the settings and the callbacks.
            mifareCard = new GetMifareCard(this);
        }

        public void setBlockaddr(string blockaddr)
        {
            this.blockaddr = blockaddr;
        }

        public string getBlockaddr()
        {
            return blockaddr;
        }

        public void setKeyValue(string keyValue)
        {
            this.keyValue = keyValue;
        }

        public string getKeyValue()
        {
            return keyValue;
        }

        public void setMafireLen(int mafireLen)
        {
            this.mafireLen = mafireLen;
        }

        public int getMafireLen()
        {
            return mafireLen;
        }

        public void doMifareCard(string paras, int timeout)
        {
            mifareCard.doSearchMifareCard(pos, paras, timeout);
        }

        public void disConnect()
        {
            pos.close();
            pos.disconnect();
        }

        public bool checkCmdId(CommandUplink uc)
        {
            // For example, a WAITING (0x26) or CRCERROR (0x27) reply fails here, and the error
            // callback fires before the caller sees false.
            if (uc.commandID() == CmdId.CMDID_COMPLETED)
            {
                return true;
            }
            onError(Error.CMD_NOT_AVAILABLE);
            return false;
        }

        public abstract void onError(Error error);
        public abstract void onSearchMifareCardResult(Dictionary<string, string> result);
        public abstract void onVerifyMifareCardResult(bool success);
        public abstract void onReadMifareCardResult(Dictionary<string, string> result);
        public abstract void onWriteMifareCardResult(bool success);
        public abstract void onOperateMifareCardResult(Dictionary<string, string> result);
        public abstract void onFinishMifareCardResult(bool success);
        public abstract void onBatchReadMifareCardResult(string status, Dictionary<string, string> result);
        public abstract void onBatchWriteMifareCardResult(string status, Dictionary<string, string> result);
        public abstract void getMifareCardVersion(Dictionary<string, string> result);
        public abstract void getMifareReadData(Dictionary<string, string> result);
        public abstract void getMifareFastReadData(Dictionary<string, string> result);
        public abstract void writeMifareULData(string page);
        public abstract void verifyMifareULData(Dictionary<string, string> result);
        public abstract void transferMifareData(string result);
    }
}
