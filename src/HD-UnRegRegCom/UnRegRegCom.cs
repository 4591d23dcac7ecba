/*
 * Re-registers a COM executable and a COM DLL from the install directory, as a single-instance
 * process. Main sets up localization and logging, exits if another instance holds the lock, and
 * runs an OLE registry check whose result is only logged. It then unregisters and registers the
 * executable through Utils.RegisterComExe, and the DLL through Regsvr, which calls the DLL's own
 * export. A failed registration records an error state through SetDeviceCapsRegistry and throws.
 * The handler installed by InitLog then logs the exception, may show a message box, and exits with
 * code 1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BrilaLix.Common;
using BrilaLix.UnRegRegCom;

namespace BrilaLix.hyperDroid
{
    public class UnRegRegCom : Form
    {
        /// <summary>
        /// Filled by Utils.IsAlreadyRunning through ref; being a static field, the reference stays
        /// reachable for the whole run.
        /// </summary>
        static Mutex s_UnRegRegCom;

        /// <summary>
        /// ANSI marshalling because GetProcAddress takes export names as narrow strings.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)]string strLibraryName);

        [DllImport("Kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int FreeLibrary(IntPtr hModule);

        [STAThread]
        public static void Main(string[] args)
        {
            LocaleStrings.InitLocalization(null);
            InitLog();
            Utils.LogParentProcessDetails();
            Logger.Info("HD-UnRegRegCom started");
            Logger.Info("IsAdministrator: {0}", Utils.IsAdministrator());
            Logger.Info("args.Length: {0}", args.Length);

            // A second instance stops here with exit code 1, before any registry work.
            if (Utils.IsAlreadyRunning(Common.Strings.UnRegRegComLockName, ref s_UnRegRegCom))
            {
                Logger.Info("Another instance of UnRegRegCom is already running");
                Environment.Exit(1);
            }

            Logger.Info("Validating oleaut registries");
            // The return value only picks the log line; registration continues either way.
            if (FixUpOle.FixOle(null))
            {
                Logger.Info("Oleaut Validation successful");
            }
            else
            {
                Logger.Info("Oleaut Validation failed.. continuing anyway");
            }

            // The unregister result is ignored, so a stale or missing registration never blocks
            // the register step that follows.
            Utils.RegisterComExe(Path.Combine(RegistryManager.Instance.InstallDir, "CalratraSVC.exe"),
                register: false);

            if (!Utils.RegisterComExe(Path.Combine(RegistryManager.Instance.InstallDir, "CalratraSVC.exe"),
                register: true))
            {
                VmInstanceCommon.MutliInstanceUtils.SetDeviceCapsRegistry("RegisterComExe failed",
                    EngineState.Error.ToString());
                throw new Exception("Unable to register CalratraSVC.exe");
            }
            // Same unregister-then-register order as for the executable; only the second call's
            // result is checked.
            Regsvr(false);
            string msg = Regsvr(true);
            // Success is detected by text, so any message from Regsvr without "Successful" counts
            // as failure, including load and lookup errors.
            if (!msg.Contains("Successful"))
            {
                VmInstanceCommon.MutliInstanceUtils.SetDeviceCapsRegistry(msg,
                    EngineState.Error.ToString());
                throw new Exception("Unable to register CalratraC.dll");
            }
        }

        /// <summary>
        /// Returns a status message instead of a flag; once LoadLibraryW succeeds, the module is
        /// freed on both later return paths.
        /// </summary>
        private static string Regsvr(bool register)
        {
            string path = Path.Combine(RegistryManager.Instance.InstallDir, "CalratraC.dll");
            IntPtr intptrModule = LoadLibraryW(path);
            if (intptrModule == IntPtr.Zero)
            {
                string msg = "Unable to load DLL : " + path;
                Logger.Info(msg);
                return msg;
            }

            IntPtr intptrAPI = IntPtr.Zero ;
            if (register)
            {
                intptrAPI = GetProcAddress(intptrModule, "DllRegisterServer");
            }
            else
            {
                intptrAPI = GetProcAddress(intptrModule, "DllUnregisterServer");
            }

            if (intptrAPI == IntPtr.Zero)
            {
                string msg = "Unable to get required API from DLL.";

                Logger.Info(msg);
                FreeLibrary(intptrModule);
                return msg;
            }

            //delegate calling the function

            DllRegUnRegAPI dllRegUnReg = (DllRegUnRegAPI)Marshal.GetDelegateForFunctionPointer(intptrAPI ,typeof(DllRegUnRegAPI));

            //call it

            uint uResult = dllRegUnReg();

            string sz = "";
            // Zero is S_OK; any other HRESULT is printed as unsigned decimal, e.g. 0x80004005
            // appears as "Error occurred : 2147500037".
            if (uResult == 0)
            {
                if (register)
                {
                    sz = "Registration Successful.";
                }
                else
                {
                    sz = "Unregistration Successful.";
                }
            }
            else
            {
                sz = "Error occurred : " + uResult.ToString();
            }
            Logger.Info(sz);

            FreeLibrary(intptrModule);
            intptrModule = IntPtr.Zero;
            return sz;
        }

        private static void InitLog()
        {
            Logger.InitUserLog();

            Console.SetOut(Logger.GetWriter());
            Console.SetError(Logger.GetWriter());

            Application.ThreadException += delegate(Object obj, ThreadExceptionEventArgs evt)
            {
                Logger.Error("Unhandled Exception:");
                Logger.Error(evt.Exception.ToString());
            };
            // CatchException routes Windows Forms thread exceptions to the ThreadException handler
            // above, which only logs them.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Exceptions thrown from Main end here; the message box appears only when the Oem
            // setting allows it, and the process always exits with code 1.
            AppDomain.CurrentDomain.UnhandledException += (Object obj, UnhandledExceptionEventArgs evt) =>
            {
                Logger.Error("Unhandled Exception:");
                Logger.Error(evt.ExceptionObject.ToString());

                if (Oem.Instance.IsMessageBoxToBeDisplayed)
                {
                    string title = LocaleStrings.RESTART_UTILITY_TITLE_TEXT;
                    string message = LocaleStrings.RESTART_UTILITY_UNHANDLED_EXCEPTION_TEXT;
                    MessageBox.Show(message, title);
                }
                Environment.Exit(1);
            };
        }

        /// <summary>
        /// Matches the export signature: no arguments, stdcall, HRESULT returned as uint.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate uint DllRegUnRegAPI();
    }
}
