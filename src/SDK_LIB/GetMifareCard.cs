/*
 * Runs MIFARE contactless-card operations on a VPos device and reports the results through a
 * BRIRIVEXService. The first two hex characters of paras choose the operation. searchMifareCard
 * appends fields for that operation from the service (block address, key value, length), sends the
 * hex as one downlink and waits for the uplink. doSearchMifareCard then parses the reply by the
 * same prefix and calls the matching service callback. Replies update the shared status field, and
 * a poll ("01") stores the card UID and its length, which a later verify ("02") request embeds, so
 * a poll must come before a verify.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SDK_LIB
{
  internal class GetMifareCard
    {

        /// <summary>
        /// Source of the request fields (block address, key value, length) and the target of every
        /// result callback and error report.
        /// </summary>
        private BRIRIVEXService esc;

        /// <summary>
        /// Two-character status of the latest reply. analyCom sets it first, from byte 1 or from
        /// the last byte for batch replies, and each parser branch then sets it again.
        /// </summary>
        private string status = "";
        private string cardType = "";
        /// <summary>
        /// UID length and UID hex kept from the last successful poll; they are zero and empty until
        /// then, and each verify request copies them in.
        /// </summary>
        private int cardUidLen = 0;
        private String cardUid = "";
        /// <summary>
        /// Hex data from the last successful "03" block read.
        /// </summary>
        private String cardData = "";

        /// <summary>
        /// Returns the status from the most recent reply, or an empty string if no reply has come
        /// yet.
        /// </summary>
        public  String getStatus()
        {
            return status;
        }


        /// <summary>
        /// Card type codes take implicit values from 0 in declaration order, e.g.
        /// NFC_CARD_MIFARE_PLUS_2K is 10 (0x0A) and NFC_CARD_MIFARE_SMART_MX_4K is 15 (0x0F).
        /// </summary>
        public enum mafirCardType
        {
            NFC_CARD_BEGIN,//00
            NFC_CARD_MIFARE_DESFIRE_CL1,
            NFC_CARD_MIFARE_DESFIRE_CL2,
            NFC_CARD_MIFARE_ULTRALIGHT,
            NFC_CARD_MIFARE_MINI,
            NFC_CARD_MIFARE_MINI_CL2,
            NFC_CARD_MIFARE_CLASSIC_1K,
            NFC_CARD_MIFARE_CLASSIC_4K,
            NFC_CARD_MIFARE_CLASSIC_1K_CL2,
            NFC_CARD_MIFARE_CLASSIC_4K_CL2,
            NFC_CARD_MIFARE_PLUS_2K,//0A 10
            NFC_CARD_MIFARE_PLUS_4K,
            NFC_CARD_MIFARE_PLUS_CL2_2K,
            NFC_CARD_MIFARE_PLUS_CL2_4K,
            NFC_CARD_MIFARE_SMART_MX_1K,
            NFC_CARD_MIFARE_SMART_MX_4K,//0F 15
            NFC_CARD_MIFARE_SMART_MX_CL2,
            NFC_CARD_MIFARE_TNP3xxx,
            NFC_CARD_MIFARE_CLASSIC_1K_PLUS_2K,
            NFC_CARD_MIFARE_CLASSIC_4K_PLUS_4K,
            NFC_CARD_MIFARE_CLASSIC_1K_CL2_PLUS_CL2_2K,//14  20
            NFC_CARD_MIFARE_CLASSIC_4K_CL2_PLUS_CL2_4K,
            NFC_CARD_QUICK_PASS,
            NFC_CARD_END,   // 16        22
        };

        ArrayList mfaireType = new ArrayList();


        public GetMifareCard(BRIRIVEXService esc)
        {
            this.esc = esc;

        }

        /// <summary>
        /// Builds the 16-byte value-block image for a numeric write: value, its bitwise inverse,
        /// value again, then address, inverted address, address, inverted address. Value and
        /// inverse are 8 hex digits each and pass through Util.getArray and Util.getReverseValue
        /// before joining. Example: data "100" gives 00000064 and inverse FFFFFF9B, and block
        /// address "05" gives a tail of "05FA05FA". data must parse as an Int32; the "04" branch
        /// checks this with Util.isInteger before calling.
        /// </summary>
        public String getWriteData(string data)
        {
            int da = Convert.ToInt32(data);
            string valueO = da.ToString("X");

            // Left-fills with '0' to 8 hex digits (4 bytes); 100 prints as "64" and becomes
            // "00000064".
            int length = valueO.Length;
            if (valueO.Length < 8)
            {
                for (int i = 0; i < 8 - length; i++)
                {
                    valueO = "0" + valueO;
                }
            }
            Tip.i("valueO:" + valueO);


            // ~da flips all 32 bits, giving -(da+1). ToString("X") prints a negative int as its
            // 32-bit two's complement, so -101 is already the 8 digits "FFFFFF9B" and needs no
            // fill.
            int yi = ~da;
            string valueS = yi.ToString("X");

            length = valueS.Length;
            if (valueS.Length < 8)
            {
                for (int i = 0; i < 8 - length; i++)
                {
                    valueS = "0" + valueS;
                }
            }
            Tip.i("valueS:" + valueS);
            string addr = esc.getBlockaddr();
            // The block address is parsed as hex, so "0A" is 10.
            int addr1 = Convert.ToInt32(addr, 16);
            Tip.d("a:" + addr1.ToString());
            int addr2 = ~addr1;
            Tip.i("addr2:" + addr2.ToString());
            // Masking keeps only the low byte of the inverted address; without it the negative int
            // would print as 8 hex digits. For address 5, ~5 is -6 and -6 & 0xFF is 0xFA.
            addr2 = addr2 & 0xFF;
            string addr3 = addr2.ToString("X");
            Tip.i("addr2:" + addr2.ToString());
            length = addr3.Length;
            // Fills to two digits so each address field is one byte; 0x0A prints as "A" and
            // becomes "0A".
            if (length < 2)
            {
                for (int i = 0; i < 2 - length; i++)
                {
                    addr3 = "0" + addr3;
                }
            }
            String str = "";
            // The tail uses the address string exactly as the service returns it, so it must
            // already be two hex characters; searchMifareCard rejects longer ones.
            String extra = esc.getBlockaddr() + addr3 + esc.getBlockaddr() + addr3;

            string[] dataOArr = Util.getArray(valueO);

            string[] dataREndOArr = Util.getReverseValue(dataOArr);

            string[] dataSArr = Util.getArray(valueS);
            string[] dataRSArr = Util.getReverseValue(dataSArr);
            for (int i = 0; i < dataREndOArr.Length; i++)
            {
                str += dataREndOArr[i];
            }
            for (int i = 0; i < dataRSArr.Length; i++)
            {
                str += dataRSArr[i];
            }
            for (int i = 0; i < dataREndOArr.Length; i++)
            {
                str += dataREndOArr[i];
            }

            str += extra;

            return str;
        }

        /// <summary>
        /// Completes the request hex for the operation named by the prefix of paras, sends it, and
        /// returns the reply. Invalid input is reported through esc.onError and yields null with
        /// nothing sent. Prefixes without a branch here, such as "01", "06", "0E", "10" and "11",
        /// go out unchanged. The reply wait uses a fixed 30; timeout is only passed to the
        /// CommandDownlink.
        /// </summary>
        private CommandUplink searchMifareCard(VPos pos, String paras, int timeout)
        {
            CommandDownlink downlink = null;
            CommandUplink uPlink = null;

            // Key value from the service; most branches use it as the data field of the operation.
            string data = esc.getKeyValue();


            // The block address must fit one byte (at most two hex characters). This check runs
            // for every operation, including ones that send no address.
            if (esc.getBlockaddr().Length > 2)
            {
                esc.onError(BRIRIVEXService.Error.INPUT_INVALID);
                return null;
            }



            if (paras.StartsWith("02"))
            {

                // Verify request: block address, UID length, UID, then a key of exactly 12 hex
                // characters (6 bytes). Longer keys are rejected; shorter ones are right-filled
                // with 'f', so "A0A1A2" gains six 'f' characters, and a filled key ends up
                // lowercase.
                if (data.Length > 12)
                {
                    esc.onError(BRIRIVEXService.Error.INPUT_INVALID);
                    return null;
                }
                else
                {

                    int length = data.Length % 12;
                    if (length != 0)
                    {
                        for (int i = 0; i < 12 - length; i++)
                        {
                            data = data.ToLower() + "F".ToLower();
                            Tip.i("da:" + data);
                        }

                    }


                    // The UID length goes in as one byte. Lengths 1 to 15 need a leading '0' (4
                    // becomes "04"); 16 and above already print as two digits. Both values come
                    // from the last "01" reply.
                    if (cardUidLen < 16 && cardUidLen > 0)
                    {
                        paras = paras + esc.getBlockaddr() + "0" + cardUidLen.ToString("X") + cardUid + data;
                    }
                    else
                    {
                        paras = paras + esc.getBlockaddr() + cardUidLen.ToString("X") + cardUid + data;
                    }

                    Tip.i("pa2:" + paras);
                }

            }

            else if (paras.StartsWith("03"))
            {

                // Read request: only the block address is added.
                paras = paras + esc.getBlockaddr();
                Tip.i("pa3:" + paras);

            }
            else if (paras.StartsWith("04"))
            {
                Tip.i("04");
                string parData = "";

                Tip.i("04 data:" + data);
                // Numeric data is written as a value block built by getWriteData; anything else is
                // sent as raw block hex.
                if (Util.isInteger(data))
                {
                    Tip.i("04 data1:" + data);
                    parData = getWriteData(data);
                    paras = paras + esc.getBlockaddr() + parData;
                }
                else
                {
                    Tip.i("04 data2:" + data);

                    // Raw data shorter than 32 hex characters (16 bytes) is right-filled with 'f',
                    // so 10 characters gain 22; longer data is sent unchanged.
                    int length = data.Length % 32;
                    if (data.Length < 32)
                    {
                        if (length != 0)
                        {
                            for (int i = 0; i < 32 - length; i++)
                            {
                                data = data.ToLower() + "F".ToLower();
                                Tip.i("da:" + data);
                            }

                        }
                    }
                    paras = paras + esc.getBlockaddr() + data;
                }
                Tip.i("parData:" + parData);
                Tip.i("pa4:" + paras);
            }
            else if (paras.StartsWith("05"))
            {
                Tip.i("05 data:" + data);
                // Data is appended as given, with no length check or fill.
                paras = paras + esc.getBlockaddr() + data;
            }
            else if (paras.StartsWith("07"))
            {
                paras = paras + esc.getBlockaddr() + "";
            }
            else if (paras.StartsWith("08"))
            {
                // Here the key value comes before the block address, the reverse of the other
                // branches.
                paras = paras + esc.getKeyValue() + esc.getBlockaddr();
            }
            else if (paras.StartsWith("0B"))
            {
                // Data shorter than 8 hex characters (4 bytes) is right-filled with 'f'; longer
                // data is not rejected and is sent whole.
                if (data.Length < 8)
                {
                    int length = data.Length % 8;
                    for (int i = 0; i < 8 - length; i++)
                    {
                        data = data.ToLower() + "F".ToLower();
                        Tip.i("da:" + data);
                    }

                }

                paras = paras + esc.getBlockaddr() + data;
            }
            else if (paras.StartsWith("0D"))
            {
                // Same 8-character field as "0B", but data that is too long is rejected here, and
                // no block address is added.
                if (data.Length > 8)
                {
                    esc.onError(BRIRIVEXService.Error.INPUT_INVALID);
                    return null;
                }
                else
                {
                    if (data.Length < 8)
                    {
                        int length = data.Length % 8;
                        for (int i = 0; i < 8 - length; i++)
                        {
                            data = data.ToLower() + "F".ToLower();
                            Tip.i("da:" + data);
                        }

                    }
                    paras = paras + data;
                }

            }
            else if (paras.StartsWith("0F"))
            {
                /**
                 * for transferMifareData
                 */

                String len = (esc.getMafireLen()).ToString("X");

                // The length from getMafireLen is written as 8 hex digits, so 300 becomes
                // "0000012C"; a length needing more digits is rejected. The string then goes
                // through Util.getReverseData, and the key value is appended after it.
                int length = len.Length;
                if (length < 8)
                {
                    for (int i = 0; i < 8 - length; i++)
                    {
                        len = "0" + len;
                    }
                }
                else if (length - 8 > 0)
                {
                    esc.onError(BRIRIVEXService.Error.INPUT_INVALID);
                    return null;
                }
                len = Util.getReverseData(len);
                paras = paras + len + esc.getKeyValue();
            }

            // By now paras must be an even-length hex string, since it is decoded to bytes for the
            // downlink payload.
            downlink = new CommandDownlink(23,
                    128,
                    timeout,
                    Util.HexStringToByteArray(paras));
            pos.sendCommand(downlink);
            uPlink = pos.receiveCommandWaitResult(30);

            return uPlink;
        }

        /// <summary>
        /// Runs one operation end to end: builds and sends the request, checks the reply, then
        /// parses it by the prefix of paras and reports through one esc callback. A null reply,
        /// which also follows rejected input, disconnects the service. A reply that esc.checkCmdId
        /// rejects returns with no callback. A non-zero result() sends null or false to the
        /// callback; most prefixes do the same when status is not "00".
        /// </summary>
        public void doSearchMifareCard(VPos pos, String paras, int timeout)
        {
            CommandUplink uPlink = searchMifareCard(pos, paras, timeout);

            if (uPlink == null)
            {
                esc.disConnect();
                return;

            }

            bool sucDes = esc.checkCmdId(uPlink);
            if (!sucDes)
            {
                return;
            }



            if (uPlink != null)
            {
                String commandCode = Util.byteArray2Hex(uPlink.getBytes(0, uPlink.length()));
                Tip.i("commandCode:" + commandCode);
                // analyCom sets status before any branch below reads it; the branches then set it
                // again.
                analyCom(uPlink, paras);
            }

            // Single-operation replies are read from byte 1 onward; byte 0 is skipped.
            int offset = 1;
            string statuString = null;

            // Batch write reply: a run of 2-byte records, block status then sector status, joined
            // as comma-separated "block:status" pairs. Example: bytes 04 00 05 00 give
            // "04:00,05:00", and the last pair's "00" maps to "SUCCESS". The callback receives
            // that name, a colon and the whole reply hex.
            if (paras.StartsWith("11"))
            {
                if (uPlink.result() == 0)
                {
                    String commandCode1 = Util.byteArray2Hex(uPlink.getBytes(0, uPlink.length()));

                    int len2 = commandCode1.Length / 2;
                    Dictionary<string, string> map = new Dictionary<string, string>();
                    offset = 0;


                    string dataResult = "";
                    while (offset < len2)
                    {
                        var blockStatus = Util.byteArray2Hex(uPlink.getBytes(offset, 1));//block  status
                        offset += 1;
                        var secStatus = Util.byteArray2Hex(uPlink.getBytes(offset, 1));//sec  status
                        offset += 1;
                        dataResult += (dataResult == "" ? "" : ",") + blockStatus + ":" + secStatus;
                        if (offset == len2)
                        {// last 
                            // status is assigned before batchstatusCodeAnaly is called, because
                            // that method switches on the field, not on its argument.
                            status = secStatus;
                            statuString = batchstatusCodeAnaly(secStatus);
                        }
                    }


                    map.Add("data", dataResult);

                    esc.onBatchWriteMifareCardResult(statuString + ":" + commandCode1, map);
                }
                else
                {
                    esc.onBatchWriteMifareCardResult(null, null);
                }

            }
            // Batch read reply: 18-byte records of block status, sector status and 16 data bytes,
            // joined as "block:status:data". The status is taken only when a record ends exactly
            // at the end of the reply, so a reply length that is not a multiple of 18 leaves
            // statuString null.
            if (paras.StartsWith("10"))
            {
                if (uPlink.result() == 0)
                {
                    String commandCode1 = Util.byteArray2Hex(uPlink.getBytes(0, uPlink.length()));
                    int len = commandCode1.Length / 2;
                    Dictionary<string, string> map = new Dictionary<string, string>();
                    offset = 0;

                    string dataResult = "";
                    while (offset < len)
                    {
                        var blockStatus = Util.byteArray2Hex(uPlink.getBytes(offset, 1));//block  status
                        offset += 1;
                        var secStatus = Util.byteArray2Hex(uPlink.getBytes(offset, 1));//sec  status 
                        offset += 1;
                        var data = Util.byteArray2Hex(uPlink.getBytes(offset, 16));// data
                        var da = blockStatus + ":" + secStatus + ":" + data;
                        dataResult += (dataResult == "" ? "" : ",") + da;
                        offset += 16;
                        if (offset == len)
                        {// last 
                            status = secStatus;
                            statuString = batchstatusCodeAnaly(secStatus);
                        }
                    }
                    map.Add("data", dataResult);
                    esc.onBatchReadMifareCardResult(statuString + ":" + commandCode1, map);
                }
                else
                {
                    esc.onBatchReadMifareCardResult(null, null);
                }
            }
            // Poll reply layout from byte 1: status, card type, 2-byte ATQA, 1-byte SAK, UID
            // length, UID, ATS length, ATS. With a 4-byte UID, the UID takes bytes 7 to 10 and the
            // ATS length is byte 11.
            if (paras.StartsWith("01"))
            {
                if (uPlink.result() == 0)
                {
                    // The leading '0' makes status bytes 0 to 15 read "00" to "0F".
                    status = "0" + uPlink.getByte(offset++).ToString("X");
                    cardType = uPlink.getByte(offset++).ToString("X");
                    var cardAtqa = Util.byteArray2Hex(uPlink.getBytes(offset, 2));//ATQA
                    offset += 2;
                    var cardSak = Util.byteArray2Hex(uPlink.getBytes(offset, 1));//SAK
                    Tip.i("status+:" + status + "type:" + cardType + "atqa" + cardAtqa + "sak:" + cardSak);
                    offset += 1;

                    // Kept in fields rather than locals so that the next verify ("02") request can
                    // embed them.
                    cardUidLen = uPlink.getByte(offset++);
                    cardUid = Util.byteArray2Hex(uPlink.getBytes(offset, cardUidLen));//卡片UID
                    offset += cardUidLen;

                    int cardAtsLen = uPlink.getByte(offset++);
                    string cardAts = "";
                    if (cardAtsLen != 0)
                    {

                        cardAts = Util.byteArray2Hex(uPlink.getBytes(offset, cardAtsLen));
                    }

                    Tip.i("cardlen:" + cardUidLen + " cad:" + cardUid);

                    Dictionary<string, string> map = new Dictionary<string, string>();
                    // A status other than "00" still reports all the card fields, only with a
                    // failure message.
                    if (status.Equals("00"))
                    {
                        map.Add("status", "poll card success!");
                    }
                    else
                    {
                        map.Add("status", "poll card fail!");
                    }
                    map.Add("cardType", cardType);
                    map.Add("ATQA", cardAtqa);
                    map.Add("SAK", cardSak);
                    map.Add("cardUidLen", "" + cardUidLen);
                    map.Add("cardUid", cardUid);
                    // Both branches add the same keys, so cardAtsLen and cardAts are always
                    // present, and cardAts is empty when the length is 0.
                    if (cardAtsLen != 0)
                    {
                        map.Add("cardAtsLen", "" + cardAtsLen);
                        map.Add("cardAts", cardAts);
                    }
                    else if (cardAtsLen == 0)
                    {
                        map.Add("cardAtsLen", "" + cardAtsLen);
                        map.Add("cardAts", cardAts);
                    }
                    esc.onSearchMifareCardResult(map);
                }
                else
                {
                    esc.onSearchMifareCardResult(null);
                }

            }
            else if (paras.StartsWith("0E"))
            {
                // Finish reply: true only when the reply succeeds and status is "00".
                if (uPlink.result() == 0)
                {
                    status = "0" + uPlink.getByte(offset++).ToString("X");

                    if (status.Equals("00"))
                    {
                        esc.onFinishMifareCardResult(true);
                    }
                    else
                    {
                        esc.onFinishMifareCardResult(false);
                    }
                }
                else
                {
                    esc.onFinishMifareCardResult(false);
                }
            }
            else if (paras.StartsWith("02"))
            {
                // Verify reply: true only when the reply succeeds and status is "00".
                if (uPlink.result() == 0)
                {
                    status = "0" + uPlink.getByte(offset++).ToString("X");
                    if (status.Equals("00"))
                    {
                        esc.onVerifyMifareCardResult(true);
                    }
                    else
                    {
                        esc.onVerifyMifareCardResult(false);
                    }
                }
                else
                {
                    esc.onVerifyMifareCardResult(false);
                }

            }
            else if (paras.StartsWith("03"))
            {
                string addr = "";

                if (uPlink.result() == 0)
                {

                    // Read reply: status at byte 1, block address at byte 2, data length at byte
                    // 3, data from byte 4. offset is not moved past the address, so the later
                    // reads use offset + 1 and offset + 2.
                    status = "0" + uPlink.getByte(offset++).ToString("X");
                    if (status.Equals("00"))
                    {
                        addr = Util.byteArray2Hex(uPlink.getBytes(offset, 1));//扇区地址
                        int cardDataLen = uPlink.getByte(offset + 1);
                        cardData = Util.byteArray2Hex(uPlink.getBytes(offset + 2, cardDataLen));
                        Tip.i("cardDa:" + cardData);
                        Dictionary<string, string> map = new Dictionary<string, string>();
                        map.Add("addr", addr);
                        map.Add("cardDataLen", "" + cardDataLen);
                        map.Add("cardData", cardData);
                        esc.onReadMifareCardResult(map);
                    }
                    else
                    {
                        esc.onReadMifareCardResult(null);
                    }

                }
                else
                {
                    esc.onReadMifareCardResult(null);
                }
            }
            else if (paras.StartsWith("04"))
            {
                if (uPlink.result() == 0)
                {
                    status = "0" + uPlink.getByte(offset++).ToString("X");
                    if (status.Equals("00"))
                    {
                        esc.onWriteMifareCardResult(true);
                    }
                    else
                    {
                        esc.onWriteMifareCardResult(false);
                    }
                }
                else
                {
                    esc.onWriteMifareCardResult(false);
                }
            }
            else if (paras.StartsWith("05"))
            {
                if (uPlink.result() == 0)
                {
                    // Operate reply: command byte at byte 2 and block address at byte 3.
                    status = "0" + uPlink.getByte(offset++).ToString("X");

                    string cmd = "";
                    string blockAddr = "";
                    if (status.Equals("00"))
                    {
                        cmd = Util.byteArray2Hex(uPlink.getBytes(offset, 1));
                        Tip.i("05 cmd2:" + cmd);
                        offset++;
                        blockAddr = Util.byteArray2Hex(uPlink.getBytes(offset, 1));//扇区地址
                        Tip.i("05 block:" + blockAddr);

                        Dictionary<string, string> map = new Dictionary<string, string>();
                        map.Add("Cmd", cmd);
                        map.Add("blockAddr", blockAddr);
                        esc.onOperateMifareCardResult(map);
                    }
                    else
                    {
                        esc.onOperateMifareCardResult(null);
                    }

                }
                else
                {
                    esc.onOperateMifareCardResult(null);
                }
            }
            else if (paras.StartsWith("06"))
            {
                if (uPlink.result() == 0)
                {
                    // Version reply: length at byte 2, version bytes from byte 3.
                    status = "0" + uPlink.getByte(offset++).ToString("X");

                    if (status.Equals("00"))
                    {
                        int versionLen = uPlink.getByte(offset++);
                        string cardVersion = Util.byteArray2Hex(uPlink.getBytes(offset, versionLen));
                        Dictionary<string, string> map = new Dictionary<string, string>();

                        map.Add("versionLen", "" + versionLen);
                        map.Add("cardVersion", cardVersion);


                        esc.getMifareCardVersion(map);
                    }
                    else
                    {
                        esc.getMifareCardVersion(null);
                    }
                }
                else
                {
                    esc.getMifareCardVersion(null);
                }
            }
            else if (paras.StartsWith("07"))
            {
                if (uPlink.result() == 0)
                {
                    // Read-data reply: block address at byte 2, data length at byte 3, data from
                    // byte 4.
                    status = "0" + uPlink.getByte(offset++).ToString("X");

                    if (status.Equals("00"))
                    {
                        string blockAddr = Util.byteArray2Hex(uPlink.getBytes(offset, 1));
                        offset++;
                        int dataLen = uPlink.getByte(offset++);
                        string data = Util.byteArray2Hex(uPlink.getBytes(offset, dataLen));
                        Dictionary<string, string> map = new Dictionary<string, string>();
                        map.Add("blockAddr", blockAddr);
                        map.Add("dataLen", "" + dataLen);
                        map.Add("cardData", data);


                        esc.getMifareReadData(map);
                    }
                    else
                    {
                        esc.getMifareReadData(null);
                    }
                }
                else
                {
                    esc.getMifareReadData(null);
                }
            }
            else if (paras.StartsWith("08"))
            {
                if (uPlink.result() == 0)
                {
                    // Fast-read reply: start address at byte 2, end address at byte 3, length at
                    // byte 4, data from byte 5.
                    status = "0" + uPlink.getByte(offset++).ToString("X");

                    if (status.Equals("00"))
                    {
                        string startAddr = Util.byteArray2Hex(uPlink.getBytes(offset++, 1));
                        string endAddr = Util.byteArray2Hex(uPlink.getBytes(offset++, 1));
                        int dataLen = uPlink.getByte(offset++);
                        string data = Util.byteArray2Hex(uPlink.getBytes(offset, dataLen));
                        Dictionary<string, string> map = new Dictionary<string, string>();

                        map.Add("startAddr", startAddr);
                        map.Add("endAddr", endAddr);
                        map.Add("dataLen", "" + dataLen);
                        map.Add("cardData", data);

                        esc.getMifareFastReadData(map);
                    }
                    else
                    {
                        esc.getMifareFastReadData(null);
                    }
                }
                else
                {
                    esc.getMifareFastReadData(null);
                }
            }
            else if (paras.StartsWith("0B"))
            {
                if (uPlink.result() == 0)
                {
                    // On success only the block address at byte 2 is reported; failures send null.
                    status = "0" + uPlink.getByte(offset++).ToString("X");

                    if (status.Equals("00"))
                    {
                        string blockAddr = Util.byteArray2Hex(uPlink.getBytes(offset, 1));
                        esc.writeMifareULData(blockAddr);
                    }
                    else
                    {
                        esc.writeMifareULData(null);
                    }
                }
                else
                {
                    esc.writeMifareULData(null);
                }
            }
            else if (paras.StartsWith("0D"))
            {
                if (uPlink.result() == 0)
                {
                    status = "0" + uPlink.getByte(offset++).ToString("X");

                    if (status.Equals("00"))
                    {
                        // dataLen is written as "0x" followed by the decimal count, so 4 gives
                        // "0x4".
                        int dataLen = uPlink.getByte(offset++);
                        string data = Util.byteArray2Hex(uPlink.getBytes(offset, dataLen));

                        Dictionary<string, string> map = new Dictionary<string, string>();
                        map.Add("dataLen", "0x" + dataLen);
                        map.Add("pack", data);

                        esc.verifyMifareULData(map);
                    }
                    else
                    {
                        esc.verifyMifareULData(null);
                    }
                }
                else
                {
                    esc.verifyMifareULData(null);
                }
            }
            else if (paras.StartsWith("0F"))
            {
                if (uPlink.result() == 0)
                {
                    status = "0" + uPlink.getByte(offset++).ToString("X");

                    if (status.Equals("00"))
                    {

                        // Bytes 2 to 5 hold the response length, read as big-endian hex, so 00 00
                        // 01 2C gives 300.
                        byte[] len1 = uPlink.getBytes(offset, 4);
                        String lenStr = Util.byteArray2Hex(len1);
                        Tip.i("result:" + Util.byteArray2Hex(len1) + "==" + len1.Length);

                        int responseLen = Convert.ToInt32(lenStr, 16);
                        Tip.i("0f=========responseLen:" + responseLen);
                        offset += 4;

                        // Substring(12) drops the first 6 bytes (12 hex characters): byte 0, the
                        // status and the 4-byte length, leaving only the payload.
                        string data = Util.byteArray2Hex(uPlink.getBytes(0, uPlink.length())).Substring(12);

                        esc.transferMifareData("len:" + responseLen + "\ndata:" + data);
                    }
                    else
                    {
                        esc.transferMifareData(null);
                    }
                }
                else
                {
                    esc.transferMifareData(null);
                }
            }

        }

        /// <summary>
        /// Sets status from a reply. Batch replies ("11", "10") end with a status byte, so the last
        /// byte is taken as two hex characters; other replies carry it at byte 1, printed with a
        /// leading '0'.
        /// </summary>
        private void analyCom(CommandUplink uc, string paras)
        {
            if (paras.StartsWith("11")
                    || paras.StartsWith("10"))
            {
                String commandCode = Util.byteArray2Hex(uc.getBytes(0, uc.length()));

                int len = commandCode.Length / 2;
                status = Util.byteArray2Hex(uc.getBytes(len - 1, 1));
            }
            else
            {

                status = "0" + uc.getByte(1).ToString("X");
            }
            Tip.i("statusCode:" + status);
        }

        /// <summary>
        /// Maps a two-character status to a name; codes not listed give null. The switch reads the
        /// status field, so callers assign status first, and the argument itself is not used.
        /// </summary>
        private string batchstatusCodeAnaly(string statusCod)
        {
            string strStatus = null;
            switch (status)
            {

                case "00":
                    strStatus = "SUCCESS";
                    break;
                case "01":
                    strStatus = "NFC_MIFARE_PARAM_ERROR";
                    break;
                case "02":
                    strStatus = "NFC_MIFARE_TIMEOUT_ERROR";
                    break;
                case "03":
                    strStatus = "NFC_MIFARE_CRC_ERROR";
                    break;
                case "04":
                    strStatus = "NFC_MIFARE_NACK_ERROR";
                    break;
                case "05":
                    strStatus = "NFC_MIFARE_POLL_ERROR";
                    break;
                case "06":
                    strStatus = "NFC_MIFARE_OPERATION_ERROR";
                    break;

                case "07":
                    strStatus = "NFC_MIFARE_ERROR_END";
                    break;
                case "0E":
                    strStatus = "NFC_ERR_ERROR";
                    break;
                case "0F":
                    strStatus = "NFC_ERR_BLOCK_ADDR";
                    break;
                case "10":
                    strStatus = "NFC_ERR_READ_FAIL";
                    break;
                case "FF":
                    strStatus = "NFC_ERR_WRITE_FAIL";
                    break;
            }
            return strStatus;
        }
    }
}
