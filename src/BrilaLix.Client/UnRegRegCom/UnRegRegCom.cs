/*
 * Re-registers a COM proxy/stub DLL from the install directory by loading it and calling its own
 * DllUnregisterServer and then DllRegisterServer exports. Main first sets up logging, refuses to
 * run twice, and repairs oleaut registries, then calls RegClient twice. RegClient reports back
 * only through a status string, and Main treats a register result as success only if that text
 * contains "Successful". On failure it records the message as a REG_REMOVAL_FAILED device state
 * and throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BrilaLix.Common;
using BrilaLix.VmInstanceCommon;


namespace BrilaLix.UnRegRegCom
{
	public class UnRegRegCom : Form
	{
		/// <summary>
		/// Passed by ref to Utils.IsAlreadyRunning and kept static, so whatever it stores stays
		/// reachable for the whole process.
		/// </summary>
		private static Mutex s_UnRegRegCom;
        /// <summary>
        /// Matches the DLL's exports: no arguments, stdcall, and a 32-bit status where 0 is read as
        /// success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate UInt32 DllRegUnRegAPI();

		/// <summary>
		/// Export names are ANSI strings, so ExactSpelling with Ansi binds the plain GetProcAddress
		/// entry point.
		/// </summary>
		[DllImport("kernel32", CharSet=CharSet.Ansi, ExactSpelling=true, SetLastError=true)]
		private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

		[DllImport("Kernel32.dll", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)] string strLibraryName);

		[DllImport("Kernel32.dll", CallingConvention=CallingConvention.StdCall)]
		private static extern int FreeLibrary(IntPtr hModule);

		/// <summary>
		/// The main entry point.
		/// </summary>
        [STAThread]
		public static void Main(string[] args)
        {
            LocaleStrings.InitLocalization(null);
            // Runs after localization because the unhandled-exception handler reads LocaleStrings.
            InitLog();
            Utils.LogParentProcessDetails();
            Logger.Info("HD-UnRegRegCom started");
            Logger.Info("IsAdministrator: {0}", Utils.IsAdministrator());
            Logger.Info("args.Length: {0}", args.Length);

            // A second concurrent instance exits with code 1 before touching any registration.
            if (Utils.IsAlreadyRunning(BrilaLix.Common.Strings.UnRegRegComLockName, ref s_UnRegRegCom))
            {
                Logger.Info("Another instance of UnRegRegCom is already running");
                Environment.Exit(1);
            }

            Logger.Info("Validating oleaut registries");
            // A failed oleaut check is only logged; registration still goes ahead.
            if (BrilaLix.UnRegRegCom.FixUpOle.FixOle(null))
            {
                Logger.Info("Oleaut Validation successful");
            }
            else
            {
                Logger.Info("Oleaut Validation failed.. continuing anyway");
            }

            // The unregister result is discarded, so its failure does not block the register step.
            RegClient(false);
            string ret = RegClient(true);
            // Every failure string lacks "Successful", e.g. "Error occurred : 5" or "Unable to
            // load DLL : ...".
            if (!ret.Contains("Successful"))
            {
                MutliInstanceUtils.SetDeviceCapsRegistry(ret, EngineState.REG_REMOVAL_FAILED.ToString());
                throw new Exception("Unable to register CalratraProxyStub.dll");
            }
        }
        private static string RegClient(bool register)
        {
            string sDLLPath = string.Empty;
            // Major version 5 or lower is Windows XP/Server 2003 and earlier, which get the legacy
            // DLL.
            if (Environment.OSVersion.Version.Major <= 5)
            {
                sDLLPath = Path.Combine(RegistryManager.Instance.InstallDir, "CalratraProxyStubLegacy.dll");
            }
            else
            {
                sDLLPath = Path.Combine(RegistryManager.Instance.InstallDir, "CalratraProxyStub.dll");
            }
            // A zero handle means the load failed, so there is nothing to free before returning.
            IntPtr hModule = LoadLibraryW(sDLLPath);
            if (hModule == IntPtr.Zero)
            {
                string error = "Unable to load DLL : " + sDLLPath;
                Logger.Info(error);
                return error;
            }
            IntPtr api = IntPtr.Zero;
            if (register)
            {
                api = GetProcAddress(hModule, "DllRegisterServer");
            }
            else
            {
                api = GetProcAddress(hModule, "DllUnregisterServer");
            }
            if (api == IntPtr.Zero)
            {
                string error = "Unable to get required API from DLL.";
                Logger.Info(error);
                // Releases the module loaded above, since no export will be called.
                FreeLibrary(hModule);
                return error;
            }

            // The delegate points into the loaded module, so it must be invoked before FreeLibrary
            // runs.
            DllRegUnRegAPI RegApi = (DllRegUnRegAPI)Marshal.GetDelegateForFunctionPointer(api, typeof(DllRegUnRegAPI));
            UInt32 ret = RegApi();
            string retStr = "";
            if (ret == 0)
            {
                if (register)
                {
                    retStr = "Registration Successful.";
                }
                else
                {
                    retStr = "Unregistration Successful.";
                }
            }
            else
            {
                // The status is printed in decimal, e.g. 0x80070005 appears as 2147942405.
                retStr = "Error occurred : " + ret.ToString();
            }
            Logger.Info(retStr);
            FreeLibrary(hModule);
            hModule = IntPtr.Zero;

            return retStr;
        }

        private static void InitLog()
        {
            Logger.InitUserLog();
            // Sends console output and errors into the log file.
            Console.SetOut(Logger.GetWriter());
            Console.SetError(Logger.GetWriter());
            Application.ThreadException += (obj, evt) =>
            {
                Logger.Error("Unhandled Exception:");
                Logger.Error(evt.Exception.ToString());
            };

            // Routes UI-thread exceptions to the ThreadException handler rather than terminating
            // through the AppDomain handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += (obj, evt) =>
            {
                Logger.Error("Unhandled Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                // The message box appears only when the OEM setting allows it; the process exits
                // with code 1 either way.
                if (BrilaLix.Common.Oem.Instance.IsMessageBoxToBeDisplayed)
                {
                    string ErrorTitle = BrilaLix.Common.LocaleStrings.RESTART_UTILITY_TITLE_TEXT;
                    string ErrorMessage = BrilaLix.Common.LocaleStrings.RESTART_UTILITY_UNHANDLED_EXCEPTION_TEXT;
                    MessageBox.Show(ErrorMessage, ErrorTitle);
                }
                Environment.Exit(1);
            };
        }
    }
}
