/*
 * Process helpers for the registration programs. LogParentProcessDetails asks ntdll for this
 * process's basic information block and logs the own and parent ids read from fixed slots of a
 * pointer array. If the parent is gone, it logs "(exited)" as the parent name. IsAlreadyRunning
 * takes a named mutex to tell a second instance from the first. RegisterComExe runs a COM server
 * executable with /RegServer or /UnregServer, blocks until it exits and reports success only for
 * exit code 0; a start failure is logged and returns false.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace BrilaLix.Common
{
    public static class Utils
    {
        /// <summary>
        /// Information class 0 asks for the basic information block.
        /// </summary>
        private const int ProcessBasicInformation = 0;

        // processInformation: PROCESS_BASIC_INFORMATION, six pointer-sized fields; [4] is the process id, [5] its parent's
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            [Out] IntPtr[] processInformation, int processInformationLength, out int returnLength);

        public static void LogParentProcessDetails()
        {
            // Six pointer-sized slots match the block's size in both 32- and 64-bit processes, so
            // the length passed is IntPtr.Size * 6, for example 48 bytes on 64-bit.
            IntPtr[] info = new IntPtr[6];
            int returnLength;
            int status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, ProcessBasicInformation,
                info, IntPtr.Size * info.Length, out returnLength);
            // A nonzero NTSTATUS means the call failed, and the array contents are then not read.
            if (status != 0)
            {
                Logger.Error("NtQueryInformationProcess failed: {0:X}", status);
                return;
            }
            int parentId = info[5].ToInt32();
            string parentName = "(exited)";
            // If the parent has exited, GetProcessById throws ArgumentException and "(exited)" is
            // logged in place of the name.
            try
            {
                parentName = Process.GetProcessById(parentId).ProcessName;
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            Logger.Info("Process id: {0}, parent process id: {1}, name: {2}", info[4], parentId, parentName);
        }

        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool IsAlreadyRunning(string name, ref Mutex lck)
        {
            bool createdNew;
            // The constructor asks for initial ownership. createdNew is false when a mutex of that
            // name already exists, and the caller then holds a handle it does not own. The mutex
            // goes back through lck so the caller can keep it alive for as long as the lock should
            // last.
            lck = new Mutex(true, name, out createdNew);
            return !createdNew;
        }

        public static bool RegisterComExe(string path, bool register)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(path, register ? "/RegServer" : "/UnregServer");
            // With UseShellExecute off, the file is started directly as a process and its exit
            // code is available.
            startInfo.UseShellExecute = false;
            try
            {
                // A missing or unstartable file makes Process.Start throw, which is logged below
                // and reported as false.
                using (Process proc = Process.Start(startInfo))
                {
                    proc.WaitForExit();
                    Logger.Info("{0} {1} exited with {2}", path, startInfo.Arguments, proc.ExitCode);
                    return proc.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to start {0}: {1}", path, ex.Message);
                return false;
            }
        }
    }
}
