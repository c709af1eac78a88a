using System;

namespace SDK_LIB
{
    /// <summary>
    /// The SDK's log: one line a call, with its level, on the standard error stream.
    /// </summary>
    public static class Tip
    {
        public static void d(string msg)
        {
            Console.Error.WriteLine("D " + msg);
        }

        public static void i(string msg)
        {
            Console.Error.WriteLine("I " + msg);
        }

        public static void w(string msg)
        {
            Console.Error.WriteLine("W " + msg);
        }
    }
}
