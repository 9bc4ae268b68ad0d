namespace PridaRio;

partial class frmCleaner
{
    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.lblHeader = new System.Windows.Forms.Label();
        this.lblDesc = new System.Windows.Forms.Label();
        this.lblVersionHdr = new System.Windows.Forms.Label();
        this.cmbRhinoVersion = new System.Windows.Forms.ComboBox();
        this.btnScan = new System.Windows.Forms.Button();
        this.btnElevate = new System.Windows.Forms.Button();
        this.lblAdmin = new System.Windows.Forms.Label();
        this.tipMain = new System.Windows.Forms.ToolTip();
        this.tabMain = new System.Windows.Forms.TabControl();
        this.tabCleaner = new System.Windows.Forms.TabPage();
        this.tabPlugins = new System.Windows.Forms.TabPage();
        this.pluginPanel = new PluginManagerPanel();
        this.lblTargetsHdr = new System.Windows.Forms.Label();
        this.lstTargets = new System.Windows.Forms.ListView();
        this.pbMain = new System.Windows.Forms.ProgressBar();
        this.lblStatus = new System.Windows.Forms.Label();
        this.btnStart = new System.Windows.Forms.Button();
        this.btnRestore = new System.Windows.Forms.Button();
        this.btnClose = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // lblHeader
        // 
        this.lblHeader.Text = "Norviren.net Cleaner";
        this.lblHeader.Location = new System.Drawing.Point(0, 0);
        this.lblHeader.Size = new System.Drawing.Size(680, 40);
        this.lblHeader.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.lblHeader.Font = new System.Drawing.Font("Inter", 13F, System.Drawing.FontStyle.Bold);
        // 
        // lblVersionHdr
        // 
        this.lblVersionHdr.Text = "Versione Rhino:";
        this.lblVersionHdr.Location = new System.Drawing.Point(16, 52);
        this.lblVersionHdr.Size = new System.Drawing.Size(100, 24);
        this.lblVersionHdr.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // cmbRhinoVersion
        // 
        this.cmbRhinoVersion.Location = new System.Drawing.Point(120, 52);
        this.cmbRhinoVersion.Size = new System.Drawing.Size(240, 24);
        this.cmbRhinoVersion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cmbRhinoVersion.SelectedIndexChanged += new System.EventHandler(this.cmbRhinoVersion_SelectedIndexChanged);
        // 
        // btnScan
        // 
        this.btnScan.Text = "Scansiona";
        this.btnScan.Location = new System.Drawing.Point(372, 50);
        this.btnScan.Size = new System.Drawing.Size(132, 28);
        this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
        // 
        // btnElevate
        // 
        this.btnElevate.Name = "btnElevate";
        this.btnElevate.Text = "Riavvia come admin";
        this.btnElevate.Location = new System.Drawing.Point(516, 50);
        this.btnElevate.Size = new System.Drawing.Size(156, 28);
        this.btnElevate.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
        this.btnElevate.Click += new System.EventHandler(this.btnElevate_Click);
        // 
        // lblAdmin
        // 
        this.lblAdmin.Name = "lblAdmin";
        this.lblAdmin.Location = new System.Drawing.Point(516, 50);
        this.lblAdmin.Size = new System.Drawing.Size(156, 28);
        this.lblAdmin.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        this.lblAdmin.Visible = false;
        // 
        // tabMain
        // 
        this.tabMain.Location = new System.Drawing.Point(8, 88);
        this.tabMain.Size = new System.Drawing.Size(664, 428);
        this.tabMain.SelectedIndexChanged += new System.EventHandler(this.tabMain_SelectedIndexChanged);
        this.tabMain.TabPages.AddRange(new System.Windows.Forms.TabPage[]
        {
            this.tabCleaner,
            this.tabPlugins,
        });
        // 
        // tabCleaner
        // 
        this.tabCleaner.Text = "Pulizia Norviren";
        // 
        // tabPlugins
        // 
        this.tabPlugins.Text = "Gestione plugin";
        this.tabPlugins.Controls.Add(this.pluginPanel);
        // 
        // pluginPanel
        // 
        this.pluginPanel.Dock = System.Windows.Forms.DockStyle.Fill;
        this.pluginPanel.RestoreRequested += new System.EventHandler(this.pluginPanel_RestoreRequested);
        // 
        // lblDesc
        // 
        this.lblDesc.Text = "Rimuove tutti i plugin Norviren.net dalla versione Rhino selezionata,\n" +
                            "i file fisici residui e le chiavi di registro HKCU (HKLM per Rhino 9, come amministratore).";
        this.lblDesc.Location = new System.Drawing.Point(8, 8);
        this.lblDesc.Size = new System.Drawing.Size(640, 36);
        this.lblDesc.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        // 
        // lblTargetsHdr
        // 
        this.lblTargetsHdr.Text = "ELEMENTI DA RIMUOVERE";
        this.lblTargetsHdr.Location = new System.Drawing.Point(8, 48);
        this.lblTargetsHdr.Size = new System.Drawing.Size(640, 20);
        // 
        // lstTargets
        // 
        this.lstTargets.Name = "lstTargets";
        this.lstTargets.Location = new System.Drawing.Point(8, 70);
        this.lstTargets.Size = new System.Drawing.Size(640, 232);
        this.lstTargets.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.lstTargets.CheckBoxes = true;
        this.lstTargets.ShowItemToolTips = true;
        this.lstTargets.View = System.Windows.Forms.View.Details;
        this.lstTargets.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
        this.lstTargets.FullRowSelect = true;
        this.lstTargets.Columns.Add(new System.Windows.Forms.ColumnHeader
        {
            Name = "colTarget",
            Width = 620,
        });
        this.lstTargets.ClientSizeChanged += new System.EventHandler(this.lstTargets_ClientSizeChanged);
        this.lstTargets.Font = new System.Drawing.Font("Consolas", 8.25F);
        this.lstTargets.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lstTargets_ItemCheck);
        // 
        // pbMain
        // 
        this.pbMain.Location = new System.Drawing.Point(8, 314);
        this.pbMain.Size = new System.Drawing.Size(640, 8);
        this.pbMain.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        this.pbMain.Value = 0;
        // 
        // lblStatus
        // 
        this.lblStatus.Name = "lblStatus";
        this.lblStatus.Text = "Pronto.";
        this.lblStatus.Location = new System.Drawing.Point(8, 328);
        this.lblStatus.Size = new System.Drawing.Size(640, 36);
        this.lblStatus.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        // 
        // btnStart
        // 
        this.btnStart.Name = "btnStart";
        this.btnStart.Text = "Rimuovi tutto";
        this.btnStart.Location = new System.Drawing.Point(8, 368);
        this.btnStart.Size = new System.Drawing.Size(200, 30);
        this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
        // 
        // btnRestore
        //
        this.btnRestore.Text = "Ripristina…";
        this.btnRestore.Location = new System.Drawing.Point(220, 368);
        this.btnRestore.Size = new System.Drawing.Size(200, 30);
        this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);

        // tabCleaner content
        this.tabCleaner.Controls.AddRange(new System.Windows.Forms.Control[]
        {
            this.lblDesc,
            this.lblTargetsHdr,
            this.lstTargets,
            this.pbMain,
            this.lblStatus,
            this.btnStart,
            this.btnRestore,
        });

        // 
        // btnClose
        // 
        this.btnClose.Text = "Chiudi";
        this.btnClose.Location = new System.Drawing.Point(472, 524);
        this.btnClose.Size = new System.Drawing.Size(200, 30);
        this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
        // 
        // frmCleaner
        //
        this.ClientSize = new System.Drawing.Size(680, 564);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Name = "frmCleaner";
        this.Text = "Norviren.net Cleaner";
        this.Load += new System.EventHandler(this.frmCleaner_Load);
        this.Controls.AddRange(new System.Windows.Forms.Control[]
        {
            this.lblHeader,
            this.lblVersionHdr,
            this.cmbRhinoVersion,
            this.btnScan,
            this.btnElevate,
            this.lblAdmin,
            this.tabMain,
            this.btnClose,
        });
        this.ResumeLayout(false);
    }

    private System.Windows.Forms.Label lblHeader;
    private System.Windows.Forms.Label lblDesc;
    private System.Windows.Forms.Label lblVersionHdr;
    private System.Windows.Forms.ComboBox cmbRhinoVersion;
    private System.Windows.Forms.Button btnScan;
    private System.Windows.Forms.Button btnElevate;
    private System.Windows.Forms.Label lblAdmin;
    private System.Windows.Forms.ToolTip tipMain;
    private System.Windows.Forms.TabControl tabMain;
    private System.Windows.Forms.TabPage tabCleaner;
    private System.Windows.Forms.TabPage tabPlugins;
    private PluginManagerPanel pluginPanel;
    private System.Windows.Forms.Label lblTargetsHdr;
    private System.Windows.Forms.ListView lstTargets;
    private System.Windows.Forms.ProgressBar pbMain;
    private System.Windows.Forms.Label lblStatus;
    private System.Windows.Forms.Button btnStart;
    private System.Windows.Forms.Button btnRestore;
    private System.Windows.Forms.Button btnClose;
}
