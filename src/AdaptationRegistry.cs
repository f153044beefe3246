/*
 * Hooks this executable into Windows logon by rewriting the Shell value under the LocalMachine
 * WinLogon key, and undoes that again. SetMyProcess saves the previous Shell value in
 * GB.Settings.AfterStartProcess before replacing it, RemoveMyProcess writes that saved value back
 * and clears it, and CheckAutoStart launches the saved program so the replaced shell still runs.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;


namespace COM2IKKM
{
   public class AdaptationRegistry
    {
       public static void SetMyProcess()
       {
            // Вставка своей программы для autostart windows 
            string AppPath = Application.StartupPath;
            string AppExeName = AppDomain.CurrentDomain.FriendlyName;
            string reIKKMversion = AppPath + @"\" + AppExeName;
            RegistryKey regKey;
            regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\WinLogon", true);
            // Captured only while empty, so repeated calls keep the first shell found rather than
            // this executable once it has been written.
            if (GB.Settings.AfterStartProcess == "") { GB.Settings.AfterStartProcess = regKey.GetValue("Shell", "").ToString(); }
            // Shell is rewritten only with AutoStart on, and not when the saved shell is this
            // executable itself.
            if (GB.Settings.AutoStart && (GB.Settings.AfterStartProcess != reIKKMversion))
            {
                regKey.SetValue("Shell", reIKKMversion);
                GB.IKKMLogInfo("Autostart registry set to=" + reIKKMversion);
            }
            regKey.Close();
        }

        public static void RemoveMyProcess()
        {
            string AppPath = Application.StartupPath;
            string AppExeName = AppDomain.CurrentDomain.FriendlyName;
            string reIKKMversion = AppPath + @"\" + AppExeName;
            RegistryKey regKey;
            regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\WinLogon", true);
            // Does nothing while AutoStart is on; clearing the saved value lets the next
            // SetMyProcess capture the shell again.
            if (!GB.Settings.AutoStart)
            {
                if (GB.Settings.AfterStartProcess != "") { regKey.SetValue("Shell", GB.Settings.AfterStartProcess); }
                GB.Settings.AfterStartProcess = "";
                GB.IKKMLogInfo("Autostart removed.");
            }
            regKey.Close();
        }
        // Запуск дополнительных процессов (квалификатор)
        public static void CheckAutoStart()
        {
            if (GB.Settings.AutoStart && (GB.Settings.AfterStartProcess != ""))
            {
                ProcessStartInfo processtokasse = new ProcessStartInfo();
                processtokasse.CreateNoWindow = false;
                processtokasse.UseShellExecute = false;
                // The whole saved string is used as the file name, with empty arguments.
                processtokasse.FileName = GB.Settings.AfterStartProcess;
                processtokasse.WindowStyle = ProcessWindowStyle.Maximized;
                processtokasse.Arguments = "";
                Process.Start(processtokasse);
            }
        }

    }
}
