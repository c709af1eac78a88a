/*
 * Sends commands to a payment device over a transport that subclasses supply through open, close,
 * read and write, receives its replies with timeouts, and runs firmware upgrades. sendCommand
 * writes a frame either unchanged or, in secure mode, as a new 0x4d frame whose body is AES-CBC
 * ciphertext over a length, a SHA-1 digest and the payload; DecryptCmd reverses this on receipt.
 * Each receive runs receivePacket on a background task while the caller polls receivePacketOk,
 * with needQuit as the shared cancel flag and p and read_buf holding the result.
 * receiveCommandWaitResult builds on receiveCommand to poll through waiting states and join
 * multi-part data. setupdateData must load an image before updrader walks its records; the
 * secure-mode flag and session key are static, so every instance shares them.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;

namespace SDK_LIB
{
/// <summary>
/// Subclasses bind it to one transport; everything else here drives that transport only through the
/// abstract members below.
/// </summary>
public abstract class VPos : IDisposable
{
    /// <summary>
    /// Set by the background receive task once read() has returned; the receive loops poll it to
    /// know when p and read_buf are ready.
    /// </summary>
    private bool receivePacketOk = false;
    private bool crcError = false;
    /// <summary>
    /// Cancel flag shared between callers and the receive loops; a loop that times out also sets it
    /// before waiting on its task.
    /// </summary>
    private bool needQuit = false;
    private int timeout = 10;
    /// <summary>
    /// Parsed result of the last receive, written by receivePacketRun and by
    /// receiveCommandWaitResult when it rebuilds a multi-part reply.
    /// </summary>
    private Packet p = null;

    private bool update = false;

    /// <summary>
    /// Bytes of the upgrade image not yet walked; UpgradeProcess loops until this reaches zero.
    /// </summary>
    private int g_UpgPackDataLen = 0;
    /// <summary>
    /// Image length fixed by setupdateData, used as the denominator for progress.
    /// </summary>
    private int upgPack_totalLen = 0;
    private byte[] g_UpgPackData = new byte[0];
    /// <summary>
    /// Offset of the next type-length-value record in g_UpgPackData.
    /// </summary>
    private int g_UpgPackDataIndex = 0;
    /// <summary>
    /// Raw bytes from the last read(), kept before any decryption so upgrade replies can be
    /// inspected byte by byte.
    /// </summary>
    private byte[] read_buf = new byte[0];

    public enum UPDATE_STATE : int
    {
        SUCCESS = 0,
        FAIL = 1,
        LOWPOWER = 2,
        PACKED_ERROR = 3,
        AGAIN = 4,
        USBRECONNECT = 5,
    }

	public abstract bool open();

	public abstract void close();

	public abstract byte[] read();

	public abstract void write(byte[] msgArr);

	public abstract void disconnect();

    protected VPos()
    {
    }

    public abstract void Dispose();

    /// <summary>
    /// Resets the per-receive state; each receive calls this first so an earlier result or cancel
    /// request does not end the new wait at once.
    /// </summary>
    private void clear()
    {
        setNeedQuit(false);
        p = null;
        setCrcError(false);
        receivePacketOk = false;
    }

    /// <summary>
    /// Static, so enabling secure mode or setting a key affects every VPos instance in the process.
    /// </summary>
    private static bool g_SecureCmd_enable = false;
    private static string g_SessionKey = "";
    public static void SetSecureCmdMode(bool enable)
    {

        g_SecureCmd_enable = enable;
    }
    public static bool IsSecureCmdMode()
    {

        return g_SecureCmd_enable;
    }

    public static void SetSecureCmdKey(string key)
    {
        g_SessionKey = key;
    }

    public static string GetSecureCmdKey()
    {
        return g_SessionKey;
    }

    public bool isCrcError()
    {
        return crcError;
    }

    public void setCrcError(bool crcError)
    {
        this.crcError = crcError;
    }

    public int getTimeout()
    {
        return timeout;
    }

    public void setTimeout(int timeout)
    {
        this.timeout = timeout;
    }

    public bool isNeedQuit()
    {
        return needQuit;
    }

    public void setNeedQuit(bool needQuit)
    {
        this.needQuit = needQuit;
    }

    /// <summary>
    /// XORs every byte except the last, because the last slot is where the check byte is stored;
    /// callers allocate that slot first, then write the result into it. A one-byte array returns
    /// its only byte.
    /// </summary>
    internal static byte verify_Xor(byte[] bytes)
    {
        byte xor_b = bytes[0];

        for (int i = 1; i < bytes.Length - 1; i++)
        {
            xor_b ^= bytes[i];
        }

        return xor_b;
    }

    /// <summary>
    /// Expects data[1..2] as a big-endian length and the ciphertext from offset 4; the decrypted
    /// plaintext is a 2-byte command length, a 20-byte SHA-1 of the command, the command, then
    /// padding. Returns null when the digest does not match, otherwise a plain 0x4d frame built
    /// from the clear command.
    /// </summary>
    public static Packet DecryptCmd(byte[] data)


    {
        String sIV = "00000000000000000000000000000000";
        // With a length field of 33, for example, len becomes 32 and 32 ciphertext bytes are
        // copied from offset 4.
        int len = data[1] * 256 + data[2];
        len--;      //去掉后面的异或位
        Tip.d("[DecryptCmd]:" + len);
        byte[] encrypt_Frame_Cmd = new byte[len];
        Array.Copy(data, 4, encrypt_Frame_Cmd, 0, len);

        String frame = Util.byteArray2Hex(encrypt_Frame_Cmd);
        Tip.d("encrypt Frame=" + frame);

        // Uses the same static session key and IV as sendCommand, so both sides must share the key
        // set by SetSecureCmdKey.
        byte[] tmp = CryptionAES.AESDecrypt_CBC(frame, g_SessionKey, sIV);

        // The first two plaintext bytes give the clear command length; the command starts at
        // offset 22, after the length and the digest.
        int tmpLen = tmp[0] * 256 + tmp[1];
        Tip.d("cmdlen=" + tmpLen);
        Tip.d("decrypt_cmd=" + Util.byteArray2Hex(tmp));


        byte[] shaResult = new byte[20];//sha1 一定是20字节
        Array.Copy(tmp, 2, shaResult, 0, 20);
        Tip.d("Sha result=" + Util.byteArray2Hex(shaResult));

        byte[] cmd = new byte[tmpLen];
        Array.Copy(tmp, 22, cmd, 0, tmpLen);
        Tip.d("ClearCmd=" + Util.byteArray2Hex(cmd));

        HashAlgorithm sha = new SHA1CryptoServiceProvider();
        byte[] shahashResult = sha.ComputeHash(cmd);

        int i;
        // Stops at the first differing byte; any stop before the end means the digest check
        // failed.
        for (i = 0; i < shahashResult.Length; i++)
        {
            if (shahashResult[i] != shaResult[i])
                break;
        }
        if (i != shahashResult.Length)
        {
            Tip.d("[DecryptCmd]: sha verify error");
            return null;
        }

        // Rebuilt frame is 0x4d, the two length bytes from the plaintext, the command, and a
        // trailing check byte, so tmpLen + 4 bytes; a 10-byte command gives 14.
        byte[] shapayload = new byte[tmpLen + 4];
        int shapayload_index = 0;
        shapayload[shapayload_index++] = 0x4d;
        Array.Copy(tmp, 0, shapayload, shapayload_index, 2);
        shapayload_index += 2;
        Array.Copy(cmd, 0, shapayload, shapayload_index, cmd.Length);
        shapayload_index += cmd.Length;

        // The check byte slot is still zero here, and verify_Xor skips the last byte anyway, so
        // the result covers exactly the preceding bytes.
        shapayload[shapayload_index++] = verify_Xor(shapayload);
        Packet p = new Packet(shapayload);

        return p;

    }

    /// <summary>
    /// Called on the background task; returns null on an empty read, a decrypted packet for secure
    /// frames, or the raw bytes wrapped as a Packet.
    /// </summary>
    private Packet receivePacket()
    {
        byte[] b = read();

        // Stored before the null check so receiveUpgradeData returns whatever read() gave,
        // including null.
        read_buf = b;

        if (b == null || b.Length == 0)
        {
            Tip.d("receivePacket====b == null");
            return null;
        }

        // Offset 3 holds 0x53, the ASCII 'S' that sendCommand writes into secure frames; plain
        // frames are parsed as they are.
        if (IsSecureCmdMode() && b[3] == 'S')
        {
            return DecryptCmd(b);
        }
        else
        {
            Tip.d("RECV:" + Util.byteArray2Hex(b));

            Packet p = new Packet(b);
            return p;
        }
    }

    public void sendRawPacket(byte[] b)
    {
        write(b);
    }

    private void SendSecureCmdPacket(byte[] b)
    {
        write(b);
    }



    /// <summary>
    /// Bytes 4 and 5 of the frame are taken as the command code; in secure mode every command
    /// except the two listed is re-wrapped and encrypted, the rest go out unchanged.
    /// </summary>
    public void sendCommand(CommandDownlink dc)
    {


        byte[] b = new byte[2];
        Array.Copy(dc.getBytes(), 4, b, 0, 2);
        string strCmd = Util.byteArray2Hex(b);
        Tip.d("SendCommand  [" + strCmd + "]\r\n" + "     " + Util.byteArray2Hex(dc.getBytes()));

        if (IsSecureCmdMode() && (strCmd != "411E" && strCmd != "2190"))     //这两个指令后面不接Payload
        {
            int index = 0;
            String sIV = "00000000000000000000000000000000";

            int cmd_Len = dc.getBytes().Length;
            int data_len = dc.getBytes()[1] * 256 + dc.getBytes()[2];


            Tip.d("Cmd_len=" + cmd_Len + "  data_len=" + data_len);


            byte[] data = new byte[data_len];

            // Copies data_len bytes starting at offset 3, right after the marker byte and the two
            // length bytes.
            Array.Copy(dc.getBytes(), 3, data, 0, data_len);

            Tip.d("[data]:" + Util.byteArray2Hex(data));


            // Plaintext is 2 length bytes plus the 20-byte digest plus the data, rounded up to a
            // multiple of 16 for AES; 10 data bytes give 32 exactly, 15 give 37, which pads to 48.
            // Padding bytes stay zero.
            ulong newlen = (ulong)data_len + 22;   //sha明文的长度固定为20字节，包含在加密的明文里面

            if ((newlen % 16) != 0)
            {
                newlen += 16 - (newlen % 16);

            }

            Tip.d("datalen=" + newlen);

            byte[] senddata_tmp = new byte[newlen];
            // Length bytes use the clear data length, not the padded one, so the receiver can
            // strip the padding.
            senddata_tmp[index++] = Util.LONG_LH((ulong)data_len);
            senddata_tmp[index++] = Util.LONG_LL((ulong)data_len);

            HashAlgorithm sha = new SHA1CryptoServiceProvider();

            byte[] temphash = sha.ComputeHash(data);
            Tip.d("command encrypt sha:" + Util.byteArray2Hex(temphash));

            Array.Copy(temphash, 0, senddata_tmp, index, 20);
            index += 20;

            Array.Copy(data, 0, senddata_tmp, index, data_len);

            // With no session key the command is dropped silently and nothing is written.
            if (g_SessionKey == "")
            {
                Tip.d("session key not exist");
                return;
            }

            Tip.d("before encrypt:\r\n" + "     len=" + senddata_tmp.Length + "\r\n" + "     data=" + Util.byteArray2Hex(senddata_tmp));
            byte[] senddata = CryptionAES.AESEncrypt_CBC(Util.byteArray2Hex(senddata_tmp), g_SessionKey, sIV);
            Tip.d("encrypt cmd=" + Util.byteArray2Hex(senddata));



            // Secure frame layout: 0x4d, two length bytes, 0x53, ciphertext, check byte, so five
            // bytes more than the ciphertext.
            byte[] param = new byte[senddata.Length + 5];
            index = 0;
            param[index++] = 0x4d;
            // The length counts the 0x53 marker plus the ciphertext, matching DecryptCmd, which
            // subtracts one before copying from offset 4.
            param[index++] = Util.LONG_LH((ulong)senddata.Length + 1);
            param[index++] = Util.LONG_LL((ulong)senddata.Length + 1);
            param[index++] = 0x53;

            Array.Copy(senddata, 0, param, index, senddata.Length);

            index += senddata.Length;

            param[index++] = verify_Xor(param);

            Tip.d("param=" + Util.byteArray2Hex(param));

            SendSecureCmdPacket(param);
        }
        else
        {
            sendRawPacket(dc.getBytes());
        }


    }

    /// <summary>
    /// Body of each background receive; setting receivePacketOk last means a polling loop sees it
    /// only after p is stored.
    /// </summary>
    void receivePacketRun()
    {
        p = receivePacket();
        receivePacketOk = true;
    }

    /// <summary>
    /// Returns null on timeout, cancel, empty read or CRC failure; isCrcError tells a CRC failure
    /// apart from the others.
    /// </summary>
    public CommandUplink receiveCommand(int delay)
    {
        CommandUplink uc = null;

        clear();

        Task task = Task.Run(() => receivePacketRun());

        // Budget in milliseconds spent in 100 ms polls; delay 20 gives 100000 ms, so up to 1000
        // polls before giving up.
        int timeOut = delay * 5000;
        while (!receivePacketOk)
        {
            timeOut -= 100;
            sleepMs(100);
            if (timeOut == 0 || isNeedQuit())
            {
                setNeedQuit(true);
                // Blocks until read() itself returns, so the task has finished before the method
                // returns null.
                task.Wait();
                return uc;
            }
        }

        if (p == null || p.getBytes().Length == 0)
        {

            return uc;
        }
        // A bad CRC still returns null but leaves crcError set for the caller.
        if (p.validCRC())
        {
            uc = new CommandUplink(p);
            setCrcError(false);

        }
        else
        {
            Tip.d("Vpos: read packet crc error");
            setCrcError(true);
        }

        return uc;
    }

    public void setUpdate(bool update)
    {
        this.update = update;
    }

    /// <summary>
    /// Needs at least 32 bytes of input; everything after the header becomes the record stream and
    /// the walk restarts at offset 0.
    /// </summary>
    public void setupdateData(byte[] data)
    {
        int data_Len = data.Length;
        int g_Len = data_Len - 32;     //32字节升级包头部 + 读写设备Flash需要的padding
        Tip.d("setupdateDate " + g_Len + "\r\n");
        g_UpgPackData = new byte[g_Len];
        Array.Copy(data, 32, g_UpgPackData, 0, g_Len);
        upgPack_totalLen = g_Len;
        g_UpgPackDataLen = g_Len;
        Tip.d("data len:" + g_UpgPackDataLen);
        g_UpgPackDataIndex = 0;
    }

    void MyRunnable()
    {
        try
        {
            Task task = Task.Run(() => receivePacketRun());
        }
        catch (Exception e)
        {
            Tip.d("Vpos: receivePacket Exception" + e + "\r\n");
        }
    }


    public int getUpgraderProgress()
    {


        if (upgPack_totalLen == 0)
        {
            return 0;
        }


        // Percentage of the image walked; with 512 of 2048 bytes done it returns 25.
        return (int)(g_UpgPackDataIndex * 1.0f / upgPack_totalLen * 100);
    }

    /// <summary>
    /// Returns raw bytes rather than a parsed command, since upgrade replies are checked by fixed
    /// offsets.
    /// </summary>
    public byte[] receiveUpgradeData(int delay)
    {
        Tip.d("     receiveUpgradeData----->>>>\r\n");
        clear();

        Task task = Task.Run(() => receivePacketRun());

        // Budget in milliseconds spent in 10 ms polls, so delay 5 allows 500 polls.
        int delayTimeMs = delay * 1000;
        while (!receivePacketOk)
        {

            delayTimeMs -= 10;
            sleepMs(10);
            if (delayTimeMs == 0 || isNeedQuit())
            {

                Tip.d("[Vpos] receiveUpgradeData: timeout");
                setNeedQuit(true);

                // Once the task ends receivePacketOk is true, so the loop exits and whatever was
                // read is returned.
                task.Wait();
            }
        }

        return read_buf;

    }

    /// <summary>
    /// Walks the image as records of one type byte, a two-byte length decoded by
    /// Util.byteArrayToInt, and L value bytes, acting on each type in order until no bytes remain.
    /// The first failing step returns its state without walking further.
    /// </summary>
    private UPDATE_STATE
        UpgradeProcess(byte[] pAckFrame, int FrameLen, String address, bool isusbChar)
    {
        int T, L;
        byte[] V = new byte[0];

        Tip.w("Vpos UpgradeProcess address: " + address);

        do
        {
            T = g_UpgPackData[g_UpgPackDataIndex];

            byte[] length = new byte[2];
            length[0] = g_UpgPackData[g_UpgPackDataIndex + 1];
            length[1] = g_UpgPackData[g_UpgPackDataIndex + 2];
            L = Util.byteArrayToInt(length);
            V = new byte[L];

            try
            {
                // A length running past the end of the image makes this copy throw, which is
                // reported as FAIL.
                Array.Copy(g_UpgPackData, g_UpgPackDataIndex + 3, V, 0, L);
            }
            catch (Exception e)
            {
                Tip.d("exception" + e + "\r\n");
                return UPDATE_STATE.FAIL;
            }


            Tip.d("         g_UpgPackDataIndex: " + g_UpgPackDataIndex);
            Tip.d("         T:      " + T + " L:        " + L);
            Tip.d("         V: " + Util.byteArray2Hex(V));

            // Advances past the 3-byte header and the value; a record with L = 16 moves the index
            // by 19.
            g_UpgPackDataIndex += L + 3;
            g_UpgPackDataLen -= L + 3;


            Tip.d("<<-----Start update firmware------>>");
            bool bol;
            switch (T)
            {
                // Type 0x01 waits up to 5 seconds for any data from the device, only on USB.
                case 0x01:
                    Tip.d("     Waitting Connection ...");
                    if (isusbChar)
                    {
                        try
                        {
                            receiveUpgradeData(5);
                        }
                        catch (Exception e)
                        {
                            Tip.d("exception" + e + "\r\n");
                            return UPDATE_STATE.FAIL;
                        }
                    }
                    break;
                // Type 0x02 sleeps for the number of seconds held in the value.
                case 0x02:
                    Tip.d("Thread.sleep(" + Util.byteArrayToInt(V) + ")");
                    try
                    {
                        Thread.Sleep(Util.byteArrayToInt(V) * 1000);
                    }
                    catch (ThreadInterruptedException e)
                    {
                        Tip.d("exception" + e + "\r\n");
                    }
                    Tip.d("<---------Update---------->");
                    break;
                // Type 0x03 reopens the link; on USB it waits 500 ms first and tries open up to
                // three times, 500 ms apart, returning USBRECONNECT if all fail, while other links
                // get one attempt and FAIL.
                case 0x03:
                    Tip.d("     update connect...");
                    if (isusbChar)
                    {
                        try
                        {
                            if (!isusbChar)
                                Thread.Sleep(3000);
                            else
                                Thread.Sleep(500);
                        }
                        catch (ThreadInterruptedException e)
                        {
                            Tip.d("exception" + e + "\r\n");
                        }
                    }
                    bol = open();
                    Tip.d("+++++++++++++++111111111: open f = " + bol);
                    if (isusbChar)
                        if (!bol)
                        {
                            try
                            {
                                Thread.Sleep(500);
                            }
                            catch (ThreadInterruptedException e)
                            {
                                Tip.d("exception" + e + "\r\n");
                            }
                            if (isusbChar)
                            {
                                Tip.d("USB no need permission\r\n");
                            }
                            bol = open();
                            Tip.d("+++++++++++++++222222222: open f = " + bol);
                            if (isusbChar)
                                if (!bol)
                                {
                                    try
                                    {
                                        Thread.Sleep(500);
                                    }
                                    catch (ThreadInterruptedException e)
                                    {
                                        Tip.d("exception" + e + "\r\n");
                                    }
                                    if (isusbChar)
                                    {
                                        Tip.d("usb no need permission\r\n");
                                    }
                                    bol = open();
                                    Tip.d("+++++++++++++++33333333: open f = " + bol);
                                    if (!bol)
                                    {
                                        Tip.d("+++++++++++++++4444444: open f = " + bol);
                                        if (isusbChar)
                                        {
                                            Tip.d("device open error");
                                            return UPDATE_STATE.USBRECONNECT;
                                        }
                                        return UPDATE_STATE.FAIL;
                                    }
                                }
                        }
                    if (!bol)
                        return UPDATE_STATE.FAIL;
                    break;
                case 0x04:
                    Tip.d("     update disconnect...");
                    close();
                    break;
                // Type 0x11 sends the value and requires a reply whose byte 6 is 0x00.
                case 0x11:
                    setUpdate(true);
                    if (isusbChar)
                    {
                        try
                        {
                            Thread.Sleep(2);
                        }
                        catch (ThreadInterruptedException e)
                        {
                            Tip.d("exception" + e + "\r\n");
                        }
                    }
                    else
                    {
                        try
                        {
                            Thread.Sleep(2);
                        }
                        catch (ThreadInterruptedException e)
                        {
                            Tip.d("exception" + e + "\r\n");
                        }
                    }

                    write(V);

                    try
                    {
                        byte[] p = receiveUpgradeData(10);
                        if (p == null) { Tip.w("0x11 recv null"); return UPDATE_STATE.FAIL; }
                        // Any exception while checking, including indexing a short reply, is
                        // caught below and also ends in FAIL.
                        if (p.Length == 0 || p[6] != 0x00)
                        {
                            Tip.w("data legth:" + p.Length);
                            Tip.w("data [6]:" + p[6]);
                            Tip.d("0x11 update failed");


                            return UPDATE_STATE.FAIL;
                        }
                    }
                    catch (Exception e)
                    {
                        Tip.d("0x11 update failed" + "  exception:" + e);
                        return UPDATE_STATE.FAIL;
                    }


                    break;
                // Type 0x12 sends the value; a CRC error reply yields PACKED_ERROR and any other
                // status besides completed yields LOWPOWER.
                case 0x12:
                    Tip.d("     start update...");
                    setUpdate(false);

                    write(V);

                    Tip.d("Write: " + Util.byteArray2Hex(V));
                    try
                    {

                        byte[] p = receiveUpgradeData(5);
                        if (p == null) { Tip.w("0x12 recv null"); return UPDATE_STATE.FAIL; }

                        // An empty reply passes this check, so the walk goes on to the next
                        // record.
                        if (p.Length != 0 && p[3] != CmdId.CMDID_COMPLETED)
                        {
                            if (p[3] == CmdId.CMDID_CRCERROR)
                            {
                                Tip.d("packet verify error");
                                return UPDATE_STATE.PACKED_ERROR;
                            }
                            else
                            {
                                Tip.w("0x12 low power!");
                                return UPDATE_STATE.LOWPOWER;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Tip.w("0x12升级失败 ... exception" + e + "\r\n");
                        return UPDATE_STATE.FAIL;
                    }
                    break;
                default:
                    break;
            }
            Tip.d("     update progress:  " + getUpgraderProgress());
        } while (g_UpgPackDataLen != 0);


        // The do-while only ends when the remaining length is zero, so reaching here means every
        // record was handled.
        if (g_UpgPackDataLen == 0)
        {
            Tip.d("升级Success!");
            return UPDATE_STATE.SUCCESS;
        }
        else
        {
            return UPDATE_STATE.FAIL;
        }
    }

    /// <summary>
    /// Runs the whole upgrade, then closes the link and clears the update flag whatever the result.
    /// </summary>
    public UPDATE_STATE updrader(String deviceAddress, bool isusbCahr)
    {
        Tip.d("Vpos-->upgrader");
        UPDATE_STATE ret = UpgradeProcess(null, 0, deviceAddress, isusbCahr);

        close();
        setUpdate(false);
        return ret;
    }


    /// <summary>
    /// Logs a reply; a null reply logs nothing, and the command code bytes stay zero unless the ID
    /// is exec or completed.
    /// </summary>
    private static void Output_Command_info(CommandUplink uc)
    {
        byte[] b = new byte[2];
        byte[] c = new byte[1];
        byte[] p = new byte[1];
        if (uc == null)
        {

        }
        else
        {
            p[0] = uc.commandID();
            c[0] = uc.result();
            if ((p[0] == CmdId.CMDID_EXEC) || (p[0] == CmdId.CMDID_COMPLETED))
            {
                b[0] = uc.commandCode();
                b[1] = uc.subCommandCode();
            }
            Tip.d("[Recv]\r\n" + "    Command:"
                        + Util.byteArray2Hex(b) + "H"
                        + "\r\n"
                        + "    cmdid:"
                        + Util.byteArray2Hex(p) + "H"
                        + "\r\n"
                        + "     result:"
                        + Util.byteArray2Hex(c) + "H"
                        + "\r\n"
                        + "    data:" + Util.byteArray2Hex(uc.getBytes(0, uc.length())));
        }
    }

    /// <summary>
    /// Waits for a final reply: keeps querying while the device reports waiting or see-phone
    /// states, then, for a partial-data reply, keeps requesting further parts and joins them into
    /// one completed reply. Returns null on timeout, cancel or a failed receive.
    /// </summary>
    public CommandUplink receiveCommandWaitResult(int delay)
    {
        // Allows five seconds more than requested, and the waiting loop below gets the same extra
        // time.
        CommandUplink uc = receiveCommand(delay + 5);
        if (uc == null)
        {

            return uc;
        }
        Tip.d("receiveCommandWaitResult");
        setNeedQuit(false);
        // Wall-clock deadline in milliseconds, so time spent inside each receiveCommand counts
        // against it.
        int delay1 = (delay + 5) * 1000;
        DateTime deadline = DateTime.Now.AddMilliseconds(delay1);
        while (uc.commandID() == CmdId.CMDID_WAITING ||
                uc.commandID() == CmdId.CMDID_EMV_TRANS_PLS_SEE_PHONE)
        {
            delay1 = (int)(deadline - DateTime.Now).TotalMilliseconds;
            sleepMs(1);

            if (delay1 <= 0)
            {
                uc = null;
                break;
            }

            if (isNeedQuit())
            {
                uc = null;
                break;
            }

            // Each pass sends a query and takes its reply as the new state to test.
            CommandDownlink dc =
                    new CommandDownlink(CmdId.CMDID_QUERY, 0, 0, 15);
            sendCommand(dc);
            uc = receiveCommand(20);
            if (uc == null) {
                break;
            }
        }
        if (uc != null) {
            if (uc.commandID() == CmdId.CMDID_PART_DATA) {
                int cmdcode = uc.commandCode();
                int subcmdcode = uc.subCommandCode();
                // All parts are joined in one 20 KB buffer.
                byte[] dat = new byte[20 * 1024];
                int totalUcLen = 0;
                Array.Copy(uc.getBytes(0, uc.length()), 0, dat, totalUcLen, uc.length());
                totalUcLen += uc.length();
                Tip.d("Vpos: read>>: "
                        + Util.byteArray2Hex(uc.getBytes(0, uc.length())));
                // Counts loop passes rather than real time, one per 1 ms sleep, so the limit is
                // 15000 passes.
                delay1 = 15 * 1000;
                while (uc.commandID() == CmdId.CMDID_PART_DATA) {
                    delay1--;
                    sleepMs(1);

                    if (delay1 == 0) {
                        uc = null;
                        break;
                    }

                    if (isNeedQuit()) {
                        uc = null;
                        break;
                    }

                    CommandDownlink dc = new CommandDownlink(CmdId.CMDID_PART_DATA, 0, 0x00, 15);
                    sendCommand(dc);
                    uc = receiveCommand(20);
                    if (uc == null) {
                        break;
                    }
                    // Joined data grows by each part's length in arrival order.
                    Array.Copy(uc.getBytes(0, uc.length()), 0, dat, totalUcLen, uc.length());
                    totalUcLen += uc.length();
                }
                if (uc != null) {
                    byte[] finalData = new byte[totalUcLen];
                    Array.Copy(dat, 0, finalData, 0, totalUcLen);
                    // Replaces the shared p with a synthesized completed packet that keeps the
                    // first part's command codes and carries the joined data, then gets its own
                    // CRC.
                    p = new Packet(dat.Length);
                    p.setCmdID((byte)CmdId.CMDID_COMPLETED);
                    p.setCmdCode((byte)cmdcode);
                    p.setCmdSubCode((byte)subcmdcode);
                    p.setTimeOut(15);
                    p.setDataField(finalData);
                    p.buildCRC();
                    uc = new CommandUplink(p);
                }
            }
        }
        Output_Command_info(uc);

        return uc;
    }

    /// <summary>
    /// Every wait in this class passes through here, using TaskSleeper rather than Thread.Sleep.
    /// </summary>
    private static void sleepMs(int msec)
    {
        TaskSleeper.TaskSleep(msec);
    }
}
}
