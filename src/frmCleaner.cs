/*
 * Finds the installed Rhino versions, lists the plugin items that can be removed for the selected
 * version, backs them up and then deletes them, and restores earlier backups. Load detects the
 * installs and fills the version combo. Scan, or a command-line start after elevation, calls
 * ScanTargetsAsync, which fills lstTargets with rows whose Tag holds a CleanupTarget. Start reads
 * those tags back, writes one backup per registry hive, and runs the deletions only if no backup
 * failed. The process's elevation state decides which hives are listed and which rows can be
 * checked. Handlers that touch plugins first call EnsureRhinoClosed, which loops until Rhino is no
 * longer running or the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PridaRio.Engine;
using PridaRio.UI;

namespace PridaRio;

public partial class frmCleaner : Form
{
    /// <summary>
    /// Version requested on the command line. When it is null, load preselects version 8 if present
    /// and does not start a scan by itself.
    /// </summary>
    private readonly int? _initialVersion;
    private readonly bool _initialPluginsTab;
    /// <summary>
    /// btnElevate_Click puts each flag in the relaunch arguments just before its value.
    /// </summary>
    internal const string GuiVersionFlag = "--gui-version";
    internal const string GuiTabFlag = "--gui-tab";

    public frmCleaner() : this(null, false)
    {
    }

    /// <summary>
    /// InitializeComponent must run first, because the icon, the panel hook, the theme and the
    /// elevation UI all use controls it creates.
    /// </summary>
    internal frmCleaner(int? initialVersion, bool pluginsTab)
    {
        _initialVersion = initialVersion;
        _initialPluginsTab = pluginsTab;
        InitializeComponent();
        try
        {
            // Uses the executable's own icon; any failure keeps the window's default icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // Icona non disponibile: mantieni quella predefinita della finestra.
        }
        // The plugin panel reuses the same Rhino-running prompt, so both tabs block in the same
        // way.
        pluginPanel.EnsureRhinoClosed = EnsureRhinoClosed;
        ApplyTheme();
        UpdateElevationUi();
    }

    // L'elevazione vale per tutto il processo e per qualsiasi account amministratore.
    // Se però il prompt UAC viene accettato con le credenziali di un ALTRO utente (es.
    // amministratore del dominio), HKCU e %AppData% non sono quelli dell'utente che ha
    // avviato il Cleaner: chiavi e backup HKCU non corrispondono ai plugin aperti in
    // Rhino. In questo caso ci si limita a HKLM ("tutti gli utenti"), bloccando
    // tutto ciò che tocca l'utente.
    private void UpdateElevationUi()
    {
        // btnElevate and lblAdmin share the same position and size in the designer, so exactly one
        // of them is visible.
        btnElevate.Visible = !Elevation.IsElevated;
        lblAdmin.Visible = Elevation.IsElevated;
        lblAdmin.Text = Elevation.HkcuIsLaunchingUser ? "Amministratore"
                                                      : "Admin (altro account)";
        tipMain.SetToolTip(btnElevate,
            "Riavvia il Cleaner con diritti di amministratore per rimuovere le registrazioni\n" +
            "per tutti gli utenti (HKLM), ad es. S3D_Installer installato da un vecchio .rhi.");
        tipMain.SetToolTip(lblAdmin, Elevation.HkcuIsLaunchingUser
            ? "Il Cleaner è in esecuzione come amministratore: HKCU e HKLM modificabili."
            : "Elevato con le credenziali di un altro account: HKCU e AppData non sono quelli\n" +
              "dell'utente che ha avviato il Cleaner, quindi solo le registrazioni HKLM sono modificabili.");
        if (btnElevate.Visible)
        {
            // The shield image is built only when the button is shown.
            btnElevate.Image = new Icon(SystemIcons.Shield, 16, 16).ToBitmap();
        }
        // When elevated under another account, this replaces the designer description with one
        // stating that only machine-wide entries are handled.
        if (!Elevation.HkcuIsLaunchingUser)
        {
            lblDesc.Text =
                "Amministratore con un altro account: rimuove solo le registrazioni Rhino 9 per tutti\n" +
                "gli utenti (HKLM). Plugin, file e chiavi dell'utente: avvia il Cleaner senza elevazione.";
        }
    }

    // Riavvia il Cleaner elevato, riaprendo la versione Rhino e la scheda attive.
    private void btnElevate_Click(object? sender, EventArgs e)
    {
        // Example: with Rhino 8 selected on the plugins tab, the arguments become --gui-version 8
        // --gui-tab plugins. InsertRange at index 0 puts the version pair first.
        List<string> args = [GuiTabFlag, tabMain.SelectedTab == tabPlugins ? "plugins" : "cleaner"];
        if (cmbRhinoVersion.SelectedItem is RhinoInstallInfo selected)
        {
            args.InsertRange(0, [GuiVersionFlag, selected.Version.ToString()]);
        }

        // A true result closes this instance in favour of the elevated one. A false result keeps
        // it open and reports the cancelled relaunch in the status label.
        if (Elevation.RelaunchElevated(args.ToArray()))
        {
            Close();
        }
        else
        {
            lblStatus.Text = "Riavvio come amministratore annullato.";
        }
    }

    /// <summary>
    /// Only sets colours and styles from DesignColors and DesignStyle. It has no effect on
    /// behaviour.
    /// </summary>
    private void ApplyTheme()
    {
        BackColor = DesignColors.Surface;

        lblHeader.BackColor = DesignColors.SurfaceContainerHigh;
        lblHeader.ForeColor = DesignColors.OnSurface;

        DesignStyle.StyleBodyLabel(lblDesc);
        lblDesc.BackColor = DesignColors.Surface;
        DesignStyle.StyleBodyLabel(lblVersionHdr);
        lblVersionHdr.BackColor = DesignColors.Surface;

        cmbRhinoVersion.BackColor = DesignColors.SurfaceContainerLow;
        cmbRhinoVersion.ForeColor = DesignColors.OnSurface;

        DesignStyle.StyleActiveButton(btnScan);
        DesignStyle.StyleDarkButton(btnElevate);
        DesignStyle.StyleBodyLabel(lblAdmin);
        lblAdmin.BackColor = DesignColors.Surface;

        tabCleaner.BackColor = DesignColors.Surface;
        tabPlugins.BackColor = DesignColors.Surface;

        DesignStyle.StyleSectionHeader(lblTargetsHdr);
        lstTargets.BackColor = DesignColors.SurfaceContainerLow;
        lstTargets.ForeColor = DesignColors.OnSurfaceVariant;

        pbMain.BackColor = DesignColors.SurfaceContainerLow;
        pbMain.ForeColor = DesignColors.PrimaryFixed;

        DesignStyle.StyleBodyLabel(lblStatus);
        lblStatus.BackColor = DesignColors.Surface;

        DesignStyle.StyleActiveButton(btnStart);
        DesignStyle.StyleDarkButton(btnRestore);
        DesignStyle.StyleDarkButton(btnClose);
    }

    /// <summary>
    /// Holds every detected install after load. Each scan narrows it to the single scanned install.
    /// </summary>
    private List<RhinoInstallInfo> _rhinoInstalls = [];
    /// <summary>
    /// Both dictionaries are cleared at the start of every scan and refilled for the scanned
    /// install only.
    /// </summary>
    private readonly Dictionary<RhinoInstallInfo, List<string>> _yakPackages = [];
    private readonly Dictionary<RhinoInstallInfo, List<string>> _pluginFolders = [];
    /// <summary>
    /// HKCU key paths listed by the last scan, without the profile keys already listed as migrated
    /// plugins.
    /// </summary>
    private readonly List<string> _regKeys = [];

    /// <summary>
    /// Load is async void. If Rhino is open and the user cancels the prompt, the form closes before
    /// any detection runs.
    /// </summary>
    private async void frmCleaner_Load(object? sender, EventArgs e)
    {
        if (!EnsureRhinoClosed())
        {
            Close();
            return;
        }

        lblStatus.Text = "Rilevamento installazioni Rhino…";
        _rhinoInstalls = RhinoDetector.Detect();

        cmbRhinoVersion.Items.Clear();
        foreach (RhinoInstallInfo install in _rhinoInstalls)
        {
            cmbRhinoVersion.Items.Add(install);
        }

        // Preselects the requested version, or 8 by default. Otherwise it selects the only install
        // when there is exactly one. Example: with installs 7 and 9 and no argument, nothing is
        // selected and the user must pick one.
        RhinoInstallInfo? initial = _rhinoInstalls.Find(r => r.Version == (_initialVersion ?? 8));
        if (initial is not null)
        {
            // Setting SelectedItem raises cmbRhinoVersion_SelectedIndexChanged, which does nothing
            // here because the plugins tab is not selected yet.
            cmbRhinoVersion.SelectedItem = initial;
        }
        else if (_rhinoInstalls.Count == 1)
        {
            cmbRhinoVersion.SelectedIndex = 0;
        }

        // Start stays disabled until a scan lists something to remove.
        btnStart.Enabled = false;
        lblStatus.Text = _rhinoInstalls.Count == 0
            ? "Nessuna installazione Rhino trovata."
            : "Seleziona una versione e clicca Scansiona.";

        // Avvio da riga di comando (autoelevazione): riapri la versione Rhino e la
        // scheda attivi nell'istanza precedente.
        if (_initialVersion is not null && cmbRhinoVersion.SelectedItem is RhinoInstallInfo initialRhino)
        {
            // Reached only when a version was passed and found among the installs. A version that
            // is not installed leads to no automatic scan.
            if (_initialPluginsTab)
            {
                tabMain.SelectedTab = tabPlugins;   // SelectedIndexChanged carica la scheda
            }
            else
            {
                await ScanTargetsAsync(initialRhino);
            }
        }
    }

    /// <summary>
    /// Scans for whichever tab is active: the plugin panel loads itself, the cleaner tab fills
    /// lstTargets.
    /// </summary>
    private async void btnScan_Click(object? sender, EventArgs e)
    {
        if (cmbRhinoVersion.SelectedItem is not RhinoInstallInfo rhino)
        {
            MessageBox.Show("Seleziona una versione di Rhino.", "Norviren.net Cleaner",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (tabMain.SelectedTab == tabPlugins)
        {
            await pluginPanel.LoadAsync(rhino);
        }
        else
        {
            await ScanTargetsAsync(rhino);
        }
    }

    private async void tabMain_SelectedIndexChanged(object? sender, EventArgs e)
    {
        await RefreshPluginPanelIfStaleAsync();
    }

    private async void cmbRhinoVersion_SelectedIndexChanged(object? sender, EventArgs e)
    {
        await RefreshPluginPanelIfStaleAsync();
    }

    // Ricarica il pannello Gestione plugin solo se la versione Rhino selezionata è
    // cambiata: passare da una scheda all'altra non ricarica inutilmente il pannello.
    private async Task RefreshPluginPanelIfStaleAsync()
    {
        // Does nothing unless the plugins tab is showing and a version is selected.
        if (tabMain.SelectedTab != tabPlugins || cmbRhinoVersion.SelectedItem is not RhinoInstallInfo rhino)
        {
            return;
        }

        // Compares only the version number. Example: switching between tabs with Rhino 8 still
        // selected loads the panel once.
        if (pluginPanel.Rhino?.Version == rhino.Version)
        {
            return;
        }

        await pluginPanel.LoadAsync(rhino);
    }

    // Dopo il ripristino ricarica il pannello della versione corrente.
    private async void pluginPanel_RestoreRequested(object? sender, EventArgs e)
    {
        // btnRestore_Click runs synchronously through its modal dialogs and
        // RegistryRestore.Restore up to its first await. The restore has therefore finished before
        // the panel reloads here. The reload also happens when the user cancelled the restore.
        btnRestore_Click(sender, e);
        if (pluginPanel.Rhino is not null)
        {
            await pluginPanel.LoadAsync(pluginPanel.Rhino);
        }
    }

    /// <summary>
    /// Returns without touching the list if Rhino stays open. BeginUpdate is matched in finally, so
    /// redrawing resumes even when the fill throws.
    /// </summary>
    private async Task ScanTargetsAsync(RhinoInstallInfo rhino)
    {
        if (!EnsureRhinoClosed())
        {
            return;
        }

        lstTargets.BeginUpdate();
        try
        {
            await FillTargetsAsync(rhino);
        }
        finally
        {
            // Le righe senza tooltip mostrano il proprio testo completo.
            foreach (ListViewItem item in lstTargets.Items)
            {
                // Rows without their own tooltip get their trimmed text. Rows with a path or
                // registry tooltip keep it.
                if (string.IsNullOrEmpty(item.ToolTipText))
                {
                    item.ToolTipText = item.Text.Trim();
                }
            }
            lstTargets.EndUpdate();
            // Refits the column after filling, because the item count can change the client width.
            FitTargetsColumn();
        }
    }

    private void lstTargets_ClientSizeChanged(object? sender, EventArgs e) => FitTargetsColumn();

    private void FitTargetsColumn()
    {
        if (lstTargets.Columns.Count > 0)
        {
            // Keeps a margin of 4 pixels with a floor of 50. Example: a client width of 640 gives
            // 636, and a width of 30 gives 50.
            lstTargets.Columns[0].Width = Math.Max(lstTargets.ClientSize.Width - 4, 50);
        }
    }

    /// <summary>
    /// Clears all per-scan state first. It then lists rows in a fixed order: migrated plugins, Yak
    /// packages, plugin folders, HKCU keys, and finally the optional root key.
    /// </summary>
    private async Task FillTargetsAsync(RhinoInstallInfo rhino)
    {
        lstTargets.Items.Clear();
        _yakPackages.Clear();
        _pluginFolders.Clear();
        _regKeys.Clear();
        btnStart.Enabled = false;

        lblStatus.Text = $"Scansione Rhino {rhino.Version}…";

        // False when the process is elevated under another account, so HKCU and AppData are not
        // those of the user who launched the Cleaner.
        bool canTouchHkcu = Elevation.HkcuIsLaunchingUser;

        // Plugin migrati: in R9 il profilo (HKCU) e la macchina (HKLM, installer
        // S3D_Installer) sono elencati separati perché la macchina è modificabile solo elevati.
        List<MigratedPluginEntry> migrated = [];
        // Migrated entries exist only for Rhino 9 and later. The profile hive is read only when it
        // belongs to the launching user, while the machine hive is always read.
        if (rhino.Version >= 9)
        {
            if (canTouchHkcu)
            {
                migrated.AddRange(MigratedPluginDetector.Detect(rhino, PluginHive.CurrentUser));
            }
            migrated.AddRange(MigratedPluginDetector.Detect(rhino, PluginHive.LocalMachine));
        }

        // Le chiavi migrate del profilo sono già elencate sopra: la scansione standard
        // non deve elencarle una seconda volta come chiave residua.
        var migratedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        int needsAdmin = 0;
        foreach (MigratedPluginEntry migratedEntry in migrated)
        {
            bool machine = migratedEntry.Hive == PluginHive.LocalMachine;
            bool writable = PluginHives.CanWrite(migratedEntry.Hive);
            if (!machine)
            {
                migratedKeys.Add(migratedEntry.RegPath);
            }
            // Counts rows that need elevation. The count is appended to the final status text.
            if (!writable)
            {
                needsAdmin++;
            }

            // Example: an entry moved from version 8 to 9 is labelled [R8→R9]. Entries flagged for
            // an incompatible framework get their own label instead.
            string origin = migratedEntry.Reason == MigrationReason.IncompatibleFramework
                ? "[Incompatibile R9]"
                : $"[R{migratedEntry.SourceVersion}→R{migratedEntry.TargetVersion}]";

            ListViewItem item = new(
                $"  {origin} {migratedEntry.Name}"
                + (machine ? " (HKLM, tutti gli utenti)" : string.Empty)
                + (writable ? string.Empty : " — richiede admin"));
            // Unwritable rows start unchecked. lstTargets_ItemCheck keeps them that way when the
            // user clicks them.
            item.Checked = writable;
            if (!writable)
            {
                item.ForeColor = DesignColors.SurfaceBright;
            }
            // The tooltip shows the hive short name with the key path, and the file name on a
            // second line.
            item.ToolTipText = $"{PluginHives.ShortName(migratedEntry.Hive)}\\{migratedEntry.RegPath}\n{migratedEntry.FileName}";
            item.Tag = new CleanupTarget
            {
                Type = CleanupTarget.TargetType.MigratedPlugin,
                Value = migratedEntry.RegPath,
                Migrated = migratedEntry,
            };
            lstTargets.Items.Add(item);
        }

        // In the other-account case, only machine-hive migrated rows can have been listed. Start
        // is enabled only if there is at least one, and the placeholder row has no Tag, so cleanup
        // ignores it.
        if (!canTouchHkcu)
        {
            // Elevato con le credenziali di un altro utente: Yak, cartelle plugin, chiavi
            // e backup affiancati sarebbero di quel profilo, non del proprietario di Rhino.
            _rhinoInstalls = [rhino];
            btnStart.Enabled = migrated.Count > 0;
            lblStatus.Text =
                "Amministratore con un altro account: elencate solo le registrazioni HKLM. " +
                "Per i plugin dell'utente avvia il Cleaner senza elevazione.";
            if (migrated.Count == 0)
            {
                lstTargets.Items.Add(new ListViewItem("  (nessuna registrazione HKLM da rimuovere)"));
            }
            return;
        }

        // Yak package ids for this install. Each becomes a checked row that keeps the install, so
        // uninstall and backup can find its packages folder.
        List<string> yakIds = await YakUninstaller.GetSmartPackageIdsAsync(rhino);
        _yakPackages[rhino] = yakIds;

        foreach (string id in yakIds)
        {
            ListViewItem item = new("  [Yak] " + id);
            item.Checked = true;
            item.Tag = new CleanupTarget
            {
                Type = CleanupTarget.TargetType.YakPackage,
                Value = id,
                Rhino = rhino,
            };
            lstTargets.Items.Add(item);
        }

        // Plugin folders and package folders are merged into one list and handled the same way as
        // Folder targets.
        List<string> pluginFolders = FilesCleaner.FindSmartPluginFolders(rhino);
        pluginFolders.AddRange(FilesCleaner.FindSmartPackageFolders(rhino));
        _pluginFolders[rhino] = pluginFolders;

        foreach (string path in pluginFolders)
        {
            string name = Path.GetFileName(path);
            ListViewItem item = new("  [Plugin] " + name);
            item.Checked = true;
            item.ToolTipText = path;
            item.Tag = new CleanupTarget
            {
                Type = CleanupTarget.TargetType.Folder,
                Value = path,
            };
            lstTargets.Items.Add(item);
        }

        List<string> regKeys = RegistryCleaner.FindSmartPluginKeys(rhino);
        // Drops keys already listed as migrated. The comparison is case-insensitive because of the
        // set's OrdinalIgnoreCase comparer.
        regKeys.RemoveAll(migratedKeys.Contains);
        _regKeys.AddRange(regKeys);

        foreach (string regKey in regKeys)
        {
            ListViewItem item = new("  [Reg] HKCU\\" + regKey);
            item.Checked = true;
            item.Tag = new CleanupTarget
            {
                Type = CleanupTarget.TargetType.RegistryKey,
                Value = regKey,
            };
            lstTargets.Items.Add(item);
        }

        // Chiave radice Norviren.net HKCU (licenza, impostazioni): opzionale, deselezionata
        // di default — rimuoverla disattiva le licenze installate.
        ListViewItem rootItem = new("  [Reg] HKCU\\Software\\Norviren.net (licenza e impostazioni)");
        // The root key row is always added, but it starts unchecked.
        rootItem.Checked = false;
        rootItem.Tag = new CleanupTarget
        {
            Type = CleanupTarget.TargetType.RegistryRoot,
            Value = RegistryCleaner.NorvirenNetKey,
        };
        lstTargets.Items.Add(rootItem);

        // Narrows the stored installs to the scanned one.
        _rhinoInstalls = [rhino];

        // The always-present root row is not counted. When nothing else is found, Start stays
        // disabled even though the root row could be checked.
        if (migrated.Count == 0 && yakIds.Count == 0 && pluginFolders.Count == 0 && regKeys.Count == 0)
        {
            ListViewItem empty = new("  (nessun plugin Norviren.net trovato)");
            empty.Tag = null;
            lstTargets.Items.Add(empty);
            lblStatus.Text = "Nessun plugin Norviren.net trovato.";
        }
        else
        {
            btnStart.Enabled = true;
            lblStatus.Text = "Pronto. Seleziona gli elementi e clicca 'Rimuovi tutto'."
                + (needsAdmin > 0
                    ? $"\n{needsAdmin} registrazioni HKLM richiedono \"Riavvia come admin\"."
                    : string.Empty);
        }
    }

    /// <summary>
    /// ItemCheck fires before the change takes effect. Forcing NewValue to Unchecked stops any
    /// migrated row whose hive is not writable from being checked, while other rows are unaffected.
    /// </summary>
    private void lstTargets_ItemCheck(object? sender, ItemCheckEventArgs e)
    {
        if (lstTargets.Items[e.Index].Tag is CleanupTarget { Migrated: { } migratedEntry }
            && !PluginHives.CanWrite(migratedEntry.Hive))
        {
            e.NewValue = CheckState.Unchecked;
        }
    }

    /// <summary>
    /// Returns true at once if Rhino is not running. Retry checks again, and Cancel returns false.
    /// </summary>
    private bool EnsureRhinoClosed()
    {
        while (RhinoProcessChecker.IsRhinoRunning())
        {
            DialogResult result = MessageBox.Show(
                "Rhino è in esecuzione. Chiudilo prima di procedere.",
                "Rhino aperto",
                MessageBoxButtons.RetryCancel,
                MessageBoxIcon.Warning);
            if (result == DialogResult.Cancel)
            {
                return false;
            }
        }
        return true;
    }

    private async void btnStart_Click(object? sender, EventArgs e)
    {
        if (!EnsureRhinoClosed())
        {
            return;
        }
        // Start is disabled before the awaited run, so a second click cannot start a parallel
        // cleanup. A failed backup enables it again.
        btnStart.Enabled = false;
        await RunCleanupSequenceAsync();
    }

    /// <summary>
    /// Counts the checked rows, gathers backup requests, and writes one backup per hive. If any
    /// backup fails, it discards the backup folders already written and removes nothing. Otherwise
    /// it deletes the migrated entries per hive and then the other rows in list order.
    /// </summary>
    private async Task RunCleanupSequenceAsync()
    {
        var progress = new Progress<string>(line =>
        {
            // Example: a 100-character line shows its first 80 characters followed by an ellipsis.
            lblStatus.Text = line.Length > 80 ? line[..80] + "…" : line;
        });

        // Only checked rows carrying a CleanupTarget count, so placeholder rows are excluded.
        int total = 0;
        foreach (ListViewItem item in lstTargets.Items)
        {
            if (item.Checked && item.Tag is CleanupTarget)
            {
                total++;
            }
        }
        pbMain.Maximum = Math.Max(total, 1);
        pbMain.Value = 0;

        int removedPlugins = 0;
        int removedKeys = 0;

        // Backup registro e plugin prima di qualsiasi cancellazione.
        List<MigratedPluginEntry> migratedTargets = [];
        foreach (ListViewItem item in lstTargets.Items)
        {
            if (item.Checked && item.Tag is CleanupTarget { Migrated: { } entry })
            {
                migratedTargets.Add(entry);
            }
        }

        var keys = new List<BackupKey>();
        var files = new List<FileBackupRequest>();
        foreach (ListViewItem item in lstTargets.Items)
        {
            if (!item.Checked || item.Tag is not CleanupTarget target)
            {
                continue;
            }

            switch (target.Type)
            {
                case CleanupTarget.TargetType.Folder:
                    files.Add(new FileBackupRequest(target.Value, BackupFileReason.PluginFolder));
                    break;
                // The backup path for a Yak package is the install's packages folder combined with
                // the package id.
                case CleanupTarget.TargetType.YakPackage:
                    if (target.Rhino is not null)
                    {
                        files.Add(new FileBackupRequest(
                            Path.Combine(target.Rhino.PackagesFolder, target.Value),
                            BackupFileReason.YakPackage));
                    }
                    break;
                case CleanupTarget.TargetType.RegistryKey:
                    keys.Add(BackupKey.FromHkcuPath(target.Value, "Norviren plug-in key"));
                    break;
                // The root key (license and settings) is saved too, when there is one.
                case CleanupTarget.TargetType.RegistryRoot when PluginHives.KeyExists(PluginHive.CurrentUser, target.Value):
                    keys.Add(BackupKey.FromHkcuPath(target.Value, "Norviren.net root key"));
                    break;
            }
        }

        // Groups the checked migrated entries by hive; each group gets its own backup folder and
        // log.
        Dictionary<PluginHive, List<MigratedPluginEntry>> backupGroups =
            migratedTargets.GroupBy(m => m.Hive).ToDictionary(g => g.Key, g => g.ToList());

        // Chiavi e file selezionati finiscono nel backup di profilo, anche senza
        // plugin migrati in HKCU.
        if (keys.Count > 0 || files.Count > 0)
        {
            // TryAdd creates the profile group only if none exists, so profile migrated entries
            // already grouped are kept.
            backupGroups.TryAdd(PluginHive.CurrentUser, []);
        }

        // Un backup per hive, in una cartella dedicata. Quello di profilo include anche
        // le chiavi e i file selezionati.
        var backupFolders = new List<(List<MigratedPluginEntry> Entries, string Folder, FileLog Log)>();
        string? backupFailure = null;
        // Processed in PluginHive order. Machine backups log to FileLog.MachineFolder and never
        // include the selected keys and files, which go only into the profile backup.
        foreach (var (hive, entries) in backupGroups.OrderBy(g => g.Key))
        {
            bool machine = hive == PluginHive.LocalMachine;
            FileLog backupLog = FileLog.Create(machine ? "r9-machine" : "r9-profile", progress,
                machine ? FileLog.MachineFolder : null);

            List<BackupKey> backupKeys = entries.Select(BackupKey.From).ToList();
            if (!machine)
            {
                backupKeys.AddRange(keys);
            }

            // A null folder is treated as failure. The loop stops, leaving the remaining hives
            // without a backup.
            string? folder = RegistryBackup.Create(
                backupKeys, backupLog, files: machine ? null : files);
            if (folder is null)
            {
                backupFailure = $"{PluginHives.ShortName(hive)} — {backupLog.FilePath}";
                break;
            }
            backupFolders.Add((entries, folder, backupLog));
        }

        // Deletes the backup folders written before the failure; errors during that removal are
        // ignored. The user is told that nothing was removed, and Start is enabled again.
        if (backupFailure is not null)
        {
            foreach (var (_, folder, _) in backupFolders)
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch
                {
                    // Folder removal failure is acceptable.
                }
            }
            MessageBox.Show("Backup non riuscito: nessun elemento è stato rimosso.\nDettagli: " + backupFailure,
                "Norviren.net Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            lblStatus.Text = "Backup non riuscito: nessun elemento rimosso.";
            btnStart.Enabled = true;
            return;
        }

        // Plugin migrati prima, ciascun gruppo con il log del proprio backup.
        foreach (var (entries, _, log) in backupFolders)
        {
            // Migrated entries are deleted per hive using that backup's log, and the returned
            // count is added to removedKeys.
            removedKeys += MigratedPluginCleaner.Delete(entries, log);
        }
        // Example: one folder shows its path, while two show a count text and put both paths in
        // the status tooltip.
        string? backupFolder = backupFolders.Count switch
        {
            0 => null,
            1 => backupFolders[0].Folder,
            _ => $"{backupFolders.Count} cartelle (HKCU + HKLM)",
        };
        if (backupFolders.Count > 1)
        {
            tipMain.SetToolTip(lblStatus, string.Join("\n", backupFolders.Select(b => b.Folder)));
        }

        if (migratedTargets.Count > 0)
        {
            // Advances the bar by the migrated count at once, capped at the maximum.
            pbMain.Value = Math.Min(migratedTargets.Count, pbMain.Maximum);
        }

        foreach (ListViewItem item in lstTargets.Items)
        {
            if (!item.Checked || item.Tag is not CleanupTarget target)
            {
                continue;
            }

            switch (target.Type)
            {
                case CleanupTarget.TargetType.MigratedPlugin:
                    continue;
                case CleanupTarget.TargetType.YakPackage:
                    if (target.Rhino is not null
                        && await YakUninstaller.UninstallAsync(target.Value, target.Rhino, progress))
                    {
                        // A Yak package counts only when uninstall reports success. Folders and
                        // keys count once their delete call returns.
                        removedPlugins++;
                    }
                    break;
                case CleanupTarget.TargetType.Folder:
                    FilesCleaner.DeleteFolder(target.Value, progress);
                    removedPlugins++;
                    break;
                case CleanupTarget.TargetType.RegistryKey:
                    RegistryCleaner.DeleteKey(target.Value, progress);
                    removedKeys++;
                    break;
                case CleanupTarget.TargetType.RegistryRoot:
                    RegistryCleaner.DeleteKey(target.Value, progress);
                    removedKeys++;
                    break;
            }

            pbMain.Value = Math.Min(pbMain.Value + 1, pbMain.Maximum);
        }

        pbMain.Value = pbMain.Maximum;
        // Progress<T> posts each line to this thread: the summary comes after the lines still queued.
        await Task.Yield();
        lblStatus.Text = $"Completato. Rimossi {removedPlugins} plugin, {removedKeys} chiavi di registro."
            + (backupFolder is null ? string.Empty : "\nBackup: " + backupFolder);

        // Start is hidden after a completed run, and Close gets the active style.
        btnStart.Visible = false;
        DesignStyle.StyleActiveButton(btnClose);
    }

    /// <summary>
    /// Opens a folder picker. When elevated and the machine backup root exists, it starts there;
    /// otherwise it starts at the default root.
    /// </summary>
    private async void btnRestore_Click(object? sender, EventArgs e)
    {
        using var picker = new FolderBrowserDialog
        {
            Description = "Seleziona la cartella di backup da ripristinare",
            UseDescriptionForTitle = true,
            // Da elevato il dialog si apre nel profilo dell'admin: punta alla radice
            // più rilevante per l'account elevato.
            InitialDirectory = (Elevation.IsElevated && Directory.Exists(RegistryBackup.MachineRoot))
                ? RegistryBackup.MachineRoot
                : RegistryBackup.DefaultRoot,
        };
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Risolve la cartella del backup a partire da quella selezionata.
        string? folder = RegistryRestore.ResolveFolder(picker.SelectedPath);
        BackupManifest? manifest = folder is null ? null : RegistryBackup.LoadManifest(folder);
        if (folder is null || manifest is null)
        {
            MessageBox.Show("Nessun manifest.json valido nella cartella selezionata.",
                "Norviren.net Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Keeps only entries with a non-null key. The preview lists at most 12 keys and 8 files.
        // Example: 15 keys show 12 lines plus a remainder line for 3.
        List<BackupKey> manifestKeys = [.. manifest.Entries.Select(en => en.Key).OfType<BackupKey>()];
        string preview = string.Join("\n", manifestKeys.Take(12).Select(k =>
            $"  • {k.Name} — {PluginHives.ShortName(k.Hive)} Rhino {k.Version}"
            + (PluginHives.CanWrite(k.Hive) ? string.Empty : " (non ripristinabile: richiede admin)")));
        List<BackupFile> manifestFiles = manifest.Files;
        string filePreview = string.Join("\n", manifestFiles.Take(8).Select(f =>
            $"  • {FileLabel(f.Reason)} {Path.GetFileName(f.OriginalPath)} ({FormatSize(f.Bytes)})"));

        if (MessageBox.Show(
            $"Ripristinare {manifestKeys.Count} chiavi di registro"
            + (manifestFiles.Count > 0 ? $" e {manifestFiles.Count} cartelle/file plugin" : string.Empty)
            + " dal backup?\n\nCartella: " + folder + "\n"
            + $"Creato: {manifest.CreatedUtc.ToLocalTime():g} da {manifest.UserName} su {manifest.MachineName}\n\n"
            + preview + (manifestKeys.Count > 12
                ? $"\n  … e altre {manifestKeys.Count - 12}" : string.Empty)
            + (manifestFiles.Count > 0 ? "\n" + filePreview : string.Empty)
            + (manifestFiles.Count > 8 ? $"\n  … e altri {manifestFiles.Count - 8}" : string.Empty)
            + "\n\nLe chiavi attuali con lo stesso nome vengono salvate prima della sostituzione."
            + (manifestFiles.Count > 0 ? "\nCartelle e file già presenti non vengono sovrascritti." : string.Empty),
            "Norviren.net Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
        {
            return;
        }

        // Rhino is checked only after the user confirms, so the prompt appears only for a restore
        // that will run.
        if (!EnsureRhinoClosed())
        {
            return;
        }

        var progress = new Progress<string>(line =>
            lblStatus.Text = line.Length > 80 ? line[..80] + "…" : line);
        // The log goes to the machine folder when any key to restore is in the machine hive.
        bool hasMachineKeys = manifestKeys.Any(k => k.Hive == PluginHive.LocalMachine);
        FileLog log = FileLog.Create("r9-restore", progress,
            hasMachineKeys ? FileLog.MachineFolder : null);
        // Restore returns its counts synchronously.
        RegistryRestoreResult result = RegistryRestore.Restore(folder, log);
        // Progress<T> posts each line to this thread: the result comes after the lines still queued.
        await Task.Yield();
        // A non-null SkippedReason means nothing was restored, and only that reason is shown.
        lblStatus.Text = result.SkippedReason is not null
            ? "Ripristino non eseguito: " + result.SkippedReason + "."
            : $"Ripristino: {result.Restored} chiavi, {result.FilesRestored} cartelle/file ripristinati"
              + (result.FilesSkipped > 0 ? $" ({result.FilesSkipped} già presenti)" : string.Empty)
              + $", {result.Failed} errori.";
        // Any result that is not Success adds a warning that points to the log file.
        if (!result.Success)
        {
            MessageBox.Show("Ripristino incompleto. Dettagli: " + log.FilePath,
                "Norviren.net Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Etichetta breve del tipo di file di un backup, per l'anteprima del ripristino.
    private static string FileLabel(BackupFileReason reason) => reason switch
    {
        BackupFileReason.YakPackage => "[Yak]",
        BackupFileReason.PluginFolder => "[Plugin]",
        _ => "[rhp]",
    };

    /// <summary>
    /// Below 1 MiB it shows whole KB rounded down, with a minimum of 1. Example: 500 bytes gives 1
    /// KB, 5000 gives 4 KB, and 1572864 gives 1.5 MB.
    /// </summary>
    private static string FormatSize(long bytes)
        => bytes < 1024 * 1024 ? $"{Math.Max(1L, bytes / 1024)} KB" : $"{bytes / (1024.0 * 1024.0):0.#} MB";

    /// <summary>
    /// Closing the form ends the dialog; no cleanup state is saved.
    /// </summary>
    private void btnClose_Click(object? sender, EventArgs e)
    {
        Close();
    }
}
