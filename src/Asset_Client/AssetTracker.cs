/*
 * Runs an asset-tracking client in one of several modes, chosen by the first command-line
 * argument. With no arguments it shows a setup window, with --service it runs as a Windows service
 * loop, and otherwise it installs, uninstalls, runs a network probe or does a single check-in.
 * Every mode hands the actual work to AssetRunner and shares one saved configuration through
 * LoadOrInitConfig and SaveConfig. The service thread repeats a cycle: check in, look for an
 * auto-update and stop if one was applied, then sleep for the configured interval. The setup form
 * gathers the API address, token, group and probe flag, and takes its texts from AssetI18n in the
 * selected language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorvaRo
{
    /// <summary>
    /// Hosts the periodic check-in under the service name "TorvaRo". The work runs on its own
    /// thread, so OnStart can return at once.
    /// </summary>
    public class AssetWindowsService : ServiceBase
    {
        private Thread _worker;
        /// <summary>
        /// OnStop sets this on the service control thread and the worker thread reads it, so
        /// volatile makes the loop see the change.
        /// </summary>
        private volatile bool _running;

        public AssetWindowsService()
        {
            this.ServiceName = "TorvaRo";
        }

        protected override void OnStart(string[] args)
        {
            _running = true;
            // A background thread does not keep the process alive once the service host ends.
            _worker = new Thread(Loop) { IsBackground = true };
            _worker.Start();
        }

        protected override void OnStop()
        {
            // This only clears the flag and does not wait for the thread. The sleep loop checks
            // the flag every second, but a RunOnce already in progress runs to its end first.
            _running = false;
        }

        private void Loop()
        {
            while (_running)
            {
                // The check-in and the update check each have their own try/catch. A failed
                // check-in is logged and the update check and sleep still happen, so no exception
                // ends the loop.
                try { AssetRunner.RunOnce(); }
                catch (Exception ex) { AssetRunner.Log("Erro no loop: " + ex.Message); }

                try
                {
                    // A true result means an update was applied. The loop clears the flag, asks
                    // the service to stop and exits; errors from Stop are ignored because the loop
                    // ends anyway.
                    if (AssetRunner.CheckAndApplyAutoUpdate())
                    {
                        _running = false;
                        try { Stop(); } catch { }
                        break;
                    }
                }
                catch (Exception ex) { AssetRunner.Log("Erro no loop de auto-update: " + ex.Message); }

                // The config is reloaded every cycle, so a changed interval_sec applies from the
                // next wait. With interval_sec 300 the loop sleeps up to 300 one-second steps, and
                // a stop ends the wait within about a second. With zero or a negative value it
                // skips the wait and checks in again immediately.
                var cfg = AssetRunner.LoadOrInitConfig();
                for (int i = 0; _running && i < cfg.interval_sec; i++)
                {
                    Thread.Sleep(1000);
                }
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the setup window.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm());
                return 0;
            }

            // The mode is only ever the first argument, compared case-insensitively. The --ui and
            // --quiet flags are found at any position.
            string mode = args[0].ToLowerInvariant();
            bool isUi = Array.Exists(args, a => a.Equals("--ui", StringComparison.OrdinalIgnoreCase));
            bool isQuiet = Array.Exists(args, a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));

            if (mode == "--service")
            {
                ServiceBase.Run(new AssetWindowsService());
                return 0;
            }

            if (mode == "--uninstall")
            {
                // The flag is false only when --quiet is given without --ui. For example,
                // "--uninstall --quiet" passes false, while "--uninstall --quiet --ui" passes
                // true. The result becomes the exit code.
                return AssetRunner.Uninstall(isUi || !isQuiet);
            }

            if (mode == "--install")
            {
                // Options that are not given arrive as empty strings, and Install receives them as
                // they are.
                string token = GetArgValue(args, "--token=");
                string group = GetArgValue(args, "--group=");
                string api = GetArgValue(args, "--api=");
                bool probe = Array.Exists(args, x => x.Equals("--probe", StringComparison.OrdinalIgnoreCase));
                return AssetRunner.Install(token, group, api, probe, isQuiet);
            }

            if (mode == "--probe")
            {
                // Runs only the network probe with the saved configuration, with no check-in.
                var cfgProbe = AssetRunner.LoadOrInitConfig();
                AssetRunner.RunNetworkProbe(cfgProbe);
                return 0;
            }

            // Default: one-shot check-in
            var cfg = AssetRunner.LoadOrInitConfig();
            // Any other first argument, including an unknown one, falls through to this single
            // check-in. Non-blank overrides are trimmed and saved first, so they remain for later
            // runs. Blank values leave the stored fields unchanged.
            string argToken = GetArgValue(args, "--token=");
            string argGroup = GetArgValue(args, "--group=");
            string argApi = GetArgValue(args, "--api=");
            bool changedArgs = false;
            if (!string.IsNullOrWhiteSpace(argToken)) { cfg.org_token = argToken.Trim(); changedArgs = true; }
            if (!string.IsNullOrWhiteSpace(argGroup)) { cfg.group_name = argGroup.Trim(); changedArgs = true; }
            if (!string.IsNullOrWhiteSpace(argApi)) { cfg.api_url = argApi.Trim(); changedArgs = true; }
            if (changedArgs) AssetRunner.SaveConfig(cfg);
            AssetRunner.RunOnce();
            Console.WriteLine("Check-in concluido. Log: " + AssetRunner.LogPath);
            return 0;
        }

        /// <summary>
        /// Returns the text after the first argument that starts with the prefix, compared
        /// case-insensitively, with surrounding double quotes removed. For example, --token="abc"
        /// gives abc. It returns "" when nothing matches, so an absent option looks the same as an
        /// empty one.
        /// </summary>
        private static string GetArgValue(string[] args, string prefix)
        {
            foreach (var arg in args)
            {
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(prefix.Length).Trim('\"');
            }
            return "";
        }

        public class SetupForm : Form
        {
            private TextBox txtApi;
            private TextBox txtToken;
            private TextBox txtGroup;
            private CheckBox chkProbe;
            private Label title;
            private Label sub;
            private Label lblApi, lblToken, lblGroup;
            private Label lblStatus;
            private Button btnInstall;
            private Button btnTest;
            private Button btnUninstall;
            private ComboBox cmbLang;
            /// <summary>
            /// Holds the translation key rather than the shown text, so ApplyLanguage can translate
            /// the status line again when the language changes.
            /// </summary>
            private string _statusKey;

            public SetupForm()
            {
                var cfg = AssetRunner.LoadOrInitConfig();
                _statusKey = File.Exists(AssetRunner.InstalledExePath) ? "status_installed" : "status_not_installed";

                try
                {
                    // If the icon cannot be extracted, the form keeps the default icon.
                    this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
                catch { }

                this.Size = new System.Drawing.Size(490, 345);
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.StartPosition = FormStartPosition.CenterScreen;
                this.BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
                this.ForeColor = System.Drawing.Color.White;

                title = new Label() { Font = new System.Drawing.Font("Segoe UI", 13, System.Drawing.FontStyle.Bold), Location = new System.Drawing.Point(20, 16), AutoSize = true };
                cmbLang = new ComboBox()
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new System.Drawing.Point(398, 16),
                    Width = 52,
                    BackColor = System.Drawing.Color.FromArgb(30, 41, 59),
                    ForeColor = System.Drawing.Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                cmbLang.Items.AddRange(new object[] { "PT", "EN", "ES", "FR", "DE" });
                string current = AssetI18n.CurrentLang.ToUpperInvariant();
                int idx = cmbLang.Items.IndexOf(current);
                // A language that is not one of the five codes selects index 1, "EN". The handler
                // is attached after this line, so the initial selection does not call SetLang.
                cmbLang.SelectedIndex = idx >= 0 ? idx : 1;
                cmbLang.SelectedIndexChanged += (s, e) =>
                {
                    if (cmbLang.SelectedItem != null)
                    {
                        AssetI18n.SetLang(cmbLang.SelectedItem.ToString());
                        ApplyLanguage();
                    }
                };
                sub = new Label() { ForeColor = System.Drawing.Color.LightGray, Location = new System.Drawing.Point(20, 44), AutoSize = true };
                lblApi = new Label() { Location = new System.Drawing.Point(20, 80), AutoSize = true };
                txtApi = new TextBox() { Text = cfg.api_url, Location = new System.Drawing.Point(20, 98), Width = 430, BackColor = System.Drawing.Color.FromArgb(30, 41, 59), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle };

                lblToken = new Label() { Location = new System.Drawing.Point(20, 130), AutoSize = true };
                // A blank saved token or group shows default text, and Install or Test submits
                // that text unless the user edits it.
                txtToken = new TextBox() { Text = string.IsNullOrWhiteSpace(cfg.org_token) ? "ORG_TOKEN_PLACEHOLDER" : cfg.org_token, Location = new System.Drawing.Point(20, 148), Width = 210, BackColor = System.Drawing.Color.FromArgb(30, 41, 59), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle };

                lblGroup = new Label() { Location = new System.Drawing.Point(245, 130), AutoSize = true };
                txtGroup = new TextBox() { Text = string.IsNullOrWhiteSpace(cfg.group_name) ? "Matriz" : cfg.group_name, Location = new System.Drawing.Point(245, 148), Width = 205, BackColor = System.Drawing.Color.FromArgb(30, 41, 59), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle };

                chkProbe = new CheckBox() { Checked = cfg.probe_enabled, Location = new System.Drawing.Point(20, 182), AutoSize = true };

                btnInstall = new Button() { Location = new System.Drawing.Point(20, 218), Size = new System.Drawing.Size(210, 36), BackColor = System.Drawing.Color.FromArgb(1, 79, 253), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
                // Install runs on the UI thread and blocks it. DoEvents lets the "installing"
                // status repaint before the call. The last argument false means the install is not
                // quiet.
                btnInstall.Click += (s, e) =>
                {
                    SetStatus("status_installing");
                    Application.DoEvents();
                    int res = AssetRunner.Install(txtToken.Text, txtGroup.Text, txtApi.Text, chkProbe.Checked, false);
                    SetStatus(res == 0 ? "status_install_ok" : "status_install_fail");
                };

                btnTest = new Button() { Location = new System.Drawing.Point(240, 218), Size = new System.Drawing.Size(115, 36), BackColor = System.Drawing.Color.FromArgb(16, 185, 129), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
                // Test writes the edited fields into the saved configuration before its check-in,
                // so they stay saved even if Install is never pressed.
                btnTest.Click += (s, e) =>
                {
                    var cfgTest = AssetRunner.LoadOrInitConfig();
                    cfgTest.api_url = txtApi.Text.Trim();
                    cfgTest.org_token = txtToken.Text.Trim();
                    cfgTest.group_name = txtGroup.Text.Trim();
                    cfgTest.probe_enabled = chkProbe.Checked;
                    AssetRunner.SaveConfig(cfgTest);

                    SetStatus("status_testing");
                    Application.DoEvents();
                    AssetRunner.RunOnce();
                    // The OK status and message appear whenever RunOnce returns without throwing,
                    // and the message points to the log path for details.
                    SetStatus("status_test_ok");
                    MessageBox.Show(AssetI18n.T("msg_test_ok", AssetRunner.LogPath), "TorvaRo Tracker", MessageBoxButtons.OK, MessageBoxIcon.Information);
                };

                btnUninstall = new Button() { Location = new System.Drawing.Point(365, 218), Size = new System.Drawing.Size(85, 36), BackColor = System.Drawing.Color.FromArgb(185, 28, 28), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
                // This checks only once, at construction: the button is enabled if the installed
                // exe or the data directory exists.
                bool hasInstall = File.Exists(AssetRunner.InstalledExePath);
                bool hasData = Directory.Exists(AssetRunner.DataDir);
                btnUninstall.Enabled = hasInstall || hasData;
                btnUninstall.Click += (s, e) =>
                {
                    // Uninstall runs interactively, and the status changes only after it returns.
                    AssetRunner.Uninstall(true);
                    SetStatus("status_uninstalling");
                };

                lblStatus = new Label() { ForeColor = System.Drawing.Color.SkyBlue, Location = new System.Drawing.Point(20, 270), AutoSize = true };

                this.Controls.AddRange(new Control[] { title, cmbLang, sub, lblApi, txtApi, lblToken, txtToken, lblGroup, txtGroup, chkProbe, btnInstall, btnTest, btnUninstall, lblStatus });
                // Must run after every control is created, because it sets the text of each one.
                ApplyLanguage();
            }

            /// <summary>
            /// Saves the key before translating, so a later language change can show this status in
            /// the new language.
            /// </summary>
            private void SetStatus(string key)
            {
                _statusKey = key;
                lblStatus.Text = AssetI18n.T(key);
            }

            /// <summary>
            /// Sets every visible text from its key in the current language, and is called again
            /// whenever the language combo changes.
            /// </summary>
            private void ApplyLanguage()
            {
                this.Text = AssetI18n.T("form_title");
                title.Text = AssetI18n.T("header_title");
                sub.Text = AssetI18n.T("header_sub");
                lblApi.Text = AssetI18n.T("lbl_api");
                lblToken.Text = AssetI18n.T("lbl_token");
                lblGroup.Text = AssetI18n.T("lbl_group");
                chkProbe.Text = AssetI18n.T("chk_probe");
                btnInstall.Text = AssetI18n.T("btn_install");
                btnTest.Text = AssetI18n.T("btn_test");
                btnUninstall.Text = AssetI18n.T("btn_uninstall");
                lblStatus.Text = AssetI18n.T(_statusKey);
            }
        }
    }
}
