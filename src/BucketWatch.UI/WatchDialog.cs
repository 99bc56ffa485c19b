/*
 * Lets the user add or edit one watch in a modal form: where files come from, which files are
 * taken, the local folder they are saved to, what happens to the source copy, and what runs after
 * each download. The constructor builds a two-column table of controls with one hidden panel per
 * source kind, then calls Populate, which loads the config into the controls. UpdateSourceUi and
 * UpdateProcessEnabled re-run on combo and checkbox changes to show, relabel or lock controls.
 * Save runs Collect, which checks the input and only then writes it into the same WatchConfig
 * object. Typed secrets go to separate properties rather than the config. TestAsync and
 * ConnectAsync try a connection, or sign in, without saving anything.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using BucketWatch.Core;
using BucketWatch.Core.Config;
using BucketWatch.Core.Engine;
using BucketWatch.Core.Licensing;
using BucketWatch.Core.OAuth;
using BucketWatch.Core.Sources;
using SOLMEVIO.Tools.WinFormsKit;

namespace BucketWatch.UI;

/// <summary>Adds or edits one watch: the source, where the files go, and
/// what runs after a download.</summary>
internal sealed class WatchDialog : Form
{
    /// <summary>
    /// The config being edited: the caller's own object when editing, so a successful Save changes
    /// it in place, or a fresh WatchConfig for a new watch.
    /// </summary>
    private readonly WatchConfig _w;
    /// <summary>
    /// True when no existing config was passed; together with _hasSecret it decides whether an
    /// empty secret box means "keep the saved one" or "missing".
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Whether a secret is already stored for this watch; it is passed in by the caller and never
    /// changed here.
    /// </summary>
    private readonly bool _hasSecret;

    // Source.
    private readonly TextBox _name;
    /// <summary>
    /// Its item index is cast straight to SourceKind, so the items must stay in the enum's order.
    /// </summary>
    private readonly ComboBox _source;
    /// <summary>
    /// All of these are created for every watch, but only the panel for the chosen kind is visible.
    /// </summary>
    private readonly TextBox _azureUrl, _sas, _bucket, _region, _keyId, _secretKey, _serviceUrl;
    private readonly TextBox _prefix, _pattern, _target;
    private readonly Label _patternLabel, _targetLabel; // depend on the source
    private const int LabelWidth = 190;                 // shared with the other panels: they line up
    /// <summary>
    /// Range 15 to 86400 seconds; Populate clamps the saved value to the same range.
    /// </summary>
    private readonly NumericUpDown _poll;
    private readonly CheckBox _subfolders;
    /// <summary>
    /// Both combos map their item index to an enum value, so the item order is part of the contract
    /// with StartFrom and SourceAction.
    /// </summary>
    private readonly ComboBox _startFrom, _after;
    private readonly TextBox _movePrefix;

    // SSH and the remaining sources (shown per kind).
    private readonly FlowLayoutPanel _azurePanel, _s3Panel, _sftpPanel, _davPanel, _cloudPanel;
    /// <summary>
    /// _hostKey holds the confirmed SSH fingerprint, and empty means not confirmed. _account holds
    /// the signed-in account name shown for the OAuth kinds.
    /// </summary>
    private string _hostKey = "", _account = "";
    /// <summary>
    /// True once a stored or new OAuth consent exists. Collect accepts this in place of a fresh
    /// sign-in.
    /// </summary>
    private bool _hasGrant;

    /// <summary>The new consent, if you signed in in this dialog; the caller
    /// saves it next to the watch.</summary>
    public OAuthGrant? Grant { get; private set; }
    /// <summary>
    /// Holds the SharePoint site and library rows so they can be hidden together for the OAuth
    /// kinds other than OneDrive.
    /// </summary>
    private readonly TableLayoutPanel _siteRows;
    private readonly TextBox _sftpHost, _sftpUser, _sftpSecret, _sftpPassphrase;
    private readonly TextBox _davUrl, _davUser, _davPassword;
    /// <summary>
    /// Bounded 1 to IPEndPoint.MaxPort (65535); Populate clamps the saved port to that range.
    /// </summary>
    private readonly NumericUpDown _sftpPort;
    private readonly TextBox _cloudSite, _cloudLibrary;
    /// <summary>
    /// _connectInfo shows the sign-in state and _sftpKeyInfo shows the confirmed fingerprint or
    /// "Not confirmed yet."
    /// </summary>
    private readonly Label _connectInfo, _sftpKeyInfo;
    private readonly TextBox _connectLink; // select + copy when the browser did not open

    // Process.
    private readonly CheckBox _procOn;
    /// <summary>
    /// Index 0 is a program and index 1 is a webhook, cast to ProcessKind both when loading and
    /// when saving.
    /// </summary>
    private readonly ComboBox _procKind;
    private readonly TextBox _command, _args, _workDir;
    private readonly TextBox _webhook;
    /// <summary>
    /// Time limit in seconds for the post-download step, 1 to 86400.
    /// </summary>
    private readonly NumericUpDown _timeout;
    /// <summary>
    /// Index cast to ProcessMode: per file, or per batch with the {files} placeholder.
    /// </summary>
    private readonly ComboBox _mode;
    private readonly CheckBox _wait;

    /// <summary>
    /// Shows the outcome of the connection test: a file count or an error.
    /// </summary>
    private readonly Label _testResult;
    private readonly Label _hint, _prefixLabel;

    /// <summary>The edited watch; Secret is the typed source secret (null = keep the saved one).</summary>
    public WatchConfig Result => _w;
    /// <summary>
    /// Set only by a successful Collect. Null means nothing was typed, so the caller keeps the
    /// stored secret; for Azure a leading question mark is already removed.
    /// </summary>
    public string? Secret { get; private set; }
    /// <summary>
    /// Taken from the webhook box whatever the source kind; null when the box is empty.
    /// </summary>
    public string? WebhookUrl { get; private set; }
    /// <summary>
    /// Set only for S3 when a key id was typed; otherwise null.
    /// </summary>
    public string? AccessKeyId { get; private set; }
    /// <summary>
    /// Set only for SFTP when a passphrase was typed; it is not trimmed, because spaces can be part
    /// of a passphrase.
    /// </summary>
    public string? Passphrase { get; private set; }

    /// <summary>
    /// Pass null to create a new watch. hasSecret tells whether the credential store already holds
    /// this watch's secret, which lets the secret boxes stay empty on edit.
    /// </summary>
    public WatchDialog(WatchConfig? existing, bool hasSecret)
    {
        // Controls that Populate and the handlers touch are created first, before any layout code
        // adds them.
        _source = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _pattern = new() { Width = 260, PlaceholderText = "only for file NAMES, e.g. *.csv;*.hl7  (empty = every file)" };
        _target = new() { Width = 360, PlaceholderText = "a folder on THIS PC, e.g. C:\\Incoming\\Dropbox" };
        _prefixLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 6, 6, 6) };
        _patternLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 6, 6, 6) };
        _targetLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 6, 6, 6) };
        _poll = new() { Minimum = 15, Maximum = 86400, Value = 60, Width = 80 };
        _subfolders = new() { Text = "Keep the folders below the prefix", AutoSize = true, Checked = true };
        _startFrom = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
        _after = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
        _movePrefix = new() { Width = 200, PlaceholderText = "done/" };
        _procOn = new() { Text = "Run a program or webhook after each download", AutoSize = true };
        _procKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _command = new() { Width = 360 };
        _args = new() { Width = 420, Height = 54, Multiline = true, AcceptsReturn = true, Text = "{file}" };
        _workDir = new() { Width = 360 };
        _webhook = new() { Width = 420, UseSystemPasswordChar = true, PlaceholderText = "https://... (kept encrypted)" };
        _timeout = new() { Minimum = 1, Maximum = 86400, Value = 300, Width = 80 };
        _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
        _wait = new() { Text = "Wait for it to finish (the exit code decides)", AutoSize = true, Checked = true };
        _azurePanel = new() { AutoSize = true, WrapContents = false, Margin = new(0) };
        _s3Panel = new() { AutoSize = true, WrapContents = false, Margin = new(0) };
        _sftpPanel = new() { AutoSize = true, WrapContents = false, Margin = new(0) };
        _davPanel = new() { AutoSize = true, WrapContents = false, Margin = new(0) };
        _cloudPanel = new() { AutoSize = true, WrapContents = false, Margin = new(0) };

        // _isNew and _hasSecret must be set before Populate, which uses them to choose the
        // placeholders.
        _isNew = existing is null;
        _hasSecret = hasSecret;

        // A new watch never has a stored consent, so _hasGrant stays false; for an existing one it
        // is true when TokenStore returns a grant.
        if (existing is not null)
            _hasGrant = TokenStore.TryLoad(existing.OAuthKey, out _) is not null;
        // From here on, _w is either the caller's object or a fresh default config.
        _w = existing ?? new WatchConfig();
        Text = _isNew ? "Add a watch" : "Edit watch";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ScreenFit.Init(this, new(700, 640), new(560, 360), ScreenFit.CursorTarget);

        // One item per SourceKind, in the order Enum.GetValues returns them. Kind casts the
        // selected index back, so this round-trips only while the enum values run 0, 1, 2 and so
        // on. Some kinds get a suffix in the displayed text only; their index and value are
        // unchanged.
        foreach (var kind in Enum.GetValues<SourceKind>())
            _source.Items.Add(kind switch
            {
                SourceKind.GoogleDrive => "Google Drive (not available)",
                SourceKind.Sftp or SourceKind.WebDav
                    or SourceKind.Dropbox => SourceKinds.Label(kind) + " (beta)",
                _ => SourceKinds.Label(kind),
            });
        // Index 0 pairs with StartFrom.Now and index 1 with EverythingAlready, matching the
        // mapping in Populate and Collect.
        _startFrom.Items.AddRange(new object[]
        {
            "Only files that arrive after this watch is saved",
            "Every file already there, too",
        });
        // The order Leave, Delete, Move must match the SourceAction values, because Populate and
        // Collect cast the index directly.
        _after.Items.AddRange(new object[]
        {
            "Leave the file at the source (nothing is changed there)",
            "Delete it at the source after a successful download",
            "Move it to another folder / prefix at the source after a successful download",
        });
        _procKind.Items.AddRange(new object[] { "Program or script", "Webhook (HTTP POST)" });
        _mode.Items.AddRange(new object[] { "Once for each file", "Once for each batch of files (use {files})" });

        // Main layout: a label column of fixed width LabelWidth and a control column that fills
        // the rest. Rows are added as needed. Controls fill cells left to right, so each row must
        // add exactly two cells or span both columns.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new(10), GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        panel.ColumnStyles.Add(new(SizeType.Absolute, LabelWidth)); panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Adds one label cell and one control cell, which together make one table row.
        void Row(string label, Control c)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 6, 6, 6) });
            c.Margin = new(0, 3, 0, 3);
            panel.Controls.Add(c);
        }
        // Adds a control that spans both columns, used for the source panels, headings and hints.
        void Wide(Control c)
        {
            panel.Controls.Add(c);
            panel.SetColumnSpan(c, 2);
            c.Margin = new(0, 6, 0, 3);
        }

        _name = new() { Width = 420 };

        Row("Name", _name);
        // The five source panels follow as full-width rows. Only one of them, or none, is visible
        // at a time.
        Row("Source", _source);

        // One panel per source kind; only the chosen one is shown.
        _azureUrl = new() { Width = 420, PlaceholderText = "https://account.blob.core.windows.net/container (or paste the whole SAS URL)" };
        _sas = new() { Width = 420, UseSystemPasswordChar = true, PlaceholderText = "SAS token (read + list)" };
        // Nested tables use the same LabelWidth, so their labels line up with the main table's
        // labels.
        var azure = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0) };
        azure.ColumnStyles.Add(new(SizeType.Absolute, LabelWidth)); azure.ColumnStyles.Add(new(SizeType.Percent, 100));
        AddRow(azure, "Container URL", _azureUrl);
        AddRow(azure, "SAS token", _sas);
        _azurePanel.Controls.Add(azure);

        _bucket = new() { Width = 260 };
        _region = new() { Width = 160, Text = "us-east-1" };
        _keyId = new() { Width = 260 };
        _secretKey = new() { Width = 420, UseSystemPasswordChar = true };
        _serviceUrl = new() { Width = 420, PlaceholderText = "only for S3-compatible storage (MinIO, Wasabi ...)" };
        var s3 = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0) };
        s3.ColumnStyles.Add(new(SizeType.Absolute, LabelWidth)); s3.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Group puts the bucket box, a "Region" label and the region box in one cell, so the
        // nested table still gets two cells per row.
        AddRow(s3, "Bucket", Group([_bucket, new Label { Text = "Region", AutoSize = true, Margin = new(10, 6, 4, 0) }, _region]));
        AddRow(s3, "Access key id", _keyId);
        AddRow(s3, "Secret access key", _secretKey);
        AddRow(s3, "Service URL", _serviceUrl);
        _s3Panel.Controls.Add(s3);

        // The Azure and S3 panels are added here; the SFTP, WebDAV and cloud panels follow after
        // they are built.
        Wide(_azurePanel); Wide(_s3Panel);

        // --- SSH ------------------------------------------------------------
        var sftp = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0) };
        sftp.ColumnStyles.Add(new(SizeType.Absolute, LabelWidth)); sftp.ColumnStyles.Add(new(SizeType.Percent, 100));
        _sftpHost = new() { Width = 260, PlaceholderText = "sftp.example.com" };
        // Port 22 is the default; the upper bound is the largest TCP port.
        _sftpPort = new() { Minimum = 1, Maximum = IPEndPoint.MaxPort, Value = 22, Width = 70 };
        _sftpUser = new() { Width = 200 };
        _sftpSecret = new() { Width = 420, UseSystemPasswordChar = true, PlaceholderText = "password, or a private key (load the key file)" };
        _sftpPassphrase = new() { Width = 260, UseSystemPasswordChar = true, PlaceholderText = "only if the private key has one" };
        _sftpKeyInfo = new() { AutoSize = true, MaximumSize = new(560, 0) };
        var checkKey = new Button { Text = "Check the server key", AutoSize = true };
        // The button is passed in so the method can disable it while the probe runs.
        checkKey.Click += async (_, _) => await CheckHostKeyAsync(checkKey);
        var loadKey = new Button { Text = "Load key file...", AutoSize = true };
        loadKey.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Private keys|*.pem;*.key;*.ppk;id_*|All files|*.*" };
            // The key file's contents, not its path, become the SFTP secret, so the key is stored
            // like a password.
            if (dialog.ShowDialog(this) == DialogResult.OK) _sftpSecret.Text = File.ReadAllText(dialog.FileName);
        };
        AddRow(sftp, "Server", Group([_sftpHost, new Label { Text = "Port", AutoSize = true, Margin = new(10, 6, 4, 0) }, _sftpPort]));
        AddRow(sftp, "User name", _sftpUser);
        AddRow(sftp, "Password / key", Group([_sftpSecret, loadKey]));
        AddRow(sftp, "Key passphrase", _sftpPassphrase);
        // The fingerprint confirmed here is the only way _hostKey gets set, apart from loading a
        // saved one.
        AddRow(sftp, "Server key", Group([checkKey, _sftpKeyInfo]));
        _sftpPanel.Controls.Add(sftp);

        // --- WebDAV ---------------------------------------------------------
        var dav = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0) };
        dav.ColumnStyles.Add(new(SizeType.Absolute, LabelWidth)); dav.ColumnStyles.Add(new(SizeType.Percent, 100));
        _davUrl = new() { Width = 420, PlaceholderText = "https://cloud.example.com/remote.php/dav/files/jo" };
        _davUser = new() { Width = 200 };
        _davPassword = new() { Width = 260, UseSystemPasswordChar = true };
        AddRow(dav, "WebDAV address", _davUrl);
        AddRow(dav, "User name", _davUser);
        AddRow(dav, "Password", _davPassword);
        _davPanel.Controls.Add(dav);

        // --- OneDrive / Google Drive -----------------------------------------
        var cloud = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0) };
        cloud.ColumnStyles.Add(new(SizeType.Absolute, LabelWidth)); cloud.ColumnStyles.Add(new(SizeType.Percent, 100));
        _cloudSite = new() { Width = 420, PlaceholderText = "empty = my OneDrive;  or https://contoso.sharepoint.com/sites/Team" };
        _cloudLibrary = new() { Width = 260, PlaceholderText = "Documents  (empty = the site's default library)" };
        // A nested table shown only for OneDrive; UpdateSourceUi hides it for the other OAuth
        // kinds.
        _siteRows = new() { ColumnCount = 2, AutoSize = true, Margin = new(0) };
        _siteRows.ColumnStyles.Add(new(SizeType.Absolute, LabelWidth)); _siteRows.ColumnStyles.Add(new(SizeType.Percent, 100));
        AddRow(_siteRows, "SharePoint site", _cloudSite);
        AddRow(_siteRows, "Library", _cloudLibrary);
        // A full-width row spanning both columns (a nested row needs it too,
        // or it lands in the label column).
        cloud.Controls.Add(_siteRows); cloud.SetColumnSpan(_siteRows, 2);
        // MaximumSize caps the width at 560, so long status messages wrap instead of widening the
        // form.
        _connectInfo = new() { AutoSize = true, MaximumSize = new(560, 0) };
        var connect = new Button { Text = "Connect...", AutoSize = true };
        // ConnectAsync disables this button while the browser sign-in is pending.
        connect.Click += async (_, _) => await ConnectAsync(connect);
        AddRow(cloud, "Account", Group([connect, _connectInfo]));
        // The sign-in link (shown while waiting): select + copy it.
        _connectLink = new() { Width = 420, ReadOnly = true, Visible = false };
        // An empty label keeps the link box in the control column.
        AddRow(cloud, "", _connectLink);
        _cloudPanel.Controls.Add(cloud);

        Wide(_sftpPanel); Wide(_davPanel); Wide(_cloudPanel);

        // --- Test -----------------------------------------------------------
        var test = new Button { Text = "Test the connection", AutoSize = true };
        // Test uses the current, unsaved values; see TestAsync.
        test.Click += async (_, _) => await TestAsync(test);
        _testResult = new() { AutoSize = true, MaximumSize = new(560, 0) };
        Wide(Group([test, _testResult]));

        // Per-source hint on its own full-width row (it follows the source panel).
        _hint = new() { AutoSize = true, MaximumSize = new(640, 0) };
        // UpdateSourceUi rewrites this text on every source change.
        Wide(_hint);

        _prefix = new() { Width = 260, PlaceholderText = "incoming/  (empty = everything)" };
        // Prefix, pattern and target are added cell by cell rather than with Row, because
        // UpdateSourceUi changes the text of their labels. Each label is still followed by exactly
        // one control, so the rows stay paired.
        panel.Controls.Add(_prefixLabel);
        _prefix.Margin = new(0, 3, 0, 3);
        panel.Controls.Add(_prefix);
        panel.Controls.Add(_patternLabel);
        _pattern.Margin = new(0, 3, 0, 3);
        panel.Controls.Add(_pattern);
        var browse = new Button { Text = "Browse...", AutoSize = true };
        browse.Click += (_, _) =>
        {
            // The dialog opens at the folder already typed, if any.
            using var dialog = new FolderBrowserDialog { SelectedPath = _target.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) _target.Text = dialog.SelectedPath;
        };
        panel.Controls.Add(_targetLabel);
        // The target box and its Browse button share the control cell through Group.
        panel.Controls.Add(Group([_target, browse]));
        Row("Check every (seconds)", _poll);
        Row("", _subfolders);
        Row("Start from", _startFrom);
        Row("After the download", _after);
        // Enabled only while "Move" is chosen in _after; see the handler on _after below.
        Row("Move to prefix", _movePrefix);

        // The form's own font, made bold, gives a section heading.
        Wide(new Label { Text = "After a download (Pro plan)", AutoSize = true, Font = new(Font, FontStyle.Bold) });
        Wide(_procOn);
        // The process controls below are enabled or disabled by UpdateProcessEnabled.
        Row("What to run", _procKind);
        var openProgram = new Button { Text = "Browse...", AutoSize = true };
        openProgram.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Programs and scripts|*.exe;*.bat;*.cmd;*.ps1|All files|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK) _command.Text = dialog.FileName;
        };
        Row("Program / script", Group([_command, openProgram]));
        Row("Arguments", _args);
        // The placeholder names listed here are shown to the user only; this dialog does not
        // expand them.
        var hint = new Label
        {
            Text = "One argument per line, passed to the program as separate arguments (never through a shell). " +
                   "Placeholders: {file} {name} {folder} {key} {watch}; per batch also {files} {count}.",
            AutoSize = true,
            MaximumSize = new(640, 0),
        };
        Wide(hint);
        Row("Working folder", _workDir);
        // Masked input; its value leaves the dialog through WebhookUrl, not through the config.
        Row("Webhook URL", _webhook);
        Row("Time limit (seconds)", _timeout);
        Row("How often", _mode);
        Wide(_wait);
        var waitHint = new Label
        {
            Text = "Exit code 0 = success: the file is marked done (and the bucket copy is deleted or moved if you chose that). " +
                   "Anything else keeps the file, tries again and alerts you.",
            AutoSize = true,
            MaximumSize = new(640, 0),
        };
        Wide(waitHint);

        // With RightToLeft flow the first control added, Cancel, sits at the far right and Save
        // sits to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new(8) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var ok = new Button { Text = "Save", AutoSize = true };
        // Save carries no DialogResult of its own, so the form stays open when Collect finds a
        // problem. Setting DialogResult to OK after validation closes the modal form.
        ok.Click += (_, _) => { if (Collect()) DialogResult = DialogResult.OK; };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        // Enter triggers Save and so goes through the same validation; Escape cancels.
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(panel);
        Controls.Add(buttons);

        // The handlers are attached before Populate, so the index changes made while loading also
        // run them.
        _source.SelectedIndexChanged += (_, _) => UpdateSourceUi();
        // Only the "Move" item (SourceAction.MoveToPrefix) enables the move prefix box.
        _after.SelectedIndexChanged += (_, _) => _movePrefix.Enabled = _after.SelectedIndex == (int)SourceAction.MoveToPrefix;
        _procOn.CheckedChanged += (_, _) => UpdateProcessEnabled();
        _procKind.SelectedIndexChanged += (_, _) => UpdateProcessEnabled();
        // Populate runs last, after every control exists.
        Populate(existing);
        ThemeManager.Attach(this);
    }

    /// <summary>
    /// Copies the config into the controls. The source index is set first, which already fires
    /// UpdateSourceUi with half-filled fields. The final calls to UpdateProcessEnabled and
    /// UpdateSourceUi therefore redo that work once everything is loaded.
    /// </summary>
    private void Populate(WatchConfig? existing)
    {
        // existing is null only for a new watch, and then _w is the fresh default config, so w is
        // always the object being edited.
        var w = existing ?? _w;
        _name.Text = w.Name;
        _source.SelectedIndex = (int)w.Source;

        // Connection.
        _sftpHost.Text = w.SftpHost;
        // Assigning a NumericUpDown value outside its Minimum and Maximum throws, so saved numbers
        // are clamped first. For example, a saved port 0 shows as 1.
        _sftpPort.Value = Math.Clamp(w.SftpPort, 1, IPEndPoint.MaxPort);
        _sftpUser.Text = w.SftpUser;
        _hostKey = w.SftpHostKey;
        _davUrl.Text = w.WebDavUrl;
        _davUser.Text = w.WebDavUser;
        _cloudSite.Text = w.CloudSite;
        _cloudLibrary.Text = w.CloudLibrary;
        _account = w.OAuthAccount;
        // Secrets are never loaded back into the boxes. When one is stored, the placeholder says
        // that an empty box keeps it.
        if (_hasSecret && !_isNew) _sftpSecret.PlaceholderText = _davPassword.PlaceholderText = "(saved: leave empty to keep it)";
        _azureUrl.Text = w.AzureContainerUrl;
        _bucket.Text = w.S3Bucket;
        _region.Text = w.S3Region;
        _serviceUrl.Text = w.S3ServiceUrl;
        // Both S3 boxes get the same placeholder, because the key id is stored with the secrets
        // too.
        _secretKey.PlaceholderText = _keyId.PlaceholderText = _hasSecret && !_isNew ? "(saved: leave empty to keep it)" : "access key / secret access key";
        if (_hasSecret && !_isNew) _sas.PlaceholderText = "(saved: leave empty to keep it)";
        _prefix.Text = w.Prefix;
        _pattern.Text = w.Pattern;
        _target.Text = w.TargetFolder;
        // Clamped to the _poll range: a saved 5 shows as 15, and a saved 100000 shows as 86400.
        _poll.Value = Math.Clamp(w.PollSeconds, 15, 86400);
        _subfolders.Checked = w.KeepSubfolders;
        // Any StartFrom value other than Now is shown as the "everything already there" item.
        _startFrom.SelectedIndex = w.StartFrom == StartFrom.Now ? (int)StartFrom.Now : (int)StartFrom.EverythingAlready;
        // The index equals the enum value. The items in _after must stay in the order Leave,
        // Delete, Move.
        _after.SelectedIndex = (int)w.AfterDownload;
        _movePrefix.Text = w.MoveToPrefix;

        // The process settings are loaded first. The plan check below may then switch the checkbox
        // off and lock it.
        _procOn.Checked = w.Process.Enabled;
        _procKind.SelectedIndex = (int)w.Process.Kind;
        _command.Text = w.Process.Command;
        _args.Text = string.Join(Environment.NewLine, w.Process.Arguments);
        _workDir.Text = w.Process.WorkingFolder;
        _timeout.Value = Math.Clamp(w.Process.TimeoutSeconds, 1, 86400);
        _mode.SelectedIndex = (int)w.Process.Mode;
        _wait.Checked = w.Process.Wait;
        // Without the plan, the checkbox is unchecked and disabled. Collect saves Enabled as
        // Checked && Enabled, so the step is stored as off while its other settings are kept.
        if (!PlanPolicy.CurrentProcessAllowed())
        {
            _procOn.Checked = false;
            _procOn.Enabled = false;
            _procOn.Text += "  (needs the Pro plan)";
        }

        UpdateProcessEnabled();
        UpdateSourceUi();
    }

    /// <summary>
    /// SelectedIndex is -1 before anything is selected; Math.Max turns that into 0, the first
    /// SourceKind, instead of an invalid cast.
    /// </summary>
    private SourceKind Kind => (SourceKind)Math.Max(0, _source.SelectedIndex);

    /// <summary>Only the selected source's options are shown: the dialog stops
    /// listing things that do not apply to what the user chose.</summary>
    private void UpdateSourceUi()
    {
        // Shows only the panel for the chosen kind; the hidden panels keep their text.
        _azurePanel.Visible = Kind == SourceKind.AzureBlob;
        _s3Panel.Visible = Kind == SourceKind.AmazonS3;
        _sftpPanel.Visible = Kind == SourceKind.Sftp;
        _davPanel.Visible = Kind == SourceKind.WebDav;
        _cloudPanel.Visible = SourceKinds.IsOAuth(Kind);
        // Site and library apply to OneDrive only, even though the cloud panel serves every OAuth
        // kind.
        _siteRows.Visible = Kind == SourceKind.OneDrive;
        var pathLike = SourceKinds.IsPathLike(Kind);
        // For OAuth kinds the label uses the first word of the kind's display label; for example,
        // a label "Abc Xyz" gives "Folder in Abc". Path-like kinds get "folder" wording, and the
        // rest get "prefix" wording.
        _prefixLabel.Text = SourceKinds.IsOAuth(Kind) ? "Folder in " + SourceKinds.Label(Kind).Split(' ')[0]
            : pathLike ? "Folder on the server" : "Prefix (folder in the bucket)";
        _patternLabel.Text = "Only these file names";
        _targetLabel.Text = "Save files to (folder on this PC)";
        _prefix.PlaceholderText = SourceKinds.IsOAuth(Kind) ? "folder to watch inside " + SourceKinds.Label(Kind).Split(' ')[0] + ", e.g. Reports  (empty = the whole drive)"
            : pathLike ? "incoming  (empty = everything)" : "incoming/  (empty = everything)";
        _subfolders.Text = pathLike ? "Keep the folders below the folder" : "Keep the folders below the prefix";

        // OneDrive / Drive are read-only here: deleting or moving the source copy is refused, so the controls are locked.
        var readOnly = SourceKinds.IsOAuth(Kind);
        // Forcing Leave here fires the _after handler, which disables the move prefix box. The
        // next lines then lock the combo.
        if (readOnly) _after.SelectedIndex = (int)SourceAction.Leave;
        _after.Enabled = !readOnly;
        // For other kinds the move box follows the combo, just as the _after handler does.
        _movePrefix.Enabled = !readOnly && _after.SelectedIndex == (int)SourceAction.MoveToPrefix;

        // Status is checked in order: provider not configured, then a known account name, then a
        // grant with no name, then not connected.
        if (SourceKinds.IsOAuth(Kind))
        {
            var provider = OAuthProviders.For(Kind);
            // IsConfigured is checked again in ConnectAsync, so a build without sign-in gives the
            // same message either way.
            _connectInfo.Text = !provider.IsConfigured
                ? SourceKinds.Label(Kind) + " sign-in is not available in this build of BucketWatch."
                : _account.Length > 0 ? "Connected as " + _account + "."
                : _hasGrant ? "Connected." : "Not connected yet. Press Connect.";
        }
        // Refreshed on every source change, so it also shows the fingerprint loaded by Populate.
        _sftpKeyInfo.Text = _hostKey.Length > 0 ? _hostKey + "  (confirmed)" : "Not confirmed yet.";
        // One hint per kind. The OAuth case is matched with a guard after the SFTP and WebDAV
        // cases, and the default text covers the Azure and S3 kinds.
        _hint.Text = Kind switch
        {
            SourceKind.Sftp => "Use an account that can only read the folder (it needs more only if you choose to delete or move files below). " +
                "The server's key is checked on every connection: if it ever changes, the watch stops and alerts you. " +
                "Password and key are stored encrypted and never shown again.",
            SourceKind.WebDav => "Use https and, where the service offers one (Nextcloud, ownCloud), an app password. " +
                "The password is stored encrypted and never shown again. Files are taken once they have stopped growing.",
            _ when SourceKinds.IsOAuth(Kind) => $"BucketWatch asks {SourceKinds.Label(Kind)} for read-only access and never changes anything there, " +
                $"so files are left where they are after the download. You can withdraw the access in your {SourceKinds.Label(Kind)} account at any time. " +
                "The sign-in is saved encrypted on this computer; it opens your browser, so do this on the computer BucketWatch runs on.",
            _ => "Give BucketWatch a read-only SAS token / IAM key (list and read). It only needs more if you choose to delete or move files below. Secrets are stored encrypted and never shown again.",
        };
    }

    /// <summary>Shows the key fingerprint and lets you confirm it, so an
    /// impostor server cannot quietly talk to the watch.</summary>
    private async Task CheckHostKeyAsync(Button button)
    {
        // The same trimmed host text is used for the probe and for the message.
        if (_sftpHost.Text.Trim().Length == 0) { _sftpKeyInfo.Text = "Enter the server first."; return; }
        // The button is disabled before the first await; finally re-enables it even on the early
        // return below.
        button.Enabled = false;
        _sftpKeyInfo.Text = "Connecting...";
        try
        {
            // No cancellation token is passed, so the wait lasts as long as ProbeHostKeyAsync
            // takes. A null fingerprint signals failure, with the reason in error.
            var (fingerprint, algorithm, error) = await SftpSource.ProbeHostKeyAsync(_sftpHost.Text.Trim(), (int)_sftpPort.Value, default);
            if (fingerprint is null) { _sftpKeyInfo.Text = "Could not reach the server: " + error; return; }
            // A warning is raised only when a fingerprint was confirmed before and the new one
            // differs. A first check is never "changed".
            var changed = _hostKey.Length > 0 && _hostKey != fingerprint;
            var summary = $"The server {_sftpHost.Text.Trim()} presents this {algorithm} key:\n\n{fingerprint}\n\n" +
                (changed ? "WARNING: it is DIFFERENT from the key you confirmed before:\n" + _hostKey + "\n\nOnly accept if you know the server was changed.\n\n" : "") +
                "Does it match the key your server administrator gave you? Only then choose Yes.";
            // Only Yes stores the fingerprint. With No, the earlier fingerprint, or none, stays in
            // place.
            if (MessageBox.Show(this, summary, "Confirm the server key", MessageBoxButtons.YesNo, changed ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes)
                _hostKey = fingerprint;
            _sftpKeyInfo.Text = _hostKey.Length > 0 ? _hostKey + "  (confirmed)" : "Not confirmed yet.";
        }
        finally { button.Enabled = true; }
    }

    /// <summary>Signs in to OneDrive / Google Drive in the browser and keeps
    /// the consent for Save.</summary>
    private async Task ConnectAsync(Button button)
    {
        // The kind is captured once, so the account lookup below matches the provider used for
        // sign-in even if the combo changes during the wait.
        var kind = Kind;
        var provider = OAuthProviders.For(kind);
        if (!provider.IsConfigured)
        {
            _connectInfo.Text = SourceKinds.Label(kind) + " sign-in is not available in this build of BucketWatch.";
            return;
        }
        // Disabled for the whole browser wait, up to five minutes; finally re-enables it.
        button.Enabled = false;
        _connectInfo.Text = "Waiting for you to sign in, in your browser...";
        try
        {
            // The client is disposed when the method ends, whether or not the sign-in succeeds.
            using var http = new HttpClient();
            // The showUrl callback must DELIVER the link and return WITHOUT blocking: this
            // runs for the whole 5-minute sign-in. The link is selectable for copying.
            var tokens = await OAuthFlow.AuthorizeAsync(
                provider,
                http,
                url => { _connectLink.Text = url; _connectLink.Visible = true; try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } return Task.CompletedTask; },
                TimeSpan.FromMinutes(5), default);
            // Without a refresh token the consent could not be reused later. The exception goes to
            // the general catch below and appears in _connectInfo.
            if (string.IsNullOrEmpty(tokens.RefreshToken))
                throw new InvalidOperationException(provider.Name + " did not let BucketWatch stay connected (no long-lived sign-in was issued). Press Connect again and accept every permission.");
            // The grant is built from the refresh token alone; Account is filled in by the lookup
            // below.
            var grant = new OAuthGrant { Provider = provider.Name, RefreshToken = tokens.RefreshToken };
            using var accountHttp = new HttpClient();
            // The new grant is used straight away, through OAuthTokenProvider, to ask the provider
            // for the account name.
            using var api = new ApiClient(accountHttp, new OAuthTokenProvider(provider, grant, accountHttp), provider.Name);
            // OneDrive and Google Drive have their own lookups; every other OAuth kind uses the
            // Dropbox lookup.
            grant.Account = kind == SourceKind.OneDrive ? await OneDriveSource.AccountAsync(api, null, default)
                : kind == SourceKind.GoogleDrive ? await GoogleDriveSource.AccountAsync(api, null, default)
                : await DropboxSource.AccountAsync(api, null, default);
            // Grant is set only after the account lookup succeeds, so a failure leaves any earlier
            // Grant unchanged. The caller saves Grant after Save.
            Grant = grant;
            _account = grant.Account;
            _hasGrant = true;
            // When the provider returns an empty account name, the kind's label is shown instead.
            _connectInfo.Text = "Connected as " + (grant.Account.Length > 0 ? grant.Account : SourceKinds.Label(kind)) + ". Press Save to keep it.";
            _connectLink.Visible = false;
        }
        catch (OperationCanceledException)
        {
            // Shown when the five-minute limit passed to AuthorizeAsync runs out.
            _connectInfo.Text = "Nobody signed in within 5 minutes. Press Connect to try again.";
        }
        catch (Exception exception)
        {
            // Every other failure, including the missing refresh token, is shown through
            // WatchRunner.Describe.
            _connectInfo.Text = "Could not connect: " + WatchRunner.Describe(exception);
        }
        finally { button.Enabled = true; }
    }

    /// <summary>
    /// Keeps the process controls consistent with the checkbox, the plan lock and the
    /// program-or-webhook choice.
    /// </summary>
    private void UpdateProcessEnabled()
    {
        // A checkbox that is checked but disabled by the plan counts as off.
        var on = _procOn.Checked && _procOn.Enabled;
        var webhook = _procKind.SelectedIndex == (int)ProcessKind.Webhook;
        // Shared settings: kind, mode, timeout and wait.
        _procKind.Enabled = _mode.Enabled = _timeout.Enabled = _wait.Enabled = on;
        // For a program, the command, arguments and folder are enabled and the webhook box is
        // disabled. For a webhook it is the reverse; with the checkbox off, all are disabled.
        _command.Enabled = _args.Enabled = _workDir.Enabled = on && !webhook;
        _webhook.Enabled = on && webhook;
    }

    /// <summary>Copies the shown connection fields into the config.</summary>
    private void FillSource(WatchConfig c)
    {
        // Shared by Collect, which writes into _w, and TestAsync, which writes into a throwaway
        // config.
        var kind = Kind;
        c.Source = kind;
        // Only Azure keeps a container URL; a trailing slash is removed, so ".../container/" is
        // saved as ".../container".
        c.AzureContainerUrl = kind == SourceKind.AzureBlob ? _azureUrl.Text.Trim().TrimEnd('/') : "";
        // The S3, SFTP and WebDAV fields are copied whatever kind is chosen, so text left in
        // hidden panels is saved too.
        c.S3Bucket = _bucket.Text.Trim();
        c.S3Region = _region.Text.Trim();
        c.S3ServiceUrl = _serviceUrl.Text.Trim();
        c.SftpHost = _sftpHost.Text.Trim();
        c.SftpPort = (int)_sftpPort.Value;
        c.SftpUser = _sftpUser.Text.Trim();
        // The confirmed fingerprint, or empty if none was confirmed.
        c.SftpHostKey = _hostKey;
        c.WebDavUrl = _davUrl.Text.Trim();
        c.WebDavUser = _davUser.Text.Trim();
        // Site and library are kept for OneDrive only and cleared for every other kind.
        c.CloudSite = kind == SourceKind.OneDrive ? _cloudSite.Text.Trim() : "";
        c.CloudLibrary = kind == SourceKind.OneDrive ? _cloudLibrary.Text.Trim() : "";
        // The account name is kept only for OAuth kinds.
        c.OAuthAccount = SourceKinds.IsOAuth(kind) ? _account : "";
        c.Prefix = _prefix.Text.Trim();
    }

    /// <summary>
    /// Picks the secret box for the chosen kind and trims it. The OAuth kinds have no typed secret
    /// and yield "".
    /// </summary>
    private string TypedSecret() => (Kind switch
    {
        SourceKind.AzureBlob => _sas.Text,
        SourceKind.AmazonS3 => _secretKey.Text,
        SourceKind.Sftp => _sftpSecret.Text,
        SourceKind.WebDav => _davPassword.Text,
        _ => "",
    }).Trim();

    /// <summary>
    /// Validates in order and stops at the first problem, showing a warning and returning false.
    /// _w, and the Secret, AccessKeyId, Passphrase and WebhookUrl properties, are changed only
    /// after every check passes. Only the Azure branch writes to controls before then.
    /// </summary>
    private bool Collect()
    {
        // The warning shown for a failed check; the caller returns false right after it.
        void Problem(string text) => MessageBox.Show(this, text, "BucketWatch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // The name is required for every kind.
        if (_name.Text.Trim().Length == 0) { Problem("Give the watch a name."); return false; }
        // The download folder is required for EVERY source.
        if (_target.Text.Trim().Length == 0) { Problem("Choose \"Save files to (folder on this PC)\": the folder the downloaded files go into."); return false; }
        // The kind is read once, so every check and the save below use the same value.
        var kind = Kind;
        // A secret must be typed when the watch is new or nothing is stored. For an edit with a
        // stored secret, an empty box means "keep the saved one".
        var newSecret = _isNew || !_hasSecret;
        switch (kind)
        {
            // Each case checks only the fields its source needs.
            case SourceKind.AzureBlob:
                // Recover an accidentally pasted SAS URL into both parts.
                var rawContainer = _azureUrl.Text.Trim();
                // A container URL with a query string is treated as a pasted SAS URL and split.
                // Both boxes are rewritten, so the user sees the result and the checks below use
                // the split parts.
                if (rawContainer.Contains('?') && AzureBlobSource.TrySplitSasUrl(rawContainer, out var containerUrl, out var sasToken))
                {
                    _azureUrl.Text = containerUrl;
                    _sas.Text = sasToken;
                }
                // The URL must be absolute and use http or https; "account/container" without a
                // scheme fails here.
                if (!Uri.TryCreate(_azureUrl.Text.Trim(), UriKind.Absolute, out var azureUri) || azureUri.Scheme is not ("https" or "http"))
                { Problem("The container URL must look like https://account.blob.core.windows.net/container"); return false; }
                // The SAS token is required only when no saved secret can be used.
                if (_sas.Text.Trim().Length == 0 && newSecret)
                { Problem("Enter the SAS token."); return false; }
                break;
            case SourceKind.AmazonS3:
                // The bucket is always required. The key id is required only when a new secret is
                // needed, because it is stored with the secrets.
                if (_bucket.Text.Trim().Length == 0 || (_keyId.Text.Trim().Length == 0 && newSecret))
                { Problem("Enter the bucket name and the access key id."); return false; }
                if (_secretKey.Text.Trim().Length == 0 && newSecret)
                { Problem("Enter the secret access key."); return false; }
                break;
            case SourceKind.Sftp:
                // Host and user are required even when a secret is stored, since they live in the
                // config.
                if (_sftpHost.Text.Trim().Length == 0 || _sftpUser.Text.Trim().Length == 0)
                { Problem("Enter the SFTP server and the user name."); return false; }
                if (_sftpSecret.Text.Trim().Length == 0 && newSecret)
                { Problem("Enter the password, or load the private key."); return false; }
                // A confirmed host key is always required, even when editing; it is set only
                // through 'Check the server key'.
                if (_hostKey.Length == 0)
                { Problem("Press 'Check the server key' and confirm the key, so BucketWatch can tell if the server is ever replaced by an impostor."); return false; }
                break;
            case SourceKind.WebDav:
                // The WebDAV address must be absolute http or https.
                if (!Uri.TryCreate(_davUrl.Text.Trim(), UriKind.Absolute, out var davUri) || davUri.Scheme is not ("https" or "http"))
                { Problem("The WebDAV address must look like https://server/path"); return false; }
                // A password is needed only when a user name is given, so an empty user means no
                // login.
                if (_davUser.Text.Trim().Length > 0 && _davPassword.Text.Length == 0 && newSecret)
                { Problem("Enter the password."); return false; }
                // Unencrypted transport of a login only when the user confirms it.
                if (davUri.Scheme == "http" && MessageBox.Show(this,
                        "This address uses plain http: the user name and password would travel unprotected. Use it anyway?",
                        "BucketWatch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return false;
                // When the user answers No to the http warning, Collect returns false without a
                // further message and the dialog stays open.
                break;
            // Every other kind counts as OAuth here.
            default: // OneDrive / SharePoint / Google Drive: consent from the Connect button
                // A new sign-in from this dialog or an existing stored consent will do.
                if (Grant is null && !_hasGrant)
                { Problem("Press Connect and sign in to " + SourceKinds.Label(kind) + " first."); return false; }
                // The site field is optional and applies to OneDrive only; when filled, it must be
                // an absolute https URL.
                if (kind == SourceKind.OneDrive && _cloudSite.Text.Trim().Length > 0
                    && (!Uri.TryCreate(_cloudSite.Text.Trim(), UriKind.Absolute, out var siteUri) || siteUri.Scheme != Uri.UriSchemeHttps))
                { Problem("The SharePoint site must look like https://contoso.sharepoint.com/sites/Team (or leave it empty for your own OneDrive)."); return false; }
                break;
        }
        // A folder a sync program owns must never be the download folder: the files
        // would be uploaded again and found again.
        if (SyncFolders.IsInsideSyncFolder(_target.Text, kind))
        {
            // The sync-folder name in the message is the first word of the kind's label.
            Problem("\"Save files to\" is inside your own " + SourceKinds.Label(kind).Split(' ')[0] +
                    " folder on this PC. Every downloaded file would be uploaded again and found again. Choose a folder outside it (for example C:\\Incoming).");
            return false;
        }
        // OAuth sources are exempt because AfterDownload is forced to Leave for them below.
        if (_after.SelectedIndex == (int)SourceAction.MoveToPrefix && !SourceKinds.IsOAuth(kind) && _movePrefix.Text.Trim().Length == 0)
        { Problem("Enter the prefix the files are moved to (for example done/)."); return false; }
        // A program step needs a command. A webhook step is not checked here, because an empty
        // webhook box gives a null WebhookUrl.
        if (_procOn.Checked && _procKind.SelectedIndex == (int)ProcessKind.Program && _command.Text.Trim().Length == 0)
        { Problem("Choose the program or script to run."); return false; }

        // From here on every value is written into _w, the caller's object when editing.
        _w.Name = _name.Text.Trim();
        // Writes the source kind, connection fields and prefix.
        FillSource(_w);
        _w.Pattern = _pattern.Text.Trim();
        _w.TargetFolder = _target.Text.Trim();
        _w.PollSeconds = (int)_poll.Value;
        _w.KeepSubfolders = _subfolders.Checked;
        // Same mapping as Populate: index 0 means Now, anything else means EverythingAlready.
        _w.StartFrom = _startFrom.SelectedIndex == (int)StartFrom.Now ? StartFrom.Now : StartFrom.EverythingAlready;
        // OAuth sources always save Leave, whatever the combo shows.
        _w.AfterDownload = SourceKinds.IsOAuth(kind) ? SourceAction.Leave : (SourceAction)_after.SelectedIndex;
        // Saved even when the move action is not chosen.
        _w.MoveToPrefix = _movePrefix.Text.Trim();

        // A plan-locked checkbox always saves as off.
        _w.Process.Enabled = _procOn.Checked && _procOn.Enabled;
        // The index order of _procKind must match ProcessKind.
        _w.Process.Kind = (ProcessKind)_procKind.SelectedIndex;
        _w.Process.Command = _command.Text.Trim();
        // One argument per line, whether the line ends in CRLF or LF. Empty lines are dropped but
        // lines are not trimmed, so "{file}\r\n\r\n--x" becomes ["{file}", "--x"], and " a" keeps
        // its space.
        _w.Process.Arguments = _args.Text.Split(["\r\n", "\n"], StringSplitOptions.None).Where(a => a.Length > 0).ToList();
        _w.Process.WorkingFolder = _workDir.Text.Trim();
        _w.Process.TimeoutSeconds = (int)_timeout.Value;
        _w.Process.Mode = (ProcessMode)_mode.SelectedIndex;
        _w.Process.Wait = _wait.Checked;

        // Read after the Azure split above, so it is the token part rather than the pasted URL.
        var typed = TypedSecret();
        // An empty box gives null, which keeps the stored secret. For Azure a leading question
        // mark is removed, so "?abc" is stored as "abc".
        Secret = typed.Length > 0 ? kind == SourceKind.AzureBlob ? typed.TrimStart('?') : typed : null;
        // The key id is returned separately, because the caller stores it as a secret rather than
        // in the config.
        AccessKeyId = kind == SourceKind.AmazonS3 && _keyId.Text.Trim() is { Length: > 0 } id ? id : null;
        Passphrase = kind == SourceKind.Sftp && _sftpPassphrase.Text.Length > 0 ? _sftpPassphrase.Text : null;
        // Returned for any kind whenever the box has text.
        WebhookUrl = _webhook.Text.Trim() is { Length: > 0 } url ? url : null;

        // The caller then closes the form with OK, see the Save handler, and saves the returned
        // values.
        return true;
    }

    /// <summary>Connects with what is typed now (or with the saved secrets when
    /// nothing new was entered) and counts what is visible.</summary>
    private async Task TestAsync(Button button)
    {
        // Builds a separate config carrying the same Id. _w and the dialog's result properties
        // stay unchanged, so testing never saves anything.
        var kind = Kind;
        var c = new WatchConfig { Id = _w.Id };
        FillSource(c);
        // When the box is empty, the secret may come from the store below.
        var typed = TypedSecret();
        // FillSource kept the URL only for Azure, so a query string there means a pasted SAS URL.
        // Unlike Collect, this split does not rewrite the text boxes.
        if (kind == SourceKind.AzureBlob && c.AzureContainerUrl.Contains('?') && AzureBlobSource.TrySplitSasUrl(_azureUrl.Text.Trim(), out var containerUrl, out var sasToken))
        {
            c.AzureContainerUrl = containerUrl;
            typed = sasToken;
        }
        // The stored secret is used only when nothing is typed and the kind needs one. OAuth kinds
        // and WebDAV without a user name need none.
        if (typed.Length == 0 && !SourceKinds.IsOAuth(kind) && !(kind == SourceKind.WebDav && c.WebDavUser.Length == 0))
        {
            // Looked up only when the caller said a secret exists; otherwise saved is null and the
            // test stops with a message.
            var saved = _hasSecret ? CredentialStore.TryGet(_w.SecretKey, out _) : null;
            if (saved is null) { _testResult.Text = "Enter the password / SAS token / secret key first."; return; }
            typed = saved;
        }
        // Each of the key id and passphrase comes from its box if filled, otherwise from the store
        // when a secret exists, otherwise null.
        var keyId = _keyId.Text.Trim().Length > 0 ? _keyId.Text.Trim() : _hasSecret ? CredentialStore.TryGet(_w.KeyIdKey, out _) : null;
        var passphrase = _sftpPassphrase.Text.Length > 0 ? _sftpPassphrase.Text : _hasSecret ? CredentialStore.TryGet(_w.PassphraseKey, out _) : null;
        // A grant from this dialog takes precedence over the stored one, so a new sign-in can be
        // tested before Save.
        var testGrant = Grant ?? (_hasGrant ? TokenStore.TryLoad(_w.OAuthKey, out _) : null);
        // SFTP cannot be tested until a fingerprint has been confirmed.
        if (kind == SourceKind.Sftp && c.SftpHostKey.Length == 0) { _testResult.Text = "Press 'Check the server key' first."; return; }

        // SourceFactory returns null with a reason when the config and secrets are not enough; the
        // reason, or "Incomplete.", is shown.
        var source = SourceFactory.Create(c, new SourceSecrets(typed, keyId, passphrase, testGrant), out var why);
        if (source is null) { _testResult.Text = why ?? "Incomplete."; return; }
        // The button is disabled only once a source exists; finally re-enables it and disposes the
        // source.
        button.Enabled = false;
        _testResult.Text = "Connecting...";
        try
        {
            // The whole listing is limited to 60 seconds. Running out of time ends up in the catch
            // below as a cancellation error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Counting stops at 200: 350 matching files show "200 or more", while 12 files show
            // "12".
            var count = 0;
            // EffectivePrefix, not the raw prefix, decides what the test lists.
            await foreach (var _ in source.ListAsync(c.EffectivePrefix, cts.Token))
                if (++count >= 200) break;
            // The empty-result message says "folder" or "prefix", matching the source kind.
            _testResult.Text = count == 0
                ? "Connected. No files match this " + (SourceKinds.IsPathLike(kind) ? "folder" : "prefix") + " yet."
                : "Connected. " + (count >= 200 ? "200 or more" : count.ToString()) + " file(s) found.";
            // A source may add a note about its listing.
            if (source.ListingNote is { } note) _testResult.Text += " " + note;
        }
        catch (Exception exception)
        {
            // Errors are shown the same way as in ConnectAsync.
            _testResult.Text = "Could not connect: " + WatchRunner.Describe(exception);
        }
        finally
        {
            (source as IDisposable)?.Dispose();
            // Runs after the source is disposed, even when listing failed or timed out.
            button.Enabled = true;
        }
    }

    /// <summary>Several related controls on one row (for example the SSH
    /// port next to the host).</summary>
    internal static Control Group(params Control[] cs)
    {
        // Lays the controls out in one unwrapped, auto-sized line, so they fill a single table
        // cell.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0) };
        // Controls are added in argument order, left to right.
        foreach (var c in cs) row.Controls.Add(c);
        return row;
    }

    /// <summary>
    /// The same as the constructor's Row helper, but for any table, which lets the nested source
    /// tables build rows with matching margins.
    /// </summary>
    internal static void AddRow(TableLayoutPanel table, string label, Control c)
    {
        // This label margin matches Row, so nested labels align vertically with those in the main
        // table.
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 6, 6, 6) });
        c.Margin = new(0, 3, 0, 3);
        // Label first, control second, which makes exactly one two-cell row in a two-column table.
        table.Controls.Add(c);
    }
}
