// Stands in for the Privilege Manager agent's native payload library: the launcher's ACACTION_* environment is the payload.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Delinea.PrivMan.Agent
{
    /// <summary>
    /// Reads the helper application payload that the agent hands to the helper, and waits on or signals its handles.
    /// </summary>
    public static class ACActionLib
    {
        #region Constants
        private static readonly IntPtr SecureExitEventHandle = new IntPtr(0x5EC);
        private const uint WaitTimeout = 0x102;
        private const uint StatusInvalidHandle = 0xC0000008;
        #endregion

        #region Payload
        private static string Payload(string name)
        {
            return Environment.GetEnvironmentVariable("ACACTION_" + name) ?? String.Empty;
        }

        private static uint PayloadNumber(string name)
        {
            uint value;
            uint.TryParse(Payload(name), out value);
            return value;
        }

        /// <summary>
        /// True when the agent has handed the helper a payload.
        /// </summary>
        public static bool HasHelperApplicationPayload()
        {
            return Payload("TARGET_PID") != String.Empty;
        }

        /// <summary>
        /// The target's process id, or 0.
        /// </summary>
        public static uint GetHelperApplicationTargetProcessID()
        {
            return PayloadNumber("TARGET_PID");
        }

        /// <summary>
        /// The target's process handle, which stands for its process id.
        /// </summary>
        public static IntPtr GetHelperApplicationTargetProcessHandle()
        {
            return new IntPtr(PayloadNumber("TARGET_PID"));
        }

        /// <summary>
        /// The target's program file path.
        /// </summary>
        public static string GetHelperApplicationTargetProcessProgramFileSpec()
        {
            return Payload("TARGET_PATH");
        }

        /// <summary>
        /// The target's command line.
        /// </summary>
        public static string GetHelperApplicationTargetProcessCommandLine()
        {
            return Payload("TARGET_COMMANDLINE");
        }

        /// <summary>
        /// The process id of the target's parent, or 0.
        /// </summary>
        public static uint GetHelperApplicationTargetProcessParentID()
        {
            return PayloadNumber("PARENT_PID");
        }

        /// <summary>
        /// The program file path of the target's parent.
        /// </summary>
        public static string GetHelperApplicationTargetProcessParentProgramFileSpec()
        {
            return Payload("PARENT_PATH");
        }

        /// <summary>
        /// The handle of the event that tells the agent the target may go on, or IntPtr.Zero.
        /// </summary>
        public static IntPtr GetHelperApplicationSecureExitEventHandle()
        {
            return Payload("SECURE_EXIT_EVENT") == String.Empty ? IntPtr.Zero : SecureExitEventHandle;
        }
        #endregion

        #region Handles
        /// <summary>
        /// Returns 0 once the process that the handle stands for is gone, else 0x102 after the timeout.
        /// </summary>
        public static uint WaitForSingleObject(IntPtr handle, bool alertable, uint milliseconds)
        {
            Stopwatch waited = Stopwatch.StartNew();

            while (true)
            {
                try
                {
                    Process.GetProcessById(handle.ToInt32()).Dispose();
                }
                catch (ArgumentException)
                {
                    return 0;
                }

                if (waited.ElapsedMilliseconds >= milliseconds)
                {
                    return WaitTimeout;
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Signals the secure exit event by writing its file; returns 0, or STATUS_INVALID_HANDLE for any other handle.
        /// </summary>
        public static uint SetEvent(IntPtr handle)
        {
            if (handle != SecureExitEventHandle || Payload("SECURE_EXIT_EVENT") == String.Empty)
            {
                return StatusInvalidHandle;
            }

            File.WriteAllText(Payload("SECURE_EXIT_EVENT"), "signalled");
            return 0;
        }
        #endregion
    }
}
