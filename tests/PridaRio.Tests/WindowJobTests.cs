/*
 * Drives a real frmCleaner through its cleaner list, its backup and restore, and its plug-in
 * panel. Each test builds a Sandbox of Rhino folders and registry keys, then runs the form steps
 * inside Run. Run queues them to one shared background STA thread. There, Until pumps messages
 * while the form's asynchronous loading and cleaning finish. Registry, folder and backup checks
 * run afterwards on the test thread.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using PridaRio.Engine;

namespace PridaRio.Tests;

/// <summary>
/// The window's jobs, through frmCleaner as Program creates it, under Xvfb. A step behind a
/// modal dialog is taken at the engine call the form makes there.
/// </summary>
public class WindowJobTests
{
    /// <summary>
    /// Three distinct plug-in ids; a test registers each under the name and hive it needs.
    /// </summary>
    private const string Foo = "{33333333-3333-3333-3333-333333333333}";
    private const string Bar = "{44444444-4444-4444-4444-444444444444}";
    private const string Mc = "{55555555-5555-5555-5555-555555555555}";

    // Rhino 8 with a Norviren Yak package, a plug-in folder, a plug-in key and the Norviren.net root key.
    private static string Norviren8(Sandbox box)
    {
        box.Rhino(8);
        box.File("McNeel/Rhinoceros/packages/8.0/S3D_Tools/1.0/S3D_Tools.rhp");
        box.File("McNeel/Rhinoceros/8.0/Plug-ins/S3D_Foo (x)/S3D_Foo.rhp");
        // The root key gets a value so that the restore test can see it come back.
        using (var root = box.Key(PluginHive.CurrentUser, @"Software\Norviren.net")) root.SetValue("Licenza", "L-1");
        // Returns the plug-in key path, which the tests check for existence after cleaning.
        return box.PlugIn(PluginHive.CurrentUser, 8, Foo, "S3D_Foo", "Norviren.net");
    }

    // Scans Rhino 8 on load (--gui-version 8), checks the root key row when asked, then "Rimuovi
    // tutto"; returns the status line.
    private static string CleanThroughTheForm(List<string>? rows = null, bool root = false) => Run(() =>
    {
        using var form = Open(new frmCleaner(8, false));
        var status = Named<Label>(form, "lblStatus");
        Until(() => status.Text.StartsWith("Pronto."));
        var list = Named<ListView>(form, "lstTargets");
        // Records each row as "x" or " " for its check state, followed by the row text, before
        // anything is changed.
        rows?.AddRange(list.Items.Cast<ListViewItem>().Select(i => (i.Checked ? "x" : " ") + i.Text));
        // Touches only the last row, which the expected rows show is the root key; every other row
        // keeps the check state the scan gave it.
        list.Items[list.Items.Count - 1].Checked = root;
        Named<Button>(form, "btnStart").PerformClick();
        // The status line switches to "Completato." only when the run has finished, so waiting for
        // it is what keeps the asserts below from racing the cleaner.
        Until(() => status.Text.StartsWith("Completato."));
        return status.Text;
    });

    [Fact]
    public void CleanerTabListsRemovesAndReportsTheBackup()
    {
        using var box = new Sandbox();
        var key = Norviren8(box);
        var rows = new List<string>();

        var status = CleanThroughTheForm(rows);

        // The scan checks every row except the root key, which stays unchecked unless the caller
        // asks for it.
        Assert.Equal(["x  [Yak] S3D_Tools", "x  [Plugin] S3D_Foo (x)", "x  [Plugin] S3D_Tools", @"x  [Reg] HKCU\" + key,
                      @"   [Reg] HKCU\Software\Norviren.net (licenza e impostazioni)"], rows);
        var backup = Assert.Single(Directory.GetDirectories(RegistryBackup.DefaultRoot));
        // Traced from the rows: the three non-registry rows give "3 plugin", and only the plug-in
        // key gives "1 chiavi", because the root row was left unchecked.
        Assert.Equal("Completato. Rimossi 3 plugin, 1 chiavi di registro.\nBackup: " + backup, status);
        Assert.False(PluginHives.KeyExists(PluginHive.CurrentUser, key));
        Assert.True(PluginHives.KeyExists(PluginHive.CurrentUser, @"Software\Norviren.net"));
        Assert.Empty(Directory.GetDirectories(Path.Combine(box.AppData, "McNeel", "Rhinoceros", "8.0", "Plug-ins")));
        Assert.Empty(Directory.GetDirectories(Path.Combine(box.AppData, "McNeel", "Rhinoceros", "packages", "8.0")));
    }

    [Fact]
    public void RestorePutsBackWhatTheCleanerTabRemoved()
    {
        using var box = new Sandbox();
        var key = Norviren8(box);
        // Checking the root row this time deletes it too, so the backup holds two keys to put
        // back.
        CleanThroughTheForm(root: true);
        Assert.False(PluginHives.KeyExists(PluginHive.CurrentUser, @"Software\Norviren.net"));

        // What btnRestore_Click does with the folder picked.
        var folder = RegistryRestore.ResolveFolder(Assert.Single(Directory.GetDirectories(RegistryBackup.DefaultRoot)))!;
        var result = RegistryRestore.Restore(folder, FileLog.Create("r9-restore", null));

        // Two keys restored (the plug-in key and the root key), plus the two .rhp files checked
        // below, with nothing failed.
        Assert.Equal((2, 2, 0), (result.Restored, result.FilesRestored, result.Failed));
        Assert.Equal("S3D_Foo", Named(key));
        using (var root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Norviren.net"))
            Assert.Equal("L-1", root?.GetValue("Licenza"));
        Assert.True(File.Exists(Path.Combine(box.AppData, "McNeel/Rhinoceros/packages/8.0/S3D_Tools/1.0/S3D_Tools.rhp")));
        Assert.True(File.Exists(Path.Combine(box.AppData, "McNeel/Rhinoceros/8.0/Plug-ins/S3D_Foo (x)/S3D_Foo.rhp")));
    }

    [Fact]
    public void PluginsTabListsInventoryAndRemovesTheCheckedPackage()
    {
        using var box = new Sandbox();
        var rhino = box.Rhino(9);
        var rhp = box.File("McNeel/Rhinoceros/packages/9.0/S3D_Tools/1.0/S3D_Foo.rhp");
        box.File("McNeel/Rhinoceros/packages/9.0/S3D_Tools/1.0/manifest.yml", "name: S3D_Tools\nauthors:\n- Norviren.net\n");
        // The key's path points into the package folder. The expected row groups it under the Yak
        // package ("1 plugin") and shows the manifest's author, although the registration's own
        // publisher is empty.
        var key = box.PlugIn(PluginHive.CurrentUser, 9, Foo, "S3D_Foo", "", rhp.Replace('/', '\\'));
        box.PlugIn(PluginHive.CurrentUser, 9, Bar, "Other", "Other Inc", box.File("Other/Other.rhp"));
        box.PlugIn(PluginHive.CurrentUser, 9, Mc, "Grasshopper", "Robert McNeel & Associates", "Grasshopper.rhp");

        Run(() =>
        {
            using var form = PluginsTab();
            var label = Named<Label>(form, "lblPlugins");
            var list = Named<ListView>(form, "lstPlugins");
            // Three registrations include Grasshopper, but only two rows are removable and listed,
            // because McNeel plug-ins stay hidden unless their checkbox is on.
            Assert.Equal("Rhino 9: 3 registrazioni, 1 pacchetti Yak, 2 elementi rimovibili.", label.Text);
            Assert.Equal([["[Yak] S3D_Tools (1 plugin)", "Norviren.net", "Norviren", "Yak", "Installato"],
                          ["Other", "Other Inc", "Terze parti", "Altro", "OK"]], Rows(list));

            Button(form, "Solo Norviren").PerformClick();
            // The one checked row's Tag is the package item that the removal call takes.
            var package = Assert.IsType<YakPackageItem>(Assert.Single(list.CheckedItems.Cast<ListViewItem>()).Tag);

            // What the panel's "Rimuovi selezionati" does once confirmed.
            var removal = PluginRemover.RemoveAsync(rhino, [], [package], FileLog.Create("plugins", null));
            // Polls with Until instead of blocking on Result, so messages keep being pumped on
            // this thread while the removal finishes.
            Until(() => removal.IsCompleted);
            Assert.Equal((1, 1, true), (removal.Result.KeysDeleted, removal.Result.PackagesUninstalled, removal.Result.Success));

            // Refresh clears the label first; the wait for "Rhino 9:" is the reload completing.
            Button(form, "Aggiorna").PerformClick();
            Until(() => label.Text.StartsWith("Rhino 9:"));
            Assert.Equal(["Other"], Rows(list).Select(r => r[0]));
        });
        Assert.False(PluginHives.KeyExists(PluginHive.CurrentUser, key));
        Assert.False(Directory.Exists(Path.Combine(rhino.PackagesFolder, "S3D_Tools")));
        // The removal wrote one backup folder; its manifest holds the deleted key and the
        // package's files.
        var manifest = RegistryBackup.LoadManifest(Assert.Single(Directory.GetDirectories(RegistryBackup.DefaultRoot)))!;
        Assert.Equal(key, Assert.Single(manifest.Entries).Key.RegPath);
        Assert.Contains(manifest.Files, f => f.Reason == BackupFileReason.YakPackage);
    }

    [Fact]
    public void StartOptionsOpenVersionAndTabAndAnotherAccountSeesOnlyHklm()
    {
        using var box = new Sandbox();
        box.Rhino(8);
        box.Rhino(9);
        var older = @"\Users\u\AppData\Roaming\McNeel\Rhinoceros\8.0\Plug-ins\S3D_Foo.rhp";
        // Both registrations point into the Rhino 8 AppData Plug-ins folder, which the panel shows
        // as "Migrato da R8".
        box.PlugIn(PluginHive.CurrentUser, 9, Foo, "S3D_Foo", "", older);
        box.PlugIn(PluginHive.LocalMachine, 9, Bar, "S3D_Installer", "", older);

        Run(() =>
        {
            using var form = PluginsTab();
            Assert.Equal("Gestione plugin", form.Controls.OfType<TabControl>().Single().SelectedTab.Text);
            Assert.Equal([["S3D_Foo", "", "Norviren", "AppData Plug-ins", "Migrato da R8"], ["S3D_Installer", "", "Norviren", "AppData Plug-ins (HKLM)", "Migrato da R8"]],
                         Rows(Named<ListView>(form, "lstPlugins")));
        });

        // This comes after the first Run, so the panel above still saw the current user's HKCU
        // row.
        Elevation.Initialize(["--gui-version", "9", Elevation.UserSidFlag, "S-1-5-21-0-0-0-1001"]);
        Run(() =>
        {
            using var form = Open(new frmCleaner(9, false));
            var status = Named<Label>(form, "lblStatus");
            Until(() => status.Text.StartsWith("Amministratore con un altro account"));
            // Under another account, the HKCU registration is not shown; only the HKLM one is
            // listed.
            Assert.Equal(["  [R8→R9] S3D_Installer (HKLM, tutti gli utenti)"],
                         Named<ListView>(form, "lstTargets").Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal((false, "Admin (altro account)"), (Named<Button>(form, "btnElevate").Visible, Named<Label>(form, "lblAdmin").Text));
        });
    }

    [Fact]
    public void PanelChecksSkipProtectedRowsAndHklmAndSurviveARefresh()
    {
        using var box = new Sandbox();
        box.Rhino(9);
        box.PlugIn(PluginHive.CurrentUser, 9, Foo, "S3D_User");
        box.PlugIn(PluginHive.LocalMachine, 9, Bar, "S3D_Machine");
        box.PlugIn(PluginHive.CurrentUser, 9, Mc, "Grasshopper", "Robert McNeel & Associates", "Grasshopper.rhp");

        Run(() =>
        {
            using var form = PluginsTab();
            var label = Named<Label>(form, "lblPlugins");
            var list = Named<ListView>(form, "lstPlugins");
            // Shows McNeel rows so the test can check that they refuse a check.
            Find<CheckBox>(form, "Mostra plugin McNeel")!.Checked = true;
            ListViewItem Row(string name) => list.Items.Cast<ListViewItem>().Single(i => i.Text == name);
            string[] Checked() => [.. list.CheckedItems.Cast<ListViewItem>().Select(i => i.Text)];

            // Select all skips the HKLM row and the McNeel row.
            Button(form, "Seleziona tutto").PerformClick();
            Assert.Equal(["S3D_User"], Checked());
            // A McNeel row refuses a manual check; the checked set is unchanged.
            Row("Grasshopper").Checked = true;
            Assert.Equal(["S3D_User"], Checked());

            Button(form, "Nessuno").PerformClick();
            Button(form, "Solo Norviren").PerformClick();
            Assert.Equal(["S3D_User"], Checked());

            // An HKLM row can be checked by hand, even though the bulk buttons skip it.
            Row("S3D_Machine").Checked = true;
            Button(form, "Aggiorna").PerformClick();
            Until(() => label.Text.StartsWith("Rhino 9:"));
            // The checks made before the refresh survive the reload.
            Assert.Equal(["S3D_User", "S3D_Machine"], Checked());
        });
    }

    private static string? Named(string key)
    {
        // Reads the plug-in's Name value from the current-user base; returns null when the key or
        // value is gone.
        using var root = PluginHives.OpenBase(PluginHive.CurrentUser);
        using var k = root.OpenSubKey(key);
        return k?.GetValue("Name") as string;
    }

    /// <summary>
    /// SubItems starts with the item's own text, so column 0 is the row title.
    /// </summary>
    private static string[][] Rows(ListView list) =>
        [.. list.Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray())];

    private static T Open<T>(T form) where T : Form
    {
        // A non-modal Show returns at once, leaving the test to pump messages while the load
        // handlers run.
        form.Show();
        return form;
    }

    // --gui-version 9 --gui-tab plugins, once the panel has loaded.
    private static frmCleaner PluginsTab()
    {
        var form = Open(new frmCleaner(9, true));
        Until(() => Named<Label>(form, "lblPlugins").Text.StartsWith("Rhino 9:"));
        return form;
    }

    /// <summary>
    /// Finds by Name at any depth; Single throws when there is no match or more than one.
    /// </summary>
    private static T Named<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    private static Button Button(Control root, string text) => Find<Button>(root, text)!;

    /// <summary>
    /// Depth-first by Text: each child is tried, then its own children, and the first match in that
    /// order wins; returns null when nothing matches.
    /// </summary>
    private static T? Find<T>(Control root, string text) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && c.Text == text ? t : Find<T>(c, text)).FirstOrDefault(c => c is not null);

    // Pumps the form's messages until done, as Application.Run would.
    private static void Until(Func<bool> done)
    {
        // done is checked before each pump. Each pass pumps once and sleeps 20 ms, failing the
        // test after 60 seconds.
        for (var end = DateTime.UtcNow.AddSeconds(60); !done(); Thread.Sleep(20))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Application.DoEvents();
        }
    }

    private static void Run(Action body) => Run(() => { body(); return 0; });

    // Every body runs on one STA thread with the Windows Forms synchronization context (Mono's
    // Windows Forms keeps to the thread it started on), so the form's async handlers go on on
    // that thread, as under Application.Run.
    private static T Run<T>(Func<T> body)
    {
        T result = default!;
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        UiQueue.Add(() =>
        {
            // The exception is captured, not rethrown here, so the UI thread lives on for later
            // bodies and done is always set.
            try { result = body(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            done.Set();
        });
        // A modal dialog that nobody answers would block the thread for good.
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the window did not finish (a dialog open?)");
        // Rethrows on the test thread with the original stack trace.
        error?.Throw();
        return result;
    }

    /// <summary>
    /// Created on the first use of the class. All tests share this one thread, and bodies run one
    /// at a time in queue order.
    /// </summary>
    private static readonly BlockingCollection<Action> UiQueue = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // The context is set before any body runs, so awaits in the form's handlers resume on
            // this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The loop never ends on its own, because the queue is never completed; IsBackground
            // lets the process exit anyway.
            foreach (var action in queue.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        // The apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }
}
