/*
 * Tests the custom actions that read and write session properties, registry keys in both hives and
 * the shared menu folder. Each test seeds the registry or folders it needs, either through
 * AddRelease or by direct calls. It then runs one action on a fresh Session and checks the
 * properties, feature request states or folders left behind, and cleans up in a finally block.
 * These tests touch the same machine-wide keys and folder, so the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using Actions = CustomActions.CustomActions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SessionActionsTests
{
    /// <summary>
    /// The Active Setup key that the update test seeds and removes; the action receives only its
    /// last segment.
    /// </summary>
    const string ActiveSetup = @"SOFTWARE\Microsoft\Active Setup\Installed Components\{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}";
    const string R26 = @"Autodesk\AutoCAD\R26.0\ACAD-8101:409";

    /// <summary>
    /// A menu folder under common application data, shared by every menu test and deleted whole
    /// afterwards.
    /// </summary>
    static readonly string MenuDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Jaltazo\Jaltazo for AutoCAD\Menu");

    /// <summary>
    /// Writes one release key with a name, a distinct " Glob" variant of it and an install path, so
    /// the tests can tell which value each session property received.
    /// </summary>
    static void AddRelease(string key, string productName)
    {
        using (var release = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + key))
        {
            release.SetValue("ProductName", productName);
            release.SetValue("ProductNameGlob", productName + " Glob");
            release.SetValue("AcadLocation", @"C:\Program Files\" + productName);
        }
    }

    static void RemoveReleases()
    {
        // Deletes the whole vendor tree under SOFTWARE, including any such keys that existed
        // before the test.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Autodesk", false);
    }

    [Fact]
    public void SetLanguage_PassesOnlyJapaneseToLcid()
    {
        // The culture is thread state, so it is restored in finally for the tests that follow.
        var culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            var session = new Session();
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
            Assert.Equal(ActionResult.Success, Actions.SetLanguage(session));
            // Under a Japanese culture, LCID is expected to become 1041.
            Assert.Equal("1041", session["LCID"]);

            // Under an English culture, the LCID set beforehand must stay 1031, so only Japanese
            // overwrites it.
            session["LCID"] = "1031";
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Actions.SetLanguage(session);
            Assert.Equal("1031", session["LCID"]);
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// A numeric Version is expected to go up by one (3 becomes 4), and one that does not parse is
    /// expected to restart at 1; both hives must end with the same value.
    /// </summary>
    [Theory]
    [InlineData("3", "4")]
    [InlineData("abc", "1")]
    public void UpdateActiveSetup_BumpsVersionInBothHives(string stored, string expected)
    {
        var session = new Session();
        // CustomActionData carries only the braced key name that follows the last backslash.
        session["CustomActionData"] = ActiveSetup.Substring(ActiveSetup.LastIndexOf('\\') + 1);
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ActiveSetup, "Version", stored);
        try
        {
            Assert.Equal(ActionResult.Success, Actions.UpdateActiveSetup(session));
            Assert.Equal(expected, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + ActiveSetup, "Version", null));
            Assert.Equal(expected, Registry.GetValue(@"HKEY_CURRENT_USER\" + ActiveSetup, "Version", null));
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(ActiveSetup, false);
            Registry.CurrentUser.DeleteSubKeyTree(ActiveSetup, false);
        }
    }

    [Fact]
    public void EnableVCFeature_PicksRuntimeForReleaseAndClearsMenus()
    {
        AddRelease(R26, "Release 2027");
        // A cached subfolder that the action is expected to remove.
        Directory.CreateDirectory(Path.Combine(MenuDir, "cached"));
        try
        {
            var session = new Session();
            session["LISTBOX_ACAD"] = R26;
            Assert.Equal(ActionResult.Success, Actions.EnableVCFeature(session));
            // ACADNAME is expected to come from ProductNameGlob rather than ProductName, and
            // ACADLOCATION from AcadLocation.
            Assert.Equal(R26, session["ACAD"]);
            Assert.Equal("Release 2027 Glob", session["ACADNAME"]);
            Assert.Equal(@"C:\Program Files\Release 2027", session["ACADLOCATION"]);
            // In this case the vc140 runtime is requested, and of the vc143 features only the one
            // for the selected release is set to Local.
            Assert.Equal(InstallState.Local, session.Features["Feature_vc140"].RequestState);
            Assert.Equal(InstallState.Local, session.Features["Feature_vc143_ACAD2027"].RequestState);
            Assert.Equal(InstallState.Absent, session.Features["Feature_vc143_ACAD2025"].RequestState);
            Assert.Empty(Directory.GetDirectories(MenuDir));

            session = new Session();
            // This key was never added to the registry, yet the 2025 feature is expected, so the
            // test expects the choice to follow from the selected key itself.
            session["LISTBOX_ACAD"] = @"Autodesk\AutoCAD\R25.1\ACAD-8101:409";
            Actions.EnableVCFeature(session);
            Assert.Equal(InstallState.Local, session.Features["Feature_vc143_ACAD2025"].RequestState);
            Assert.Equal(InstallState.Absent, session.Features["Feature_vc143_ACAD2027"].RequestState);
        }
        finally
        {
            RemoveReleases();
            Directory.Delete(MenuDir, true);
        }
    }

    [Fact]
    public void EnableVCFeature_WithoutSelectionChangesNothing()
    {
        Directory.CreateDirectory(Path.Combine(MenuDir, "cached"));
        try
        {
            // LISTBOX_ACAD is never set and reads as empty; the action should then succeed while
            // leaving ACAD and the cached folder untouched.
            var session = new Session();
            session["ACAD"] = "earlier";
            Assert.Equal(ActionResult.Success, Actions.EnableVCFeature(session));
            Assert.Equal("earlier", session["ACAD"]);
            Assert.Single(Directory.GetDirectories(MenuDir));
        }
        finally
        {
            Directory.Delete(MenuDir, true);
        }
    }

    [Fact]
    public void DeleteMenu_DeletesSubfoldersAndKeepsFiles()
    {
        // A nested folder holding a file, plus a file at the top level, checks that subfolders go
        // with their contents while top-level files stay.
        Directory.CreateDirectory(Path.Combine(MenuDir, @"cached\nested"));
        File.WriteAllText(Path.Combine(MenuDir, @"cached\nested\menu.cuix"), "");
        File.WriteAllText(Path.Combine(MenuDir, "keep.txt"), "");
        try
        {
            Assert.Equal(ActionResult.Success, Actions.DeleteMenu(new Session()));
            Assert.Empty(Directory.GetDirectories(MenuDir));
            Assert.True(File.Exists(Path.Combine(MenuDir, "keep.txt")));
        }
        finally
        {
            Directory.Delete(MenuDir, true);
        }
    }

    [Fact]
    public void PopulateAcadListbox_ListsReleasesWithAName()
    {
        var session = new Session();
        // This first call runs before any release keys exist, outside the try block.
        Actions.PopulateAcadListbox(session);
        // With no releases, the data is just the listbox property name.
        Assert.Equal("LISTBOX_ACAD", session["AI_LISTBOX_DATA"]);

        // The release with an empty ProductName is expected to be left out; the listed releases
        // follow the listbox name as key#ProductName, joined by '|'.
        AddRelease(@"Autodesk\AutoCAD\R25.0\ACAD-8101:409", "Release 2025");
        AddRelease(@"Autodesk\AutoCAD\R26.0\ACAD-A100:407", "Release 2027");
        AddRelease(@"Autodesk\AutoCAD\R25.1\ACAD-8101:409", "");
        try
        {
            Assert.Equal(ActionResult.Success, Actions.PopulateAcadListbox(session));
            Assert.Equal(@"LISTBOX_ACAD|Autodesk\AutoCAD\R25.0\ACAD-8101:409#Release 2025"
                + @"|Autodesk\AutoCAD\R26.0\ACAD-A100:407#Release 2027", session["AI_LISTBOX_DATA"]);
        }
        finally
        {
            RemoveReleases();
        }
    }
}
