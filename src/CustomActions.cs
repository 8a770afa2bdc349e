/*
 * Installer custom actions, each a static entry point that takes the installer Session and returns
 * an ActionResult. Some remove earlier installs by looking for their registry entries and running
 * msiexec until those entries are gone. Others adjust installer state: they set Session
 * properties, bump a per-machine and per-user registry version counter, and pick features from the
 * entry chosen in a list box. PopulateAcadListbox fills that list box by probing registry keys,
 * and EnableVCFeature later reads the selected key back. The rest stop named processes or clear a
 * menu cache folder.
 */
using System.IO;
using System.Threading;
using System.Diagnostics;

using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;

using System.Collections.Generic;
using System.Windows.Forms;

namespace CustomActions
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult RemoveOldVersionsSketchup(Session session)
        {
            // Registry.GetValue gives null when the key is missing and the "" default when the
            // value is missing, so either case leaves uninstallString empty and skips the loop.
            object value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Installer\Products\C374C1DD1A6BE4F4DB3841AA09CAC69B",
                "ProductName",
                "");
            string uninstallString = "";

            if (value != null)
            {
                uninstallString = (string)value;
            }

            // The loop ends only once the product entry is gone after an uninstall. If msiexec
            // fails or is cancelled, the user is asked again.
            while (uninstallString.Length > 0)
            {
                if (MessageBox.Show(
                    "Old Jaltazo4SketchUp version found, in order to continue you must uninstall it. Do You want to do it now?",
                    "Old Jaltazo4SketchUp Version found",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Hand) == DialogResult.No)
                {
                    // Declining ends the install as a user exit rather than a failure.
                    return ActionResult.UserExit;
                }

                // /passive shows progress without prompts. WaitForExit blocks so the registry is
                // re-read only after msiexec has finished.
                var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
                {
                    Arguments = "/passive /x {DD1C473C-B6A1-4F4E-BD83-14AA90AC6CB9}",
                });
                process.WaitForExit();

                // The value is re-read because the uninstall may not have removed the product, for
                // example if the user cancelled it.
                value = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Installer\Products\C374C1DD1A6BE4F4DB3841AA09CAC69B",
                    "ProductName",
                    "");
                uninstallString = "";
                if (value != null)
                {
                    uninstallString = (string)value;
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Each listed product code is checked in turn. The first result other than Success, such
        /// as UserExit after the user declines, stops the scan and is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveOldVersions(Session session)
        {
            string[] guids =
            {
                "{6DDD8F06-8519-45CC-B887-408935CEF3BA}", //3.2
                "{E9FF4E9F-EBA5-416C-8B3C-B1712D7CCDE1}", //3.3
                "{BDAA9CF6-BEBE-45A5-A9A0-CFD08A031B8B}", //3.3.1
                "{200FB63A-4512-4B68-9BD5-4DF8ACBE3197}", //3.4
                "{FD186CF8-67B5-4F3E-BCD0-F730F0670940}", //3.5
            };

            foreach (var guid in guids)
            {
                var result = RemoveOld(guid);
                if (result != ActionResult.Success)
                {
                    return result;
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// This uses the same prompt-and-uninstall loop as RemoveOldVersionsSketchup. It keys on
        /// the Uninstall entry under HKLM for the given product code, and the same code is passed
        /// to msiexec /x.
        /// </summary>
        private static ActionResult RemoveOld(string guid)
        {
            object value = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid,
                "UninstallString",
                "");
            string uninstallString = "";

            if (value != null)
            {
                uninstallString = (string)value;
            }

            // The entry's presence alone drives the loop. The UninstallString text itself is never
            // run; msiexec is always called with the product code.
            while (uninstallString.Length > 0)
            {
                if (MessageBox.Show(
                    "Old Jaltazo version found, in order to continue you must uninstall it. Do You want to do it now?",
                    "Old Jaltazo Version found",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Hand) == DialogResult.No)
                {
                    return ActionResult.UserExit;
                }

                var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
                {
                    Arguments = "/passive /x " + guid,
                });
                process.WaitForExit();

                value = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid,
                    "UninstallString",
                    "");
                uninstallString = "";
                if (value != null)
                {
                    uninstallString = (string)value;
                }
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SetLanguage(Session session)
        {
            // LCID is written only for this one culture, as a decimal string: 0x411 becomes
            // "1041". For any other culture the property keeps whatever value it already had.
            if (Thread.CurrentThread.CurrentCulture.LCID == 0x411)
            {
                session["LCID"] = Thread.CurrentThread.CurrentCulture.LCID.ToString();
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult UpdateActiveSetup(Session session)
        {
            try
            {
                // CustomActionData carries the product code, the only property a deferred action
                // can read.
                string productCode = session["CustomActionData"];
                int previousVersion = 1;
                try
                {
                    // A missing key yields null, and Convert.ToInt32(null) gives 0. A missing
                    // value yields the "0" default. Both lead to version 1. A stored "3" becomes
                    // 4.
                    previousVersion = Convert.ToInt32(Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Active Setup\Installed Components\" + productCode,
                        "Version",
                        "0"));
                    previousVersion += 1;
                }
                catch
                {
                    // A stored value that cannot be converted, such as non-numeric text, also
                    // restarts the count at 1.
                    previousVersion = 1;
                }
                // The same number goes to HKLM and HKCU so the per-machine and per-user versions
                // match right after install.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Active Setup\Installed Components\" + productCode, "Version", previousVersion.ToString(), RegistryValueKind.String);
                Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Active Setup\Installed Components\" + productCode, "Version", previousVersion.ToString(), RegistryValueKind.String);
            }
            catch (Exception e)
            {
                // Any registry write error is logged and fails the action.
                session.Log(e.ToString());
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult EnableVCFeature(Session session)
        {
            session.Log("Begin EnableVCFeature");

            // No list selection means nothing to configure, and every feature request is left as
            // it was.
            if (session["LISTBOX_ACAD"] == null || session["LISTBOX_ACAD"].Length == 0)
            {
                return ActionResult.Success;
            }

            // The selected value is a registry key path relative to HKLM\SOFTWARE, as built by
            // PopulateAcadListbox.
            session["ACAD"] = session["LISTBOX_ACAD"];

            // Both vc143 features are reset to Absent first, so at most one is turned on below. If
            // no branch matches, both stay absent and Feature_vc140 is left unchanged.
            session.Features["Feature_vc143_ACAD2027"].RequestState = InstallState.Absent;
            session.Features["Feature_vc143_ACAD2025"].RequestState = InstallState.Absent;

            // Each branch tests by substring, in this order, and the first match wins. The R25.0
            // and R25.1 keys select the same feature pair.
            if (session["LISTBOX_ACAD"].Contains(@"Autodesk\AutoCAD\R26.0"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;

                session.Features["Feature_vc143_ACAD2027"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains(@"Autodesk\AutoCAD\R25.0"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;

                session.Features["Feature_vc143_ACAD2025"].RequestState = InstallState.Local;
            }
            else if (session["LISTBOX_ACAD"].Contains(@"Autodesk\AutoCAD\R25.1"))
            {
                session.Features["Feature_vc140"].RequestState = InstallState.Local;

                session.Features["Feature_vc143_ACAD2025"].RequestState = InstallState.Local;
            }

            // The product name and install folder are read from the selected key into properties.
            // A missing key makes the cast yield null.
            session["ACADNAME"] = (string)Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\" + session["ACAD"],
                "ProductNameGlob",
                "");

            session["ACADLOCATION"] = (string)Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\" + session["ACAD"],
                "AcadLocation",
                "");

            // The menu cache is cleared straight away. The Session argument is unused, so null is
            // accepted.
            DeleteMenu(null);

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult DeleteMenu(Session session)
        {
            // The menu folder lives under the all-users application data directory.
            string menuDir = System.IO.Path.Combine(
                Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), @"Jaltazo\Jaltazo for AutoCAD\Menu");

            if (Directory.Exists(menuDir))
            {
                System.IO.DirectoryInfo di = new DirectoryInfo(menuDir);

                // Only subdirectories are deleted, each recursively. Files directly inside the
                // menu folder are kept. Any IO error propagates out of the action.
                foreach (System.IO.DirectoryInfo subDi in di.EnumerateDirectories())
                {
                    subDi.Delete(true);
                }
            }
            return ActionResult.Success;
        }


        /// <summary>
        /// Process names used by KillProcesses, given without the .exe extension as
        /// GetProcessesByName expects.
        /// </summary>
        public static readonly string[] pnamesbrowser = { "Jaltazo.Browser" };

        public static readonly string[] pnamesacad =
        {
            "acad",                 // AutoCAD
            "PointCloudEngine",     //ReCap
        };

        [CustomAction]
        public static ActionResult Kill(Session session)
        {
            // Kill and Kill4Browser always report Success, even when a process could not be
            // stopped.
            KillProcesses(pnamesacad);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult Kill4Browser(Session session)
        {
            KillProcesses(pnamesbrowser);
            return ActionResult.Success;
        }

        public static void KillProcesses(String[] pnames)
        {
            // Each kill has its own try. A failure, for example access denied or a process that
            // has already exited, silently skips only that process.
            foreach (String pname in pnames)
            {

                // Every running instance with a matching name is killed, not just the first.
                foreach (var process in Process.GetProcessesByName(pname))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception)
                    {
                        
                    }
                }

            }

        }

        /// <summary>
        /// Every combination of version, focCode and numCode is probed: 3 × 33 × 18 = 1782 registry
        /// lookups. Only the keys with a non-empty ProductName are added.
        /// </summary>
        [CustomAction()]
        public static ActionResult PopulateAcadListbox(Session session)
        {
            session.Log("Begin PopulateAcadListbox");

            List<string> versions = new List<string>();
            // Version strings form the R<version> part of the key path.
            versions.Add("25.0"); //2025
            versions.Add("25.1"); //2026
            versions.Add("26.0"); //2027

            List<string> numCodes = new List<string>();

            // Three-digit and four-digit forms of the same hex digits both appear because they
            // produce different key names.
            numCodes.Add("409");
            numCodes.Add("407");
            numCodes.Add("40C");
            numCodes.Add("410");
            numCodes.Add("40A");
            numCodes.Add("415");
            numCodes.Add("40E");
            numCodes.Add("405");
            numCodes.Add("419");
            numCodes.Add("416");
            numCodes.Add("804");
            numCodes.Add("809");

            numCodes.Add("404");
            numCodes.Add("412");
            numCodes.Add("411");
            numCodes.Add("040C");
            numCodes.Add("040A");
            numCodes.Add("040E");


            List<string> focCodes = new List<string>();
            focCodes.Add("A100");
            focCodes.Add("A101");
            focCodes.Add("A102");
            focCodes.Add("A104");
            focCodes.Add("A105");
            focCodes.Add("A106");
            focCodes.Add("A107");
            focCodes.Add("A108");
            focCodes.Add("A116");
            focCodes.Add("A117");
            focCodes.Add("A130");

            focCodes.Add("8100");
            focCodes.Add("8101");
            focCodes.Add("8102");
            focCodes.Add("8104");
            focCodes.Add("8105");
            focCodes.Add("8106");
            focCodes.Add("8107");
            focCodes.Add("8108");
            focCodes.Add("8116");
            focCodes.Add("8117");
            focCodes.Add("8130");

            focCodes.Add("9100");
            focCodes.Add("9101");
            focCodes.Add("9102");
            focCodes.Add("9104");
            focCodes.Add("9105");
            focCodes.Add("9106");
            focCodes.Add("9107");
            focCodes.Add("9108");
            focCodes.Add("9116");
            focCodes.Add("9117");
            focCodes.Add("9130");

            // The property starts with the name of the target list property. Each hit is then
            // appended as |keyPath#ProductName, so the value grows as
            // "LISTBOX_ACAD|path#name|path#name".
            session["AI_LISTBOX_DATA"] = "LISTBOX_ACAD";

            foreach (string version in versions)
            {
                foreach (string focCode in focCodes)
                {
                    foreach (string numCode in numCodes)
                    {
                        // Example key: for version 25.0, focCode A100 and numCode 409, the key is
                        // R25.0\ACAD-A100:409 under the AutoCAD vendor path.
                        string acad = "Autodesk\\AutoCAD\\R" + version + "\\ACAD-" + focCode + ":" + numCode;

                        var description = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + acad,
                            "ProductName", "");

                        // A missing key returns null and a missing value returns "", so both are
                        // skipped.
                        if (description == null || description.Length == 0)
                        {
                            continue;
                        }

                        session["AI_LISTBOX_DATA"] += "|" + acad + "#" + description;
                    }
                }
            }

            return ActionResult.Success;
        }
    }
}
