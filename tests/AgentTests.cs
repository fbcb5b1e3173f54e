using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The agent keeps one config, one registry entry and one service per machine: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaRo.Tests
{
    // Run by tests/run.sh: as root, inside the torvaro-lan namespace, with Xvfb.
    public class AgentTests : IDisposable
    {
        private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorvaRo.exe");
        private const string ScRecord = "/var/lib/sc-stub/TorvaRo.binpath";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TorvaRo";
        private readonly string _work = Path.Combine(Path.GetTempPath(), "torvaro-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _installed;
        private readonly string _received;
        private readonly Dictionary<string, string> _env = new Dictionary<string, string>();
        private Process _api;
        private string _apiUrl;

        public AgentTests()
        {
            Directory.CreateDirectory(_work);
            _installed = Path.Combine(_work, "TorvaRo", "TorvaRo.exe");
            _received = Path.Combine(_work, "received.jsonl");
            if (Directory.Exists(AssetRunner.DataDir)) Directory.Delete(AssetRunner.DataDir, true);
        }

        public void Dispose()
        {
            if (File.Exists(ScRecord)) Run("--uninstall", "--quiet");
            if (_api != null && !_api.HasExited) _api.Kill();
        }

        private static string FindRoot(string dir)
        {
            return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        private void StartApi(params string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _apiUrl = "http://127.0.0.1:" + port;
            _api = Process.Start(new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(Root, "stubs", "api_server.py"), port.ToString(), "T", _received }.Concat(args))) { UseShellExecute = false });
            WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10);
        }

        private Tuple<int, string> Run(params string[] args)
        {
            return Start("mono", Exe + " " + string.Join(" ", args));
        }

        private Tuple<int, string> Start(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = _work };
            psi.EnvironmentVariables["MONO_PATH"] = Path.Combine(Root, "build", "wmi");
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + psi.EnvironmentVariables["PATH"];
            foreach (var kv in _env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, output);
            }
        }

        private List<Dictionary<string, object>> Received()
        {
            if (!File.Exists(_received)) return new List<Dictionary<string, object>>();
            return File.ReadAllLines(_received).Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)).ToList();
        }

        private List<Dictionary<string, object>> CheckIns(string version)
        {
            return Received().Where(b => b.ContainsKey("hardware") && (string)b["agent_version"] == version).ToList();
        }

        private static void WaitFor(Func<bool> done, int seconds)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(250))
            {
                Assert.True(DateTime.Now < until, "timed out");
            }
        }

        private static string Log()
        {
            return File.Exists(AssetRunner.LogPath) ? File.ReadAllText(AssetRunner.LogPath) : "";
        }

        private static bool ServiceRunning()
        {
            string lockFile = "/var/lib/sc-stub/TorvaRo.lock";
            return File.Exists(lockFile) && Process.GetProcesses().Any(p => p.Id.ToString() == File.ReadAllText(lockFile).Trim());
        }

        [Fact]
        public void CheckIn_SendsWmiAndMachineData_AndSavesOverrides()
        {
            string serial = "SER-" + Guid.NewGuid().ToString("N");
            string wmi = Path.Combine(_work, "wmi.json");
            File.WriteAllText(wmi, "{\"Win32_Processor\": [{\"Name\": \"Test CPU 7\", \"NumberOfCores\": 3}], \"Win32_ComputerSystem\": [{\"TotalPhysicalMemory\": 6442450944}], \"Win32_BIOS\": [{\"SerialNumber\": \"" + serial + "\"}]}");
            _env["TORVARO_WMI_DATA"] = wmi;
            StartApi();

            var result = Run("--token=T", "--group=Financeiro", "--api=" + _apiUrl);

            Assert.Equal(0, result.Item1);
            Assert.Contains("Check-in concluido. Log: " + AssetRunner.LogPath, result.Item2);
            var body = Assert.Single(CheckIns("1.0.0"));
            var hw = (Dictionary<string, object>)body["hardware"];
            Assert.Equal("Test CPU 7", hw["cpu"]);
            Assert.Equal(3, hw["cpu_cores"]);
            Assert.Equal(6, Convert.ToDouble(hw["ram_gb"]));
            Assert.Equal(serial, hw["serial_number"]);
            Assert.Equal(Environment.MachineName, hw["hostname"]);
            Assert.Contains((string)hw["ip"], NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()));
            var cfg = AssetRunner.LoadOrInitConfig();
            Assert.Equal(new[] { "T", "Financeiro", _apiUrl }, new[] { cfg.org_token, cfg.group_name, cfg.api_url });
            Assert.Equal(cfg.machine_id, body["machine_id"]);
        }

        [Fact]
        public void CheckIn_RefusedTokenAndEmptyApi_AreLoggedAndRunEnds()
        {
            StartApi();
            Assert.Equal(0, Run("--token=WRONG", "--api=" + _apiUrl).Item1);
            Assert.Contains("Erro no check-in", Log());
            Assert.Contains("401", Log());
            Assert.Empty(Received());

            Directory.Delete(AssetRunner.DataDir, true);
            var result = Run("--once");
            Assert.Equal(0, result.Item1);
            Assert.Contains("Check-in concluido", result.Item2);
            Assert.Contains("Erro no check-in: api_url nao configurada", Log());
        }

        [Fact]
        public void I18n_FallsBackToEnglishAndToTheKey()
        {
            AssetI18n.SetLang(" FR ");
            Assert.Equal("fr", AssetI18n.CurrentLang);
            Assert.Equal("Erreur d'installation : boom", AssetI18n.T("msg_install_err", "boom"));
            AssetI18n.SetLang("xx");
            Assert.Equal("en", AssetI18n.CurrentLang);
            Assert.Equal("no_such_key", AssetI18n.T("no_such_key"));
            Assert.Equal("Uninstall {0}", AssetI18n.T("title_uninstall"));
        }

        [Fact]
        public void SetupWindow_SwitchesTextsWithLanguage()
        {
            AssetI18n.SetLang("en");
            using (var form = new Program.SetupForm())
            {
                form.Show();
                var install = form.Controls.OfType<Button>().First();
                Assert.Equal("Install Service + Send Now", install.Text);
                form.Controls.OfType<ComboBox>().Single().SelectedItem = "DE";
                Assert.Equal("TorvaRo Tracker — Installer & Schnelltest", form.Text);
                Assert.Equal("Dienst installieren + Jetzt senden", install.Text);
                form.Controls.OfType<ComboBox>().Single().SelectedItem = "PT";
                Assert.Equal("Instalar Serviço + Enviar Agora", install.Text);
                form.Close();
            }
            AssetI18n.SetLang("en");
        }

        [Fact]
        public void InstallThenUninstall_AsRoot()
        {
            StartApi();

            Assert.Equal(0, Run("--install", "--token=T", "--group=G", "--api=" + _apiUrl, "--quiet").Item1);
            Assert.True(File.Exists(_installed));
            Assert.Equal("\"" + _installed + "\" --service", File.ReadAllText(ScRecord).Trim());
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                Assert.Equal("TorvaRo Tracker", key.GetValue("DisplayName"));
                Assert.Equal("\"" + _installed + "\" --uninstall --quiet", key.GetValue("QuietUninstallString"));
            }
            Assert.True(ServiceRunning());
            WaitFor(() => CheckIns("1.0.0").Count == 1, 30);

            // As Programs and Features does: the installed exe removes itself.
            Assert.Equal(0, Start("mono", _installed + " --uninstall --quiet").Item1);
            Assert.False(Directory.Exists(Path.GetDirectoryName(_installed)));
            Assert.False(File.Exists(ScRecord));
            Assert.False(ServiceRunning());
            Assert.False(Directory.Exists(AssetRunner.DataDir));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
        }

        [Fact]
        public void Install_WithoutAdmin_IsRefused()
        {
            string exe = Path.Combine(_work, "agent.exe");
            File.Copy(Exe, exe);
            var result = Start("runuser", "-u nobody -- mono " + exe + " --install --token=T --quiet");
            Assert.NotEqual(0, result.Item1);
            Assert.Contains("Administ", result.Item2);
            Assert.False(File.Exists(_installed));
            Assert.False(File.Exists(ScRecord));
        }

        [Fact]
        public void Probe_ReportsTheSnmpDevice()
        {
            // SAFETY: scan nothing outside the test LAN that tests/run.sh makes.
            Assert.Contains("10.77.0.1", NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()));
            StartApi();
            Run("--token=T", "--api=" + _apiUrl);

            Assert.Equal(0, Run("--probe").Item1);

            var body = Assert.Single(Received(), b => b.ContainsKey("devices"));
            var device = (Dictionary<string, object>)Assert.Single(((System.Collections.IEnumerable)body["devices"]).Cast<object>());
            Assert.Equal("10.77.0.2", device["ip"]);
            Assert.Equal(Environment.GetEnvironmentVariable("TORVARO_PEER_MAC"), (string)device["mac"], StringComparer.OrdinalIgnoreCase);
            Assert.Equal(Environment.GetEnvironmentVariable("TORVARO_SYSDESCR"), device["snmp_sysdescr"]);
            Assert.Equal("linux", device["device_type"]);
            Assert.Contains("Sonda de rede: 1 dispositivo(s) encontrado(s)", Log());
        }

        [Fact]
        public void AutoUpdate_InstallsNewerVersion()
        {
            StartApi("1.0.1", Path.Combine(Root, "build", "TorvaRo-1.0.1.zip"));
            Assert.Equal(0, Run("--install", "--token=T", "--group=G", "--api=" + _apiUrl, "--quiet").Item1);

            WaitFor(() => CheckIns("1.0.1").Count == 1, 60);
            Assert.Equal(new Version(1, 0, 1, 0), AssemblyName.GetAssemblyName(_installed).Version);
            WaitFor(ServiceRunning, 10);
        }

        [Fact]
        public void AutoUpdate_NotNewer_KeepsInstalledVersion()
        {
            StartApi("1.0.0", Path.Combine(Root, "build", "TorvaRo-1.0.1.zip"));
            Assert.Equal(0, Run("--install", "--token=T", "--group=G", "--api=" + _apiUrl, "--quiet").Item1);

            WaitFor(() => Log().Contains("Auto-update: versao 1.0.0 nao e mais nova"), 30);
            Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(_installed).Version);
            Assert.True(ServiceRunning());
        }
    }
}
