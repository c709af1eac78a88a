/*
 * Builds request parameter packets for dock file operations from a dictionary of string values,
 * and turns the device's replies into status text. The two packers read keys such as "fd",
 * "FileCtrl", "FileName", "Mode", "offset", "FileContent" and "FileContentLen", write them
 * big-endian into a byte array, then log them through dock_file_operate_debug. The operation type
 * and the file state are kept in static fields that all calls share. SetFileOperType must run
 * before a reply arrives, because ParseResponse uses Ftype to pick the param* formatter. Those
 * formatters read a 4-byte value at the start of the reply data and store a seek position or data
 * length.
 */
using System;
using System.Collections.Generic;

namespace SDK_LIB
{
    public class Dock
    {
        /// <summary>
        /// Used only to build the reply messages, so SetFilename should be called before a reply is
        /// formatted or the text shows an empty name.
        /// </summary>
        private static string g_dock_filename="";
        private static string g_dock_open_mode="";
        private static int g_dock_seek_offset=0;
        private static int g_dock_seek_position=0;
        private static int g_dock_file_data_len=0;
        /// <summary>
        /// Until SetFileOperType assigns it, this holds the enum's zero value, FILE_OPEN.
        /// </summary>
        private static FileType Ftype;
	
	    /// <summary>
	    /// FILE_LIST has no label case in dock_file_operate_debug, so list requests log their
	    /// fields with no header line.
	    /// </summary>
	    enum FileType 
	    {
		    FILE_OPEN,
		    FILE_WRITE,
		    FILE_READ,
		    FILE_DELETE,
		    FILE_SEEK,
		    FILE_LIST,
		    FILE_CLOSE,
		    FILE_TOTAL_LEN
	    };
        //------------------------------
        static string HashtableKeyFind(Dictionary<string, string> hashtable,string Key)
        {
            // Linear scan over the entries. Returns "" when the key is absent, so every caller
            // treats "" as "not supplied"; a key present with an empty value looks the same.
            foreach (KeyValuePair<string, string> de in hashtable)
            {
                if (de.Key == Key)
                {
                    return de.Value;
                }
            }
            return "";
        }
        /// <summary>
        /// Logs a header for the current Ftype, then each field that has a non-empty value in the
        /// dictionary. The packers call it after building a packet, so the log matches what was
        /// just serialized.
        /// </summary>
        public static void dock_file_operate_debug(Dictionary<string, string> hashtable)
        {
            switch (Ftype)
            {
                case FileType.FILE_OPEN:
                    Tip.d("[dock file open]");
                    break;
                case FileType.FILE_WRITE:
                    Tip.d("[dock file write]");
                    break;
                case FileType.FILE_READ:
                    Tip.d("dock file read");
                    break;
                case FileType.FILE_SEEK:
                    Tip.d("dock file seek");
                    break;
                case FileType.FILE_CLOSE:
                    Tip.d("dock file close");
                    break;
                case FileType.FILE_TOTAL_LEN:
                    Tip.d("Dock file total len");
                    break;
                case FileType.FILE_DELETE:
                    Tip.d("dock file delete");
                    break;
            }
            string Fd = "";
            Fd = HashtableKeyFind(hashtable, "fd");
            if (Fd != "")
            {
                // The fd is shown as its four big-endian bytes: for example, "258" becomes 00 00
                // 01 02 before being passed to Util.byteArray2Hex.
                int _Fd = Convert.ToInt32(Fd);
                byte[] XFd = new byte[4];
                int i = 0;
                XFd[i++] = ((byte)((_Fd >> 24) & 0xFF));
                XFd[i++] = ((byte)((_Fd >> 16) & 0xFF));
                XFd[i++] = ((byte)((_Fd >> 8) & 0xFF));
                XFd[i++] = ((byte)(_Fd & 0xFF));
                Tip.d("         file_fd: " + Util.byteArray2Hex(XFd));
            }
            string FFCtrl = "";
            FFCtrl = HashtableKeyFind(hashtable, "FileCtrl");
            if (FFCtrl != "")
            {
                // Only the low byte of the control code is logged, matching the single ctrl byte
                // that the packers send.
                int _FFCtrl = int.Parse(FFCtrl);
                byte[] XFFCtrl = new byte[1];
                int i = 0;
                XFFCtrl[i++] = ((byte)(_FFCtrl & 0xFF));
                Tip.d("         file_Ctrl: " + Util.byteArray2Hex(XFFCtrl));
            }
            string File_Name = "";
            File_Name = HashtableKeyFind(hashtable, "FileName");
            if (File_Name != "")
            {
                Tip.d("         File_Name=" + File_Name);
            }
            string file_Mode = "";
            file_Mode = HashtableKeyFind(hashtable, "Mode");
            if (file_Mode != "")
            {
                Tip.d("         file_Mode=" + file_Mode);
            }
            string file_OffSet = "";
            file_OffSet = HashtableKeyFind(hashtable, "offset");
            if (file_OffSet != "")
            {
                Tip.d("         file_OffSet=" + file_OffSet);
            }

            string ContentLen = "";
            ContentLen = HashtableKeyFind(hashtable, "FileContentLen");
            if (ContentLen != "")
            {
                Tip.d("         ContentLen=" + ContentLen);
            }
        }
        /// <summary>
        /// Layout: two zero bytes, 4-byte big-endian fd (zeros if absent), one ctrl byte, a name
        /// length byte and one byte per name character, a mode length byte and the mode bytes. When
        /// "FileContent" is empty, a 4-byte content length follows. The offset is looked up but not
        /// written.
        /// </summary>
        public static byte[] readfileparampacket(Dictionary<string,string> hashtable)
        {
            byte[] buffer = new byte[1024];
            int i=0;
            buffer[i++]= 0;
            buffer[i++]= 0;
            string Fd="";
            Fd=HashtableKeyFind(hashtable, "fd");
            if (Fd == "")
            {
                buffer[i++] =0;
                buffer[i++] =0;
                buffer[i++] =0;
                buffer[i++] =0;
            }
            else {
                int _Fd = Convert.ToInt32(Fd);
                buffer[i++]= (byte)((_Fd >> 24) & 0xFF);
                buffer[i++]= (byte)((_Fd >> 16) & 0xFF);
                buffer[i++]= (byte)((_Fd >> 8) & 0xFF);
                buffer[i++]= (byte)(_Fd & 0xFF);
            }
            string FFCtrl = "";
            FFCtrl = HashtableKeyFind(hashtable, "FileCtrl");
            // "FileCtrl" must hold an integer, because int.Parse throws FormatException on the ""
            // returned for a missing key.
            int ctrl = int.Parse(FFCtrl);
            buffer[i++]= (byte)(ctrl & 0xFF);
            string FileName="";
            FileName=HashtableKeyFind(hashtable, "FileName");
	        // Each character is cast to one byte, so only the low 8 bits of each char are sent;
	        // ASCII names pass through unchanged.
	        buffer[i++]= (byte)(FileName.Length);
            for(int nCount=0;nCount<FileName.Length;nCount++)
	        {	
                buffer[i+nCount] = (byte)(FileName[nCount]);
	        }
	        i += FileName.Length;
            string  mode="";
            mode=HashtableKeyFind(hashtable, "Mode");
	        buffer[i++]= (byte)(mode.Length);
            for (int nCount = 0; nCount < mode.Length; nCount++)
	        {
                buffer[i + nCount] = (byte)(mode[nCount]);
            }
	        i+=mode.Length;
            string offset="";
            offset=HashtableKeyFind(hashtable, "offset");
            String Content="";
            Content=HashtableKeyFind(hashtable, "FileContent");
            String dockContentLen="";
            dockContentLen=HashtableKeyFind(hashtable, "FileContentLen");
	        int ContentLen=0;
	
	        if(offset==""){
	        }
            // With no content supplied, "FileContentLen" must be numeric, since Convert.ToInt32
            // throws FormatException on "". For example, "512" is written as 00 00 02 00.
            if (Content == "")
            {
                ContentLen = Convert.ToInt32(dockContentLen);
                buffer[i++] = (byte)((ContentLen >> 24) & 0xFF);
                buffer[i++] = (byte)((ContentLen >> 16) & 0xFF);
                buffer[i++] = (byte)((ContentLen >> 8) & 0xFF);
                buffer[i++] = (byte)(ContentLen & 0xFF);
            }
            else
            {
            }
            // Trims the 1024-byte scratch buffer to the bytes written, so the result length is the
            // packet length.
            byte[] param =new byte[i];
            Array.Copy(buffer, 0, param, 0, i);
            dock_file_operate_debug(hashtable);
            return param;
        }
        /// <summary>
        /// Same header as readfileparampacket, followed by one 4-byte field and, for write-type
        /// controls, the content bytes. Example: fd "5", FileCtrl "7", FileName "a.txt", Mode "r",
        /// no offset or content gives 00 00 | 00 00 00 05 | 07 | 05 'a' '.' 't' 'x' 't' | 01 'r' |
        /// 00 00 00 00, which is 19 bytes.
        /// </summary>
        public static byte[] fileparampacket(Dictionary<string,string> hashtable)
        {
            byte[] buffer = new byte[1024];
            int i=0;
            buffer[i++]= 0;
            buffer[i++]= 0;
            string Fd="";
            Fd=HashtableKeyFind(hashtable, "fd");
	
            if(Fd==""){
                buffer[i++]= 0;
                buffer[i++]= 0;
                buffer[i++]= 0;
                buffer[i++]= 0;
            }else{
                int _Fd = Convert.ToInt32(Fd);
                buffer[i++]= (byte)((_Fd >> 24) & 0xFF);
                buffer[i++]= (byte)((_Fd >> 16) & 0xFF);
                buffer[i++]= (byte)((_Fd >> 8) & 0xFF);
                buffer[i++]= (byte)(_Fd & 0xFF);
            }
            string FFCtrl = "";
            FFCtrl = HashtableKeyFind(hashtable, "FileCtrl");
            int ctrl = int.Parse(FFCtrl);
            buffer[i++]= (byte)(ctrl & 0xFF);
            string FileName="";
            FileName=HashtableKeyFind(hashtable, "FileName");
            buffer[i++]= (byte)(FileName.Length);
            for(int nCount=0;nCount<FileName.Length;nCount++)
            {	
                buffer[i+nCount]= (byte)(FileName[nCount]);
            }
	        i+=FileName.Length;
            string Mode = "";
            Mode = HashtableKeyFind(hashtable, "Mode");
	        buffer[i++]= (byte)(Mode.Length);
            for (int nCount = 0; nCount < Mode.Length; nCount++)
            {	
                buffer[i+nCount]= (byte)(Mode[nCount]);
            }
	        i+=Mode.Length;

	        string offset="";
            offset=HashtableKeyFind(hashtable, "offset");
            string Content="";
	        Content=HashtableKeyFind(hashtable, "FileContent");
            byte[] dockContent=new byte[1024];
            string dockContentLen="";
            dockContentLen=HashtableKeyFind(hashtable, "FileContentLen");
	        int ContentLen=0;
            // The 4-byte field holds zero when neither value is given. It holds the content length
            // when "FileContent" is set, which takes priority over "offset"; otherwise it holds
            // the parsed offset.
            if (Content == "" && offset == "")
            {
                buffer[i++] = 0;
                buffer[i++] = 0;
                buffer[i++] = 0;
                buffer[i++] = 0;
            }
            else if (Content != "")
            {
                // The content arrives base64-encoded. The length sent comes from "FileContentLen",
                // not from the decoded array, so the two must agree. For example, "QUJD" decodes
                // to 3 bytes, and "FileContentLen" should be "3".
                dockContent = Convert.FromBase64String(Content);
                ContentLen = Convert.ToInt32(dockContentLen);
                // Grows the buffer only when the 4-byte length plus the content would pass 1024
                // bytes; Math.Max keeps it from shrinking.
                Array.Resize(ref buffer, Math.Max(buffer.Length, i + 4 + ContentLen));
                buffer[i++] = (byte)((ContentLen >> 24) & 0xFF);
                buffer[i++] = (byte)((ContentLen >> 16) & 0xFF);
                buffer[i++] = (byte)((ContentLen >> 8) & 0xFF);
                buffer[i++] = (byte)(ContentLen & 0xFF);
            }
            else if (offset != "")
            {
                int offset_int = int.Parse(offset);
                buffer[i++] = (byte)((offset_int >> 24) & 0xFF);
                buffer[i++] = (byte)((offset_int >> 16) & 0xFF);
                buffer[i++] = (byte)((offset_int >> 8) & 0xFF);
                buffer[i++] = (byte)(offset_int & 0xFF);
            }
            else { 
            }
	        // Only these five output controls carry payload bytes. Other controls still send the
	        // length field but no content. ContentLen bytes are copied from the decoded array, so
	        // "FileContentLen" must not exceed the decoded length.
	        if(ctrl==FileCtrl.FILE_CTRL_FPRINTF||ctrl==FileCtrl.FILE_CTRL_FPUTC
                || ctrl == FileCtrl.FILE_CTRL_FPUTS || ctrl == FileCtrl.FILE_CTRL_FWRITE
                || ctrl == FileCtrl.FILE_CTRL_PUTS)
            {
	            for(int nCount=0;nCount<ContentLen;nCount++)
	            {	
                    buffer[i + nCount] = dockContent[nCount];
	            }
	            i+=ContentLen;
            }
            else { 
	        
	        }
            // Copies out exactly the bytes written; for the "QUJD" example with ctrl 18, the
            // packet ends 00 00 00 03 41 42 43.
            byte[] param = new byte[i];
            Array.Copy(buffer, 0, param, 0, i);
            dock_file_operate_debug(hashtable);
            return param;
        }
        public static void SetFilename(string filename)
        {
            g_dock_filename=filename;
        }
        public static string Getfilename()
        {
            return g_dock_filename;
        }
        /// <summary>
        /// Resets the seek values, data length and file name, but leaves the open mode and Ftype
        /// unchanged.
        /// </summary>
        public static void FileParamClear()
        {
            g_dock_seek_offset=0;
            g_dock_seek_position=0;
            g_dock_file_data_len=0;
            g_dock_filename= "";
        }
        public static void SetSeekoffset(int offset)
        {
            g_dock_seek_offset=offset;
        }
        public static int GetSeekOffset()
        {
            return g_dock_seek_offset;
        }
        public static int GetSeekPosition()
        {
            return g_dock_seek_position;
        }
        public static void SetSeekPosition(int position)
        {
            g_dock_seek_position=position;
        }
        public static void SetfileDataLen(int len)
        {
            g_dock_file_data_len = len;
        }
        public static int GetfileDataLen()
        {
            return g_dock_file_data_len;
        }
        public static void SetOpenmode(String mode)
        {
            g_dock_open_mode=mode;
        }
        public static string GetOpenmode()
        {
            return g_dock_open_mode;
        }
        public static string paramOpen(Dictionary<string,string> hashtable, CommandUplink uc)
        {
            // A result of 0 means success. The fd is the first four reply bytes; any other result
            // keeps the "open fail" text.
            string sb = "file: " + g_dock_filename + "  open fail";
            if (uc.result() == 0)
            {
                sb = "file: " + g_dock_filename + "  open success, fd: " + replyValue(uc);
            }
            return sb;
        }
        /// <summary>
        /// A file reply's data starts with a 4-byte big-endian value: the fd, a byte count, a
        /// position or a length, by operation.
        /// </summary>
        private static int replyValue(CommandUplink uc)
        {
            return Util.byteArrayToInt(uc.getBytes(0, 4));
        }
        public static string paramClose(Dictionary<string,string> hashtable, CommandUplink uc)
        {
            // Removes "FileCtrl" from the caller's dictionary. If the same dictionary is packed
            // again, int.Parse in the packers fails unless the key is put back.
            hashtable.Remove("FileCtrl");
            string filename = g_dock_filename;
            string sb = "file close ...";
            if (uc.result() == 0)
            {
                sb = "file: " + filename + "  close success";
            }
            else { 
                sb = "file: "+filename +"  close fail" ;
            }
            return sb;
        }
        public static string paramRead(Dictionary<string,string> hashtable, CommandUplink uc)
        {
            string sb = "file: " + g_dock_filename + "  read fail";
            if (uc.result() == 0)
            {
                // Stores the byte count before slicing the data that follows it. For example,
                // reply bytes 00 00 00 03 41 42 43 give length 3 and data "QUJD".
                SetfileDataLen(replyValue(uc));
                sb = "file: " + g_dock_filename + "  read success, data: " + Convert.ToBase64String(uc.getBytes(4, GetfileDataLen()));
            }
            return sb;
        }
        public static string paramList(Dictionary<string,string> hashtable, CommandUplink uc)
        {
            string sb = "file: " + g_dock_filename + "  list fail";
            if (uc.result() == 0)
            {
                // After the value, each name is a length byte and its characters.
                List<string> names = new List<string>();
                // Skips the 4-byte leading value and advances by one length byte plus that many
                // characters until the reply length is reached. For example, 03 'a' 'b' 'c' 02 'x'
                // 'y' yields "abc" and "xy".
                for (int offset = 4; offset < uc.length(); offset += 1 + uc.getByte(offset))
                {
                    names.Add(System.Text.Encoding.ASCII.GetString(uc.getBytes(offset + 1, uc.getByte(offset))));
                }
                sb = "file: " + g_dock_filename + "  list success, files: " + string.Join(", ", names);
            }
            return sb;
        }
        public static string paramSeek(Dictionary<string,string> hashtable, CommandUplink uc)
        {
            string sb = "file: " + g_dock_filename + "  seek fail";
            if (uc.result() == 0)
            {
                // Stores the position reported by the device, so GetSeekPosition reflects the last
                // successful seek.
                SetSeekPosition(replyValue(uc));
                sb = "file: " + g_dock_filename + "  seek success, position: " + GetSeekPosition();
            }
            return sb;
        }
        public static string paramTotalLen(Dictionary<string,string> hashtable, CommandUplink uc)
        {
            string sb = "file: " + g_dock_filename + "  length fail";
            if (uc.result() == 0)
            {
                // Shares g_dock_file_data_len with paramRead, so whichever reply came last sets
                // GetfileDataLen.
                SetfileDataLen(replyValue(uc));
                sb = "file: " + g_dock_filename + "  length success, length: " + GetfileDataLen();
            }
            return sb;
        }
        public static string paramWrite(Dictionary<string,string> hashtable, CommandUplink uc)
        {
            string sb = "file: " + g_dock_filename + "  write fail";
            if (uc.result() == 0)
            {
                // The reported number comes from the device's reply value, not from the length
                // that was sent.
                sb = "file: " + g_dock_filename + "  write success, written: " + replyValue(uc);
            }
            return sb;
        }
        public static string paramDelete(Dictionary<string,string> hashtable, CommandUplink uc)
        {
            string sb = "file: " + g_dock_filename + "  delete fail";
            if (uc.result() == 0)
            {
                sb = "file: " + g_dock_filename + "  delete success";
            }
            return sb;
        }
        /// <summary>
        /// Every packet*Param method returns true without reading the dictionary, so none of them
        /// rejects a request.
        /// </summary>
        public static bool packetOpenParam(Dictionary<string,string> hashtable)
        {
                return true;
        }
        public static bool packetReadParam(Dictionary<string,string> hashtable)
        {
                return true;
        }
        public static bool packetWriteParam(Dictionary<string,string> hashtable)
        {
                return true;
        }
        public static bool packetDeleteParam(Dictionary<string,string> hashtable)
        {
                return true;
        }
        public static bool packetTotallenParam(Dictionary<string,string> hashtable)
        {
                return true;
        }
        public static bool packetListParam(Dictionary<string,string> hashtable)
        {
                return true;
        }
        public static bool packetSeekParam(Dictionary<string,string> hashtable)
        {
                return true;
        }
        public static bool packetCloseParam(Dictionary<string,string> hashtable)
        {
                return true;
        }
        /// <summary>
        /// Matching is exact and case-sensitive. Any other string leaves Ftype at its previous
        /// value, so replies would still be parsed as the last recognized operation.
        /// </summary>
        public static void SetFileOperType(string type)
        {
            if (type == "OPEN")
            {
                Ftype = FileType.FILE_OPEN;
            }
            else if (type == "WRITE")
            {
                Ftype = FileType.FILE_WRITE;
            }
            else if (type == "READ")
            {
                Ftype = FileType.FILE_READ;
            }
            else if (type == "DELETE")
            {
                Ftype = FileType.FILE_DELETE;
            }
            else if (type == "SEEK")
            {
                Ftype = FileType.FILE_SEEK;
            }
            else if (type == "LIST")
            {
                Ftype = FileType.FILE_LIST;
            }
            else if (type == "LENGTH")
            {
                Ftype = FileType.FILE_TOTAL_LEN;
            }
            else if (type == "CLOSE")
            {
                Ftype = FileType.FILE_CLOSE;
            }
        }
        /// <summary>
        /// Picks the reply formatter from Ftype, so SetFileOperType must be called before the
        /// request is made.
        /// </summary>
        public static string ParseResponse(Dictionary<string, string> hashtable, CommandUplink uc)
        {
            // Stays "" only if Ftype falls outside the eight handled cases; Ftype is only ever
            // assigned one of those values.
            string sbuffer = "";
            switch (Ftype)
            {
                case FileType.FILE_OPEN:
                    sbuffer = paramOpen(hashtable, uc);
                    break;
                case FileType.FILE_READ:
                    sbuffer = paramRead(hashtable, uc);
                    break;
                case FileType.FILE_WRITE:
                    sbuffer = paramWrite(hashtable, uc);
                    break;
                case FileType.FILE_DELETE:
                    sbuffer = paramDelete(hashtable, uc);
                    break;
                case FileType.FILE_SEEK:
                    sbuffer = paramSeek(hashtable, uc);
                    break;
                case FileType.FILE_LIST:
                    sbuffer = paramList(hashtable, uc);
                    break;
                case FileType.FILE_TOTAL_LEN:
                    sbuffer = paramTotalLen(hashtable, uc);
                    break;
                case FileType.FILE_CLOSE:
                    sbuffer = paramClose(hashtable, uc);
                    break;
                default:
                    break;
            }
            return sbuffer;
        }
    }
}
