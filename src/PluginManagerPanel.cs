/*
 * Shows the plugins of one scanned Rhino installation as a checkable list and removes the checked
 * ones. LoadAsync scans into _inventory. FillList rebuilds the rows from it in a fixed category
 * order and keeps existing checks. The two check handlers and IsRemovable stop protected rows from
 * staying ticked. RemoveSelectedAsync collects the checked tags, asks for confirmation, calls the
 * host's EnsureRhinoClosed, hands the selection to PluginRemover, then rescans and shows a
 * summary; SetBusy and UpdateRemoveButton keep the controls locked while a scan or removal runs.
 */
using System.ComponentModel;
using System.Windows.Forms;
using PridaRio.Engine;
using PridaRio.UI;

namespace PridaRio;

/// <summary>Gestione plugin: lista, filtri, selezione e rimozione in-app.</summary>
internal sealed class PluginManagerPanel : UserControl
{
    /// <summary>
    /// The list starts empty and the remove button disabled; nothing is scanned until the host
    /// calls LoadAsync.
    /// </summary>
    public PluginManagerPanel()
    {
        BuildLayout();
        ApplyTheme();
    }

    /// <summary>
    /// Result of the last successful scan; it is null before any scan or after a failed one.
    /// FillList and RemoveSelectedAsync return early while it is null, and the refresh button then
    /// does nothing.
    /// </summary>
    private PluginInventory? _inventory;

    private readonly CheckBox chkShowMcNeel = new();
    private readonly Button btnRefresh = new();
    private readonly Button btnSelectAll = new();
    private readonly Button btnNorviren = new();
    private readonly Button btnNone = new();
    private readonly ListView lstPlugins = new();
    private readonly ProgressBar pbPlugins = new();
    private readonly Label lblPlugins = new();
    private readonly Button btnRemove = new();
    private readonly Button btnRestore = new();

    /// <summary>Installazione Rhino dell'inventario caricato (null se non caricato).</summary>
    public RhinoInstallInfo? Rhino => _inventory?.Rhino;

    /// <summary>Chiamato dall'host; se restituisce false la rimozione viene annullata (Rhino non chiuso).</summary>
    public Func<bool> EnsureRhinoClosed { get; set; } = () => true;

    /// <summary>
    /// Raised by the restore button. The panel restores nothing itself and leaves that work to a
    /// subscriber.
    /// </summary>
    public event EventHandler? RestoreRequested;

    private void BuildLayout()
    {
        chkShowMcNeel.Text = "Mostra plugin McNeel";
        chkShowMcNeel.Location = new(8, 10);
        chkShowMcNeel.Size = new(170, 24);
        // Toggling the filter only rebuilds rows from the stored inventory; it does not rescan.
        chkShowMcNeel.CheckedChanged += (_, _) => FillList();

        btnRefresh.Text = "Aggiorna";
        btnRefresh.Location = new(204, 8);
        btnRefresh.Size = new(100, 28);
        // Rescans the installation that is already loaded. Before the first successful scan Rhino
        // is null, so the click does nothing.
        btnRefresh.Click += async (_, _) =>
        {
            if (Rhino != null)
                await LoadAsync(Rhino);
        };

        btnSelectAll.Text = "Seleziona tutto";
        btnSelectAll.Location = new(312, 8);
        btnSelectAll.Size = new(112, 28);
        btnSelectAll.Click += (_, _) => SetChecks(_ => true);

        btnNorviren.Text = "Solo Norviren";
        btnNorviren.Location = new(432, 8);
        btnNorviren.Size = new(112, 28);
        // The predicate sees only the category; SetChecks still leaves protected and HKLM rows
        // unchecked.
        btnNorviren.Click += (_, _) => SetChecks(c => c == PluginCategory.Norviren);

        btnNone.Text = "Nessuno";
        btnNone.Location = new(552, 8);
        btnNone.Size = new(96, 28);
        btnNone.Click += (_, _) => SetChecks(_ => false);

        // Lista, progresso e rimozione
        lstPlugins.Name = "lstPlugins";
        lblPlugins.Name = "lblPlugins";
        btnRemove.Name = "btnRemove";
        btnRestore.Name = "btnPanelRestore";

        lstPlugins.Location = new(8, 44);
        lstPlugins.Size = new(640, 240);
        lstPlugins.View = View.Details;
        lstPlugins.CheckBoxes = true;
        lstPlugins.FullRowSelect = true;
        lstPlugins.ShowItemToolTips = true;
        lstPlugins.ShowGroups = false;
        lstPlugins.BorderStyle = BorderStyle.None;
        lstPlugins.Columns.Add("Nome", 250);
        lstPlugins.Columns.Add("Produttore", 125);
        lstPlugins.Columns.Add("Tipo", 75);
        lstPlugins.Columns.Add("Origine", 95);
        lstPlugins.Columns.Add("Stato", 75);
        // ItemCheck vetoes a check on a protected row before it happens, and the ItemChecked
        // handler below undoes it afterwards where the veto is ignored.
        lstPlugins.ItemCheck += lstPlugins_ItemCheck;
        lstPlugins.ItemChecked += (_, e) =>
        {
            // Mono's ListView ignores the NewValue that ItemCheck sets: a protected row is unchecked again here.
            if (e.Item.Checked && !IsRemovable(e.Item.Tag))
                e.Item.Checked = false;
            // Runs on every check change, including those made in code by AddRow and SetChecks, so
            // the button state follows the list.
            UpdateRemoveButton();
        };

        pbPlugins.Location = new(8, 292);
        pbPlugins.Size = new(640, 8);
        pbPlugins.Style = ProgressBarStyle.Continuous;

        lblPlugins.Text = "Seleziona una versione e clicca Scansiona.";
        lblPlugins.Location = new(8, 306);
        lblPlugins.Size = new(640, 58);
        lblPlugins.TextAlign = System.Drawing.ContentAlignment.TopLeft;

        btnRemove.Text = "Rimuovi selezionati";
        btnRemove.Location = new(8, 368);
        btnRemove.Size = new(200, 30);
        // Stays disabled until something is checked; UpdateRemoveButton is the only place that
        // enables it.
        btnRemove.Enabled = false;
        btnRemove.Click += async (_, _) => await RemoveSelectedAsync();

        btnRestore.Text = "Ripristina…";
        btnRestore.Location = new(220, 368);
        btnRestore.Size = new(200, 30);
        btnRestore.Click += (_, _) => RestoreRequested?.Invoke(this, EventArgs.Empty);

        Controls.AddRange(new Control[]
        {
            chkShowMcNeel, btnRefresh, btnSelectAll, btnNorviren, btnNone,
            lstPlugins, pbPlugins, lblPlugins, btnRemove, btnRestore
        });
    }

    private void ApplyTheme()
    {
        BackColor = DesignColors.Surface;
        DesignStyle.StyleCheckBox(chkShowMcNeel);
        chkShowMcNeel.BackColor = DesignColors.Surface;
        foreach (Button b in new[] { btnRefresh, btnSelectAll, btnNorviren, btnNone, btnRestore })
            DesignStyle.StyleDarkButton(b);
        DesignStyle.StyleActiveButton(btnRemove);
        lstPlugins.BackColor = DesignColors.SurfaceContainerLow;
        lstPlugins.ForeColor = DesignColors.OnSurfaceVariant;
        pbPlugins.BackColor = DesignColors.SurfaceContainerLow;
        pbPlugins.ForeColor = DesignColors.PrimaryFixed;
        DesignStyle.StyleBodyLabel(lblPlugins);
        lblPlugins.BackColor = DesignColors.Surface;
    }

    /// <summary>Scansiona i plugin dell'installazione Rhino scelta.</summary>
    public async Task LoadAsync(RhinoInstallInfo rhino)
    {
        // SetBusy disables the list and buttons while the scan is awaited, so checks cannot change
        // and no removal can start mid-scan; the finally block re-enables them even if the scan
        // throws.
        SetBusy(true, $"Scansione plugin Rhino {rhino.Version}…");
        try
        {
            _inventory = await PluginInventory.ScanAsync(rhino);
            FillList();
        }
        catch (Exception ex)
        {
            // A failed scan discards the previous inventory, so refresh and removal stop working
            // until a later LoadAsync succeeds.
            _inventory = null;
            lstPlugins.Items.Clear();
            lblPlugins.Text = "Errore durante la scansione: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void FillList()
    {
        if (_inventory is null) return;

        // Spunte attuali, per preservarle nei refresh.
        var checkedTags = new HashSet<object>(lstPlugins.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag!));
        // Checks are gathered before Items.Clear, because clearing the list would lose them.
        bool showMc = chkShowMcNeel.Checked;

        // Makes lstPlugins_ItemCheck skip its veto while rows are added; AddRow never checks a
        // protected row anyway.
        _filling = true;
        lstPlugins.BeginUpdate();
        try
        {
            lstPlugins.Items.Clear();
            // The fixed order puts Norviren first, then third parties, then McNeel, and within
            // each category packages come before standalone registrations.
            foreach (var category in new[] { PluginCategory.Norviren, PluginCategory.ThirdParty, PluginCategory.McNeel })
            {
                // With the McNeel checkbox off, only Norviren and third-party rows appear. The
                // totals in the label below still come from the full inventory.
                if (category == PluginCategory.McNeel && !showMc) continue;

                // Pacchetti Yak
                foreach (var pkg in _inventory.Packages.Where(p => p.Category == category))
                    AddRow(PackageRow(pkg), pkg, pkg.Removable, checkedTags);

                // Registrazioni isolate fuori da qualsiasi pacchetto
                foreach (var p in _inventory.StandalonePlugins.Where(p => p.Category == category)
                                                              .OrderBy(p => p.Hive).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                    AddRow(PluginRow(p), p, p.Removable, checkedTags);
            }
        }
        finally
        {
            lstPlugins.EndUpdate();
            _filling = false;
        }

        // Counts only the rows currently in the list, unlike the registration and package totals
        // that follow, which cover the whole inventory.
        int removable = lstPlugins.Items.Cast<ListViewItem>().Count(i => IsRemovable(i.Tag));
        int adminOnly = _inventory.StandalonePlugins.Count(p => p.NeedsAdmin);
        // For example, one third-party plugin marked Migrated and another marked Incompatible give
        // problems = 2 and the ", 2 migrati/incompatibili." suffix; McNeel plugins are never
        // counted.
        int problems = _inventory.Plugins.Count(p => p.Category != PluginCategory.McNeel &&
                                                     p.Status is PluginStatus.Migrated or PluginStatus.Incompatible);
        // The last line is added only when Elevation.HkcuIsLaunchingUser is false, warning that
        // only HKLM registrations can then be edited.
        lblPlugins.Text = $"Rhino {_inventory.Rhino.Version}: {_inventory.Plugins.Count} registrazioni, "
                        + $"{_inventory.Packages.Count} pacchetti Yak, {removable} elementi rimovibili"
                        + (problems > 0 ? $", {problems} migrati/incompatibili." : ".")
                        + (adminOnly > 0 ? $"\n{adminOnly} registrazioni per tutti gli utenti (HKLM): usa \"Riavvia come amministratore\" per rimuoverle." : string.Empty)
                        + (Elevation.HkcuIsLaunchingUser ? string.Empty : "\nAmministratore con un altro account: modificabili solo le registrazioni HKLM.");

        // Rebuilding can drop checks on items that are no longer in the inventory, so the button
        // state is recomputed.
        UpdateRemoveButton();
    }

    /// <summary>
    /// True only while FillList is adding rows.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Restores a check only when the new row is removable and some previously checked tag points
    /// at the same target according to SameTarget. The old tags come from an earlier scan, so
    /// matching goes through SameTarget and not through the set's own lookup.
    /// </summary>
    private void AddRow(ListViewItem item, object tag, bool removable, HashSet<object> checkedTags)
    {
        item.Tag = tag;
        if (!removable)
            item.ForeColor = DesignColors.SurfaceBright; // su sfondo scuro: meno contrasto
        else
            item.Checked = checkedTags.Any(t => SameTarget(t, tag));

        lstPlugins.Items.Add(item);
    }

    private static ListViewItem PackageRow(YakPackageItem pkg)
    {
        // When Authors is empty, falls back to the first non-empty vendor among the package's
        // plugins, and to an empty string if there is none.
        string author = pkg.Authors.Length > 0 ? pkg.Authors
            : pkg.Plugins.Select(p => p.Vendor).FirstOrDefault(v => v.Length > 0) ?? string.Empty;
        // Machine-wide packages show as protected, whether or not they were installed through Yak.
        string status = pkg.MachineWide ? "Protetto" : pkg.InstalledViaYak ? "Installato" : "Non in Yak";
        return new ListViewItem(new[]
        {
            $"[Yak] {pkg.Id} ({pkg.Plugins.Count} plugin)",
            author,
            CategoryText(pkg.Category),
            pkg.MachineWide ? "Yak (macchina)" : "Yak",
            status
        })
        {
            // The tooltip lists each plugin of the package with its status, one per line.
            ToolTipText = pkg.Plugins.Count == 0
                ? "Nessun plugin registrato per questo pacchetto."
                : string.Join(Environment.NewLine, pkg.Plugins.Select(p => $"{p.Name} — {StatusText(p)}"))
        };
    }

    /// <summary>
    /// Uses the GUID when the name is empty. For plugins that need admin rights, the status column
    /// shows that instead of the real status, which stays visible in the tooltip.
    /// </summary>
    private static ListViewItem PluginRow(PluginItem p) =>
        new(new[]
        {
            p.Name.Length > 0 ? p.Name : p.Guid,
            p.Vendor,
            CategoryText(p.Category),
            SourceText(p.Source) + (p.Hive == PluginHive.LocalMachine ? " (HKLM)" : string.Empty),
            p.NeedsAdmin ? "Richiede admin" : StatusText(p)
        })
        {
            // The doubled braces print literal braces around the GUID. The line with the
            // protection reason is added only when ProtectedReason returns one.
            ToolTipText = $"{{{p.Guid}}}{Environment.NewLine}{(p.FileName.Length > 0 ? p.FileName : "(nessun FileName)")}{Environment.NewLine}Stato: {StatusText(p)}"
                        + (ProtectedReason(p) is { } reason ? Environment.NewLine + "Non rimovibile: " + reason : string.Empty)
        };

    /// <summary>
    /// Checks run in order, so a McNeel plugin that is also in HKLM reports the McNeel reason. Only
    /// when no specific cause applies does it defer to PluginHives.CannotWriteReason, and a null
    /// result there leaves the tooltip without a reason line.
    /// </summary>
    private static string? ProtectedReason(PluginItem p)
    {
        if (p.Removable) return null;
        if (p.Category == PluginCategory.McNeel) return "plugin McNeel";
        if (p.Source == PluginSource.MachineYak) return "pacchetto Yak per tutti gli utenti";
        if (p.NeedsAdmin) return "registrazione per tutti gli utenti (HKLM) — riavvia come amministratore";
        return PluginHives.CannotWriteReason(p.Hive);
    }

    /// <summary>
    /// Cancels a check on a protected row by forcing NewValue back to Unchecked; unchecking is
    /// always allowed.
    /// </summary>
    private void lstPlugins_ItemCheck(object? sender, ItemCheckEventArgs e)
    {
        if (_filling)
            return;
        if (!IsRemovable(lstPlugins.Items[e.Index].Tag))
            e.NewValue = CheckState.Unchecked;
    }

    /// <summary>
    /// Sets every row explicitly, so rows that do not match are unchecked, not left as they were.
    /// HKLM plugins are never ticked in bulk and must be checked one by one.
    /// </summary>
    private void SetChecks(Func<PluginCategory, bool> predicate)
    {
        lstPlugins.BeginUpdate();
        foreach (ListViewItem item in lstPlugins.Items)
        {
            item.Checked = IsRemovable(item.Tag) && item.Tag is not PluginItem { Hive: PluginHive.LocalMachine }
                           && predicate(CategoryOf(item.Tag));
        }
        lstPlugins.EndUpdate();
        UpdateRemoveButton();
    }

    private void UpdateRemoveButton()
    {
        // Requires a checked row and no running operation; the progress bar's visibility serves as
        // the busy flag.
        btnRemove.Enabled = lstPlugins.CheckedItems.Count > 0 && !pbPlugins.Visible;
    }

    private async Task RemoveSelectedAsync()
    {
        if (_inventory is null) return;

        var plugins = new List<PluginItem>();
        var packages = new List<YakPackageItem>();
        // Rows only ever carry PluginItem or YakPackageItem tags, so each checked row lands in
        // exactly one of the two lists.
        foreach (ListViewItem item in lstPlugins.CheckedItems)
        {
            if (item.Tag is PluginItem p)
                plugins.Add(p);
            else if (item.Tag is YakPackageItem pkg)
                packages.Add(pkg);
        }
        if (plugins.Count + packages.Count == 0)
            return;

        // The confirmation comes before EnsureRhinoClosed, so declining the dialog asks nothing of
        // the host.
        if (!Confirm(plugins, packages))
            return;

        // Il comando Yak fallisce se Rhino è in esecuzione: prima chiudilo.
        if (!EnsureRhinoClosed())
            return;

        // Each log line is shown in the status label, cut to its first 160 characters plus an
        // ellipsis; a 200-character line, for example, shows 160. The Progress is created on the
        // UI thread, so its callback runs there.
        var progress = new Progress<string>(line =>
            lblPlugins.Text = line.Length > 160 ? line[..160] + "…" : line);
        var log = FileLog.Create("plugins", progress);

        SetBusy(true, "Rimozione in corso…");
        // The finally block re-enables the controls even if the removal throws; the code after it
        // runs only when RemoveAsync returns.
        PluginRemovalResult result;
        try
        {
            result = await PluginRemover.RemoveAsync(_inventory.Rhino, plugins, packages, log);
        }
        finally
        {
            SetBusy(false);
        }

        // When SkippedReason is set, only the "no changes" message is shown, without the counts or
        // the backup folder.
        string summary = result.SkippedReason is { } reason
            ? "Nessuna modifica: " + reason + "."
            : $"Rimosse {result.KeysDeleted} chiavi, disinstallati {result.PackagesUninstalled} pacchetti Yak."
              + (result.BackupFolder is not null ? $"\nBackup: {result.BackupFolder}" : string.Empty);

        // The rescan overwrites the label with its own counts, so the summary is written after it.
        await LoadAsync(_inventory.Rhino);
        lblPlugins.Text = summary;

        // The warning dialog appears only when the removal failed or some items were refused, and
        // it points to the log file for details.
        if (!result.Success || result.Refused.Count > 0)
        {
            MessageBox.Show(
                summary
                + (result.Refused.Count > 0 ? $"\n\nProtetti (non rimossi): {result.Refused.Count}" : string.Empty)
                + (result.Failed.Count > 0 ? "\nErrori: " + string.Join(", ", result.Failed) : string.Empty)
                + "\n\nDettagli: " + log.FilePath,
                "Norviren.net Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private bool Confirm(List<PluginItem> plugins, List<YakPackageItem> packages)
    {
        // Packages are listed before plugins, and only the first 12 names are shown; 15 items, for
        // example, give 12 bullets and "… e altri 3".
        var names = packages.Select(p => $"[Yak] {p.Id} ({p.Plugins.Count} plugin)")
                            .Concat(plugins.Select(p => p.Name)).ToList();
        string list = string.Join("\n", names.Take(12).Select(n => "  • " + n))
                    + (names.Count > 12 ? $"\n  … e altri {names.Count - 12}" : string.Empty);

        // The Yak note is added only if at least one selected package was installed through Yak.
        bool hasYak = packages.Any(p => p.InstalledViaYak);
        string extra = plugins.Any(p => p.Hive == PluginHive.LocalMachine)
            ? "\nLe registrazioni HKLM valgono per tutti gli utenti del computer."
            : string.Empty;

        // _inventory is not null here, because RemoveSelectedAsync returns early when it is null
        // before calling this method.
        return MessageBox.Show(
            $"Rimuovere {names.Count} elementi da Rhino {_inventory!.Rhino.Version}?\n\n{list}\n\n" +
            "Chiavi di registro e file dei plugin (.rhp) vengono salvati prima della rimozione e possono essere ripristinati.\n" +
            "Le impostazioni McNeel non vengono toccate." + extra +
            (hasYak ? "\n\nI pacchetti Yak vengono disinstallati con yak; la loro cartella viene salvata nel backup e rimessa al suo posto con \"Ripristina…\"." : string.Empty),
            "Norviren.net Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    private void SetBusy(bool busy, string? text = null)
    {
        // btnRemove is left out because UpdateRemoveButton decides its state from the progress bar
        // visibility set below.
        foreach (Control c in new Control[] { btnRefresh, btnSelectAll, btnNorviren, btnNone, btnRestore, chkShowMcNeel, lstPlugins })
            c.Enabled = !busy;
        pbPlugins.Visible = busy;
        pbPlugins.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // A null text keeps the current label, so a caller can write its own summary after the
        // operation ends.
        if (text is not null)
            lblPlugins.Text = text;
        UpdateRemoveButton();
    }

    /// <summary>
    /// Any other tag, including null, counts as not removable.
    /// </summary>
    private static bool IsRemovable(object? tag) => tag is PluginItem p ? p.Removable
                                                  : tag is YakPackageItem pkg && pkg.Removable;

    /// <summary>
    /// Tags of any other type fall back to PluginCategory.McNeel; in SetChecks, IsRemovable already
    /// rejects them.
    /// </summary>
    private static PluginCategory CategoryOf(object? tag) => tag is PluginItem p ? p.Category
                                                            : tag is YakPackageItem pkg ? pkg.Category
                                                            : PluginCategory.McNeel;

    /// <summary>Stesso bersaglio di rimozione (evita di perdere la spunta tra refresh).</summary>
    private static bool SameTarget(object a, object b) =>
        a is PluginItem pa && b is PluginItem pb
            ? pa.RegPath.Equals(pb.RegPath, StringComparison.OrdinalIgnoreCase) && pa.Hive == pb.Hive
        : a is YakPackageItem ya && b is YakPackageItem yb
            && ya.Id.Equals(yb.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every category other than McNeel and Norviren is shown as third party.
    /// </summary>
    private static string CategoryText(PluginCategory c) => c switch
    {
        PluginCategory.McNeel => "McNeel",
        PluginCategory.Norviren => "Norviren",
        _ => "Terze parti"
    };

    /// <summary>
    /// Sources not listed here are shown as "Altro".
    /// </summary>
    private static string SourceText(PluginSource s) => s switch
    {
        PluginSource.RhinoFolder => "Cartella Rhino",
        PluginSource.Yak => "Yak",
        PluginSource.MachineYak => "Yak (macchina)",
        PluginSource.AppDataPlugIns => "AppData Plug-ins",
        PluginSource.CommonFiles => "Common Files",
        PluginSource.NoFile => "—",
        _ => "Altro"
    };

    /// <summary>
    /// Migrated includes the source version, so a SourceVersion of 7 gives "Migrato da R7";
    /// statuses not listed here fall back to the enum name.
    /// </summary>
    private static string StatusText(PluginItem p) => p.Status switch
    {
        PluginStatus.Ok => "OK",
        PluginStatus.FileMissing => "File mancante",
        PluginStatus.Orphan => "Orfano",
        PluginStatus.Migrated => $"Migrato da R{p.SourceVersion}",
        PluginStatus.Incompatible => "Incompatibile R9",
        _ => p.Status.ToString()
    };
}
