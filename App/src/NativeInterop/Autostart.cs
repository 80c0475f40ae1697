/*
 * Adds or removes a per-user Windows Run registry entry that starts the running executable at
 * sign-in. The entry counts as enabled only when its stored value equals the quoted assembly path,
 * compared case-insensitively. Errors are swallowed: the check returns false, and the setter
 * writes the failure to the log.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace App.NativeInterop
{
    internal static class Autostart
    {
        const string Key="Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string Name="ShiftConvert";

        /// <summary>
        /// The path is wrapped in quotes so that a location containing spaces stays one command.
        /// </summary>
        static string Command{get{return "\""+Assembly.GetExecutingAssembly().Location+"\"";}}

        public static bool IsAutostartEnabled()
        {
            try
            {
                using(var key=Registry.CurrentUser.OpenSubKey(Key))
                    return key!=null&&string.Equals(key.GetValue(Name) as string,Command,StringComparison.OrdinalIgnoreCase);
            }
            catch{return false;}
        }

        public static void SetAutostart(bool on)
        {
            try
            {
                using(var key=Registry.CurrentUser.CreateSubKey(Key))
                    if(on)key.SetValue(Name,Command);else key.DeleteValue(Name,false);
                Logger.WriteLog("autostart "+(on?"on":"off"));
            }
            catch(Exception ex){Logger.WriteLog("autostart failed: "+ex.Message);}
        }
    }
}
