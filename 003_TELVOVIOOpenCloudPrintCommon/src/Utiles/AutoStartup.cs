/*
 * Turns launch at Windows logon on or off in three independent ways: a shortcut in the current
 * user's Startup folder, a value under the current user's Run registry key, or the same value
 * under the machine-wide Run key. Each method adds its entry when its flag is true and removes it
 * when false. SetAutoBootup logs failures through the class logger, while the two registry methods
 * discard exceptions without any trace.
 */
using IWshRuntimeLibrary;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles {
    public class AutoStartup {

        /// <summary>
        /// Unlike FileIO, this factory is built from the config path alone, with no application
        /// name.
        /// </summary>
        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"));
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void SetAutoBootup(bool isAuto) {
            try {
                // The shortcut is named after the executable, e.g. Client.exe gives
                // Client.exe.lnk, and it points to that file name in the application base
                // directory.
                string appName = Path.GetFileName(Application.ExecutablePath);
                string appFullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName);
                string startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string linkFile = Path.Combine(startupDir, appName + ".lnk");

                if (!isAuto) // Remove shortcut.
                {
                    // Removing a shortcut that is not there is a no-op.
                    if (System.IO.File.Exists(linkFile)) {
                        System.IO.File.Delete(linkFile);
                    }
                } else // Add shortcut.
                {
                    if (!System.IO.Directory.Exists(startupDir)) {
                        System.IO.Directory.CreateDirectory(startupDir);
                    }

                    WshShell shell = new WshShell();
                    // The WSH COM shell writes the .lnk only when Save is called; IconLocation ",
                    // 0" picks the first icon in the executable.
                    IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(linkFile);
                    {
                        shortcut.TargetPath = appFullPath;
                        shortcut.WorkingDirectory = Path.GetDirectoryName(appFullPath);
                        shortcut.Arguments = "";
                        shortcut.Description = appName;
                        shortcut.IconLocation = appFullPath + ", 0";
                        shortcut.Save();
                    }
                }
            } catch (Exception e) {
                logger.Error("Setting auto start error:" + e.Message);
            }
        }

        public static void StartupByCurrentUser(bool autoRun = true) {
            try {
                if (autoRun) {
                    RegistryKey currentUser = Registry.CurrentUser;
                    // CreateSubKey opens the Run key, or creates it, with write access, so both
                    // branches can use it; the value name here must match the one the removal
                    // branch deletes.
                    RegistryKey runKey = currentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                    runKey.SetValue("OpenCloudPrintClient", Application.ExecutablePath);
                    runKey.Close();
                    currentUser.Close();
                } else {
                    RegistryKey currentUser = Registry.CurrentUser;
                    RegistryKey runKey = currentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                    // The false argument makes removing a missing value a no-op instead of an
                    // exception.
                    runKey.DeleteValue("OpenCloudPrintClient", false);
                    runKey.Close();
                    currentUser.Close();
                }
            } catch (Exception) {

            }
        }

        /// <summary>
        /// Writing under HKEY_LOCAL_MACHINE normally needs administrator rights; without them
        /// CreateSubKey throws and the empty catch hides it, so the call has no visible effect.
        /// </summary>
        public static void StartupByLocalMachine(bool autoRun = true) {
            try {
                if (autoRun) {
                    RegistryKey LocalMachine = Registry.LocalMachine;
                    RegistryKey runKey = LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                    runKey.SetValue("OpenCloudPrintClient", Application.ExecutablePath);
                    runKey.Close();
                    LocalMachine.Close();
                } else {
                    RegistryKey LocalMachine = Registry.LocalMachine;
                    RegistryKey runKey = LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                    runKey.DeleteValue("OpenCloudPrintClient", false);
                    runKey.Close();
                    LocalMachine.Close();
                }
            } catch (Exception) {

            }
        }
    }
}
