/*
 * Tests the custom actions that prompt the user or end running processes. Answering answers modal
 * dialogs by polling the open forms on a timer, so the dialog tests only count how many prompts
 * appeared and check the returned result. Registry keys that these tests add are removed in
 * finally blocks. Running gives each process test a fresh temporary folder; Start launches renamed
 * copies of a sleep program there, and Running kills them by name and deletes the folder
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using Actions = CustomActions.CustomActions;

public class DialogAndProcessTests
{
    // Runs the action, answering each dialog that it shows; returns how many it showed.
    static int Answering(DialogResult answer, Func<ActionResult> action, out ActionResult result)
    {
        // A set, because the same open form is seen on every tick until it closes and must be
        // counted once.
        var dialogs = new HashSet<Form>();
        // A Windows Forms timer ticks through this thread's message loop, so its ticks arrive only
        // while a modal dialog shown by the action is pumping messages.
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                // ToList takes a snapshot first, because setting DialogResult on a modal form
                // closes it and would change OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    dialogs.Add(form);
                    form.DialogResult = answer;
                }
            };
            timer.Start();
            // The action runs synchronously here; disposing the timer afterwards stops the polling
            // before the count is returned.
            result = action();
        }
        return dialogs.Count;
    }

    [Fact]
    public void RemoveOldVersions_AsksForAnInstalledOldVersion()
    {
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E9FF4E9F-EBA5-416C-8B3C-B1712D7CCDE1}";
        ActionResult result;
        // With no old version registered, the action is expected to ask nothing and succeed.
        Assert.Equal(0, Answering(DialogResult.No, () => Actions.RemoveOldVersions(new Session()), out result));
        Assert.Equal(ActionResult.Success, result);

        // Registering an uninstall entry should make the action ask once, and answering No should
        // end it with UserExit.
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + uninstall, "UninstallString", "MsiExec.exe /X{E9FF4E9F-EBA5-416C-8B3C-B1712D7CCDE1}");
        try
        {
            Assert.Equal(1, Answering(DialogResult.No, () => Actions.RemoveOldVersions(new Session()), out result));
            Assert.Equal(ActionResult.UserExit, result);
        }
        finally
        {
            // Passing false keeps the cleanup from throwing if the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(uninstall, false);
        }
    }

    [Fact]
    public void RemoveOldVersionsSketchup_AsksForAnInstalledOldVersion()
    {
        const string product = @"Software\Microsoft\Installer\Products\C374C1DD1A6BE4F4DB3841AA09CAC69B";
        ActionResult result;
        Assert.Equal(0, Answering(DialogResult.No, () => Actions.RemoveOldVersionsSketchup(new Session()), out result));
        Assert.Equal(ActionResult.Success, result);

        // The same check as above, against a product entry under the current user's installer
        // products key.
        Registry.SetValue(@"HKEY_CURRENT_USER\" + product, "ProductName", "Old version");
        try
        {
            Assert.Equal(1, Answering(DialogResult.No, () => Actions.RemoveOldVersionsSketchup(new Session()), out result));
            Assert.Equal(ActionResult.UserExit, result);
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(product, false);
        }
    }

    // Starts a copy of /bin/sleep under the given name, so that it runs as that process.
    static Process Start(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        // A copy is started instead of the original so that the process carries the given name;
        // File.Copy throws if the name already exists in the folder.
        File.Copy("/bin/sleep", path);
        // The 600-second argument keeps the process alive well past the test, and UseShellExecute
        // false starts the file directly.
        return Process.Start(new ProcessStartInfo(path, "600") { UseShellExecute = false });
    }

    static void Running(Action<string> test)
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        try
        {
            test(folder);
        }
        finally
        {
            foreach (string path in Directory.GetFiles(folder))
            {
                // Kills whatever still runs under each copied name before the folder is deleted,
                // so a failed assertion leaves no ten-minute sleeper behind.
                foreach (var process in Process.GetProcessesByName(Path.GetFileName(path)))
                {
                    process.Kill();
                }
            }
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Kill_EndsAutoCadAndReCap() => Running(folder =>
    {
        var acad = Start(folder, "acad");
        var recap = Start(folder, "PointCloudEngine");
        Assert.Equal(ActionResult.Success, Actions.Kill(new Session()));
        // WaitForExit(5000) returns false if the process is still alive after five seconds.
        Assert.True(acad.WaitForExit(5000));
        Assert.True(recap.WaitForExit(5000));
    });

    [Fact]
    public void Kill4Browser_EndsOnlyTheBrowser() => Running(folder =>
    {
        var browser = Start(folder, "Jaltazo.Browser");
        var acad = Start(folder, "acad");
        Assert.Equal(ActionResult.Success, Actions.Kill4Browser(new Session()));
        Assert.True(browser.WaitForExit(5000));
        // The other process must still be running, so the action is expected to leave it alone.
        Assert.False(acad.HasExited);
    });
}
