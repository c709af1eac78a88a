/*
 * Integer control codes for dock file operations, named after C standard I/O functions. Dock's
 * packers send the chosen code as the single ctrl byte of a request. FILE_CTRL_FPRINTF, FPUTC,
 * FPUTS, FWRITE and PUTS are the codes whose requests also carry content bytes. All members are
 * constants, so the class needs no instance.
 */
namespace SDK_LIB
{
    public class FileCtrl
    {
        /// <summary>
        /// FILE_CTRL_START marks the first code and shares the value 0 with FILE_CTRL_CLEARERR.
        /// </summary>
        public const int FILE_CTRL_START = 0;
        public const int FILE_CTRL_CLEARERR = 0;
        public const int FILE_CTRL_FEOF = 1;
        public const int FILE_CTRL_FERROR = 2;
        public const int FILE_CTRL_FFLUSH = 3;
        public const int FILE_CTRL_FGETC = 4;
        public const int FILE_CTRL_FGETPOS = 5;
        public const int FILE_CTRL_FGETS = 6;
        public const int FILE_CTRL_FOPEN = 7;
        public const int FILE_CTRL_FCLOSE = 8;
        /// <summary>
        /// FPRINTF, FPUTC and FPUTS here, with FWRITE and PUTS below, make up the set
        /// Dock.fileparampacket tests before appending content.
        /// </summary>
        public const int FILE_CTRL_FPRINTF = 9;
        public const int FILE_CTRL_FPUTC = 10;
        public const int FILE_CTRL_FPUTS = 11;
        public const int FILE_CTRL_FREAD = 12;
        public const int FILE_CTRL_FREOPEN = 13;
        public const int FILE_CTRL_FSCANF = 14;
        public const int FILE_CTRL_FSEEK = 15;
        public const int FILE_CTRL_FSETPOS = 16;
        public const int FILE_CTRL_FTELL = 17;
        public const int FILE_CTRL_FWRITE = 18;
        public const int FILE_CTRL_GETC = 19;
        public const int FILE_CTRL_GETCHAR = 20;
        public const int FILE_CTRL_PUTS = 21;
        public const int FILE_CTRL_REMOVE = 22;
        public const int FILE_CTRL_RENAME = 23;
        public const int FILE_CTRL_REWIND = 24;
        public const int FILE_CTRL_SCANF = 25;
        public const int FILE_CTRL_SETBUF = 26;
        public const int FILE_CTRL_SETVBUF = 27;
        public const int FILE_CTRL_SPRINTF = 28;
        public const int FILE_CTRL_TMPFILE = 29;
        public const int FILE_CTRL_TMPNAM = 30;
        public const int FILE_CTRL_UNGETC = 31;
        public const int FILE_CTRL_LIST = 32;
        /// <summary>
        /// Equals the number of codes from CLEARERR (0) through LIST (32), which is 33.
        /// </summary>
        public const int FILE_CTRL_NUMS = 33;

        //constructor
        public FileCtrl()
        {

        }
    }
}
