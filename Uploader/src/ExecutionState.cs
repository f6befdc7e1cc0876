/*
 * Keeps Windows from suspending while the Uploader runs, through kernel32's SetThreadExecutionState.
 * DisableSuspend asks for the system to stay awake until EnableSuspend clears that request again.
 */
using System.Runtime.InteropServices;

namespace Uploader
{
    public static class ExecutionState
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public static void DisableSuspend()
        {
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        public static void EnableSuspend()
        {
            SetThreadExecutionState(ES_CONTINUOUS);
        }
    }
}
