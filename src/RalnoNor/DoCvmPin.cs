/*
 * Sends card-verification PIN commands to the terminal through VPos and builds an AES-encrypted
 * PIN block. Each command method packs a byte payload and sends it as a CommandDownlink with fixed
 * codes and a timeout. It then returns the reply from receiveCommandWaitResult, waited for with
 * the same timeout value. EMVCvmSetPin derives its PIN mode from the shared
 * Constants.emvTradeState, which setCVMTradeState sets beforehand, and resets it after use.
 * buildCvmPinBlock takes all its inputs from the static encryptData dictionary, which must be
 * filled before it is called.
 */
using System;
using System.Collections.Generic;
using System.Text;

using SDK_LIB;
using System.Security.Cryptography;
using Org.BouncyCastle.OpenSsl;


namespace RalnoNor
{
    public class DoCvmPin
    {
        /// <summary>
        /// Assigned only in the private constructor; the static methods shown here do not read it.
        /// </summary>
        private static BRIRIVEXService esc;
        public static bool isChangePin = false;
        /**
         * encrypted data of Offline Plain text PIN
         */
        public static Dictionary<string, string> encryptData = new Dictionary<string, string>();

        public static void setChangePin(bool misChangePin)
        {
            isChangePin = misChangePin;
        }
        public static bool getChangePin()
        {
            return isChangePin;
        }

        private DoCvmPin(BRIRIVEXService epos)
        {
            DoCvmPin.esc = epos;
        }

        //RSA_PIN_ETB_Old
        public static CommandUplink getRsaResult(VPos pos, string value)
        {
            CommandDownlink command = null;
            CommandUplink upCommand = null;

            // bcd
            byte[] content = Util.HexStringToByteArray(value);
            // The payload is a one-byte length followed by the decoded bytes, so hex "A1B2C3" is
            // sent as 03 A1 B2 C3. The cast to byte wraps for content longer than 255 bytes.
            int returnLen = content.Length + 1;

            int idx = 0;
            var returnData = new byte[returnLen];
            returnData[idx++] = (byte)content.Length;
            Array.Copy(content, 0, returnData, idx, content.Length);
            idx += content.Length;
            command = new CommandDownlink(22, 53, 30, returnData);
            pos.sendCommand(command);
            upCommand = pos.receiveCommandWaitResult(30);
            return upCommand;
        }
        
        /**
         * change pin ,open device pin inputpage
         * p1 8000:close input page ;
         *    8001:show input panel on user device;
         * p2:  4-12: the pin inputpage ,the chargecount of user pin which the length between 4 and 12
         * @param pos
         * @param r1
         * @return
         */
        public static CommandUplink EMVChangePin(VPos pos, string r1)
        {
            Tip.i("EMVChangePin begin =  ");
            CommandDownlink command = null;
            CommandUplink upCommand = null;
            int idx = 0;


            // The buffer holds a 2-byte length, the decoded bytes and one trailing byte.
            var bs = Util.HexStringToByteArray(r1);
            var data = new byte[2 + bs.Length + 1];

            var rb1 = Util.HexStringToByteArray(r1.Trim());


            var arrLen = Util.intToByte(bs.Length);

            Tip.d("arrLen = " + arrLen.Length);
            // When the second byte is zero, the first byte moves into second place and the first
            // becomes zero. For example, an encoding that starts 05 00 is sent as 00 05. Only the
            // first two bytes are copied.
            if (arrLen[1] == 0x00)
            {
                arrLen[1] = arrLen[0];
                arrLen[0] = 0x00;
            }

            Array.Copy(arrLen, 0, data, idx, 2);
            idx += 2;
            Array.Copy(rb1, 0, data, idx, bs.Length);
            idx += bs.Length;
            // A fixed 0x02 fills the last slot of the 2 + length + 1 buffer.
            data[idx++] = 0x02;

            Tip.d("EMVChangePin = " + Util.byteArray2Hex(data));
            command = new CommandDownlink(22, 241, 60, data);
            pos.sendCommand(command);
            upCommand = pos.receiveCommandWaitResult(60);
            return upCommand;
        }
        /// <summary>
        /// Sets the state that the next EMVCvmSetPin call reads: SET gives mode 01, and CANCEL or
        /// WAITING gives 00.
        /// </summary>
        public static void setCVMTradeState(DoEmvApp.EmvTradeState emvTradeState) {
            Constants.emvTradeState = emvTradeState;
        }

        public static DoEmvApp.EmvTradeState getCVMTradeState() {
            return Constants.emvTradeState;
        }
        /**
         * contact 
         * Offline Encrypted PIN
         * @param pos
         * @return
         */
        public static CommandUplink EMVCvmSetPin(VPos pos, string pin,bool isExcrypted)
        {
            // Payload layout: mode byte, PIN length, PIN as UTF-8, 0x01, then 0x01 for encrypted
            // or 0x00 for clear. For example, PIN "1234" sent encrypted after SET is 01 04 31 32
            // 33 34 01 01.
            CommandDownlink command = null;
            CommandUplink uploadCommand = null;
            int idx = 0;
            var data = new byte[512];

            // Any state other than SET, including WAITING, leaves mode 00.
            string pinmode = "00";
            if (Constants.emvTradeState == DoEmvApp.EmvTradeState.CANCEL) {
                pinmode = "00";
            } else if (Constants.emvTradeState == DoEmvApp.EmvTradeState.SET ) {
                pinmode = "01";
            }

            Tip.d("pinmode = " + pinmode );


            // The state is cleared right after it is read, so one SET affects only one call, and
            // the next call sends 00 unless SET is applied again.
            Constants.emvTradeState = DoEmvApp.EmvTradeState.WAITING;

            data[idx++] = Util.HexStringToByteArray(pinmode)[0];

            // An empty PIN sends four bytes: mode, 00, 01, 00. A null PIN goes to the else branch,
            // where Encoding.UTF8.GetBytes throws.
            if (pin == "")
            {
                data[idx++] = 0x00;
                data[idx++] = 0x01;
                data[idx++] = 0x00;

                byte[] send = new byte[idx];
                Array.Copy(data, 0, send, 0, idx);
                command = new CommandDownlink(22, 52, 60, send);
                pos.sendCommand(command);
                uploadCommand = pos.receiveCommandWaitResult(60);
            }
            else
            {
                var pbs = Encoding.UTF8.GetBytes(pin);
                // The length is cast to one byte. PIN bytes plus the four framing bytes must fit
                // in the 512-byte buffer.
                data[idx++] = (byte)pbs.Length;
                Array.Copy(pbs, 0, data, idx, pbs.Length);
                idx += pbs.Length;

                data[idx++] = 0x01;
                if (isExcrypted)
                {
                    Tip.d("[cvm pin encrypt]--->>");
                    data[idx++] = 0x01;
                }
                else {
                    Tip.d("[cvm pin clear]--->>");
                    data[idx++] = 0x00;
                }


                byte[] send = new byte[idx];
                Array.Copy(data, 0, send, 0, idx);
                command = new CommandDownlink(22, 52, 60, send);
                pos.sendCommand(command);
                uploadCommand = pos.receiveCommandWaitResult(60);
            }

            return uploadCommand;
        }



		
        /**
         * buildPinBlock
         * @param pin
         * @return 
         */
        public static string buildCvmPinBlock(string pin) {
            // An empty RandomData makes Substring(0, 16) throw below, so encryptData needs at
            // least 16 characters under RandomData. isOnline and pinTryLimit are only logged.
            string randomData = (!encryptData.ContainsKey("RandomData") || encryptData["RandomData"] == null ) ? "" : encryptData["RandomData"];
            string pan = (!encryptData.ContainsKey("PAN") || encryptData["PAN"] == null ) ? "" : encryptData["PAN"];
            string AESKey = (!encryptData.ContainsKey("AESKey") || encryptData["AESKey"] == null ) ? "" : encryptData["AESKey"];
            string isOnline = (!encryptData.ContainsKey("isOnlinePin") || encryptData["isOnlinePin"] == null) ? "" : encryptData["isOnlinePin"];
            string pinTryLimit = (!encryptData.ContainsKey("pinTryLimit") || encryptData["pinTryLimit"] == null) ? "" : encryptData["pinTryLimit"];


            Tip.d("buildCvmPinBlock---->>>");
            Tip.d("     randomData length=" + randomData.Length);
            Tip.d("     pan length=" + pan.Length);
            Tip.d("     AESKey length=" + AESKey.Length);
            Tip.d("     isOnline=" + isOnline);
            Tip.d("     pinTryLimit=" + pinTryLimit);
		
            int pinLen = pin.Length;
            // Builds a 32-character plain block: "4", the PIN length as one hex digit, the PIN,
            // "A" padding up to 16 characters, then the first 16 RandomData characters. For
            // example, PIN 1234 gives 441234AAAAAAAAAA followed by 16 random characters.
            pin = "4" + pinLen.ToString("X") + pin;

            for (int i = 0; i < 14 - pinLen; i++)
            {
                pin += "A";
            }
            pin += randomData.Substring(0, 16);
            Tip.d("pinblock  length=" + pin.Length);
            string pinCard = "";
            var panLen = pan.Length;
            int pre = 0;
            // The PAN field is also 32 characters. A PAN shorter than 12 digits becomes "0", zeros
            // up to 12 digits, the PAN, then 19 zeros. A longer PAN becomes the count of digits
            // beyond 12, the PAN, then zeros. For example, a 16-digit PAN gives "4", the PAN and
            // 15 zeros.
            if (panLen < 12)
            {
                pinCard = "0";
                for (int i = 0; i < 12 - panLen; i++)
                {
                    pinCard += "0";
                }
                pinCard = pinCard + pan + "0000000000000000000";
            }
            else
            {
                pre = pan.Length - 12;
                pinCard = pre.ToString() + pan;
                for (int i = 0; i < 31 - panLen; i++)
                {
                    pinCard += "0";
                }
            }

            Tip.d("pan b length=" + pinCard.Length);
            // The plain block is encrypted under AESKey and combined with the PAN field by
            // Util.xor16. That result is encrypted again, so the returned hex depends on both PIN
            // and PAN.
            string es_pin = Util.byteArray2Hex(CryptionAES.AESEncrypt_ECB(pin, AESKey));

            pin = Util.xor16(Util.HexStringToByteArray(es_pin), Util.HexStringToByteArray(pinCard));

            string newPin = Util.byteArray2Hex(CryptionAES.AESEncrypt_ECB(pin, AESKey));
            return newPin;
        }
    }
}
