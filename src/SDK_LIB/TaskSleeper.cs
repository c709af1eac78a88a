/*
 * Blocks the calling thread for msec milliseconds by waiting on Task.Delay.
 */
using System.Threading.Tasks;

namespace SDK_LIB
{
    public class TaskSleeper
    {
        public static void TaskSleep(int msec)
        {
            Task.Delay(msec).Wait();
        }
    }
}
