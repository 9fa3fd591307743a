/*
 * Sets up one shared environment for a test class and drives the Start_OC_OCI form through whole
 * runs. When the Station fixture is created, it lays out a first station folder with the bash
 * script stubs/station and starts Site.exe on that folder's site tree. It then points http_proxy,
 * PATH and the Mono registry store at them and starts a UI thread with a message loop. Each Run
 * lays out a fresh station, writes the registry values the form reads, lets the test seed files,
 * and shows the form on the UI thread until the form closes itself. Tests then check the station's
 * files, its stub.log and the rlog lines that Site printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace StartOrderClient.Tests
{
    /// <summary>
    /// Runs the component check as Program does, on stations laid out by stubs/station, against one
    /// stand-in site for the whole test run (the program's proxy is fixed at its first request).
    /// </summary>
    public class Station : IDisposable
    {
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Goes five folders up from the test output folder to the repository's stubs folder, so it
        /// depends on where the build puts BaseDir.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(BaseDir, "../../../../../stubs"));
        /// <summary>
        /// Every run fetches from this one production channel under the first station's site tree,
        /// even though each run lays out its own station.
        /// </summary>
        public readonly string Channel;
        /// <summary>
        /// Holds every stdout line from Site, including the null that marks end of stream.
        /// OutputDataReceived fires on another thread, so readers lock the list.
        /// </summary>
        public readonly List<string> SiteOutput = new List<string>();
        private readonly Process site = new Process();
        // Mono's Windows Forms posts every thread's background work events to the first thread
        // that made a control, so all runs share one STA thread with a message loop.
        private Control ui;

        public Station()
        {
            string first = LayOut();
            Channel = Path.Combine(first, "site/pub/_resources/startorderclient-1.0/production");
            // Binding to port 0 lets the OS pick a free port. The listener is stopped again so
            // that Site can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            site.StartInfo = new ProcessStartInfo(Path.Combine(BaseDir, "Site.exe"), "\"" + first + "/site\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            site.OutputDataReceived += (s, e) => { lock (SiteOutput) { SiteOutput.Add(e.Data); } };
            site.Start();
            site.BeginOutputReadLine();
            // With the proxy set, every request the form makes reaches Site whatever host it
            // names; Site turns the absolute URL back into a path. The proxy is set once, because
            // the program fixes its proxy at the first request.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port + "/");
            // The station's bin folder goes first, then stubs/windows, so commands that the form
            // starts by bare name, such as msiexec and regsvr32, are found there first. The colon
            // separator is the Unix form.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(first, "bin") + ":" + Path.Combine(Stubs, "windows") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Moves Mono's Registry.LocalMachine store to a temp folder. FinestraRegistryTests use
            // the same path.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "startorderclient-tests-registry"));
            // Site prints its serving line before taking requests, so any output means it is
            // listening.
            Assert.True(WaitFor(() => SiteOutput.Count > 0, 30), "the stand-in site did not start");
            Thread loop = new Thread(() =>
            {
                Control control = new Control();
                // The control is created on this thread, so Mono posts background work events
                // here. ui is assigned only after CreateControl, so waiters never see a control
                // that has not been created.
                control.CreateControl();
                ui = control;
                // With no form, the message loop runs until the process ends. The thread is a
                // background thread, so it does not keep the test run alive.
                Application.Run();
            });
            loop.IsBackground = true;
            loop.SetApartmentState(ApartmentState.STA);
            loop.Start();
            Assert.True(WaitFor(() => ui != null, 30), "the message loop did not start");
        }

        public void Dispose()
        {
            // Only the Site process is stopped; temp folders and the registry store stay on disk.
            site.Kill();
        }

        static string LayOut()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The script gets three arguments: the new folder, the assembly holding Start_OC_OCI,
            // and PosProgram.exe.
            Process station = Process.Start(new ProcessStartInfo("bash", string.Join(" ", new[] {
                Path.Combine(Stubs, "station"), dir, typeof(Start_OC_OCI).Assembly.Location, Path.Combine(BaseDir, "PosProgram.exe") }))
            { UseShellExecute = false });
            station.WaitForExit();
            // A nonzero exit from the script fails the calling test at once.
            Assert.Equal(0, station.ExitCode);
            return dir;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms, up to seconds × 10 tries; for example, 30 seconds gives 300
            // polls. The last check after the loop still counts a condition that became true
            // during the final sleep.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Lays out a new station, lets the test change it, runs the form until it closes itself
        /// and returns the station's folder; what the stand-in programs did is in its stub.log.
        /// </summary>
        public string Run(string rlogHost, Action<string> prepare, out string title)
        {
            string dir = LayOut();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LandeLio"))
            {
                // The form reads these paths, and RLOGHOST comes back as the store= field of
                // Site's rlog lines, which is how tests tell their runs apart.
                key.SetValue("POSLOCALPATH", Path.Combine(dir, "pos/local"));
                key.SetValue("POSDATAPATH", Path.Combine(dir, "pos/data"));
                key.SetValue("RLOGHOST", rlogHost);
            }
            // prepare runs after the registry is written and before the form starts, so seeded
            // files are in place for the check.
            prepare(dir);
            // Each run gets its own STUB_LOG, so PosProgram copies append to this station's
            // stub.log instead of printing to the console.
            Environment.SetEnvironmentVariable("STUB_LOG", Path.Combine(dir, "stub.log"));
            string oldDir = Directory.GetCurrentDirectory();
            // With the station as working folder, Windows-style paths such as c:/mpos end up as
            // relative folders under dir. That is why the tests look for them there.
            Directory.SetCurrentDirectory(dir);
            ManualResetEvent closed = new ManualResetEvent(false);
            string text = null;
            // The form is created and shown on the UI thread, not on the test thread, which only
            // waits.
            ui.BeginInvoke((Action)(() =>
            {
                Start_OC_OCI form = new Start_OC_OCI();
                // The title is read in FormClosed while the form still exists, then the waiting
                // test thread is released.
                form.FormClosed += (s, e) => { text = form.Text; closed.Set(); };
                form.Show();
            }));
            // The working folder is restored before the assert, so a timeout does not leave later
            // tests in the wrong folder.
            bool done = closed.WaitOne(TimeSpan.FromMinutes(2));
            Directory.SetCurrentDirectory(oldDir);
            Assert.True(done, "the window did not close itself");
            title = text;
            return dir;
        }

        /// <summary>
        /// Copies the production channel on the site to the named channel and returns its folder.
        /// </summary>
        public string CopyChannel(string name)
        {
            // The new channel sits beside production under startorderclient-1.0, so Site serves it
            // at the sibling URL.
            string channel = Path.Combine(Path.GetDirectoryName(Channel), name);
            Process.Start("cp", "-r \"" + Channel + "\" \"" + channel + "\"").WaitForExit();
            return channel;
        }

        /// <summary>
        /// Closes the next warning box that a run shows; the function returns its title.
        /// </summary>
        public static Func<string> CloseWarningBox()
        {
            string warning = null;
            Thread answer = new Thread(() =>
            {
                Form box = null;
                // Polls Application.OpenForms for up to 60 seconds for a form whose title starts
                // with "Warning".
                WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("Warning"))) != null, 60);
                warning = box.Text;
                // Close runs on the box's own thread through Invoke.
                box.Invoke((Action)box.Close);
            });
            answer.IsBackground = true;
            answer.Start();
            // The returned function gives null until the box has been found.
            return () => warning;
        }

        public static string StubLog(string dir)
        {
            string log = Path.Combine(dir, "stub.log");
            // Returns an empty string when no program has written to the log yet.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }
    }

    /// <summary>
    /// One Station, and so one Site process and one message loop, serves every test in this class.
    /// </summary>
    public class ComponentCheckTests : IClassFixture<Station>
    {
        private readonly Station station;

        public ComponentCheckTests(Station station)
        {
            this.station = station;
        }

        [Fact]
        public void GoodInputRunsEveryStepAndCloses()
        {
            string title;
            string dir = station.Run("STORE-GOOD", d => { }, out title);
            string pos = Path.Combine(dir, "pos");

            Assert.Equal("POS OrderClient Component Check - v1.0.0", title);
            foreach (string payload in new[] { "oci", "oc_sql" })
            {
                // Maps oci to OrderClientIntegration and oc_sql to OrderClient.
                string local = Path.Combine(pos, payload == "oci" ? "OrderClientIntegration" : "OrderClient");
                string remote = Path.Combine(station.Channel, payload);
                // Files ending in .Config are skipped, because Site's index marks config files as
                // not to be overwritten. The config is checked separately below.
                foreach (string file in Directory.GetFiles(remote, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".Config")))
                {
                    // Swaps the remote prefix for the local folder, so files in subfolders are
                    // compared too.
                    Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(local + file.Substring(remote.Length)));
                }
            }
            byte[] self = File.ReadAllBytes(Path.Combine(station.Channel, "StartOrderClient.exe"));
            // The test expects both local names to hold the channel's build.
            Assert.Equal(self, File.ReadAllBytes(Path.Combine(pos, "startOrderClient.exe")));
            Assert.Equal(self, File.ReadAllBytes(Path.Combine(pos, "OrderClient.exe")));
            Assert.True(File.Exists(Path.Combine(pos, "OrderClient/Prerequisites/VFP9-7423.msi")));
            Assert.True(File.Exists(Path.Combine(pos, "OrderClient/Prerequisites/SoapToolkit3.msi")));
            Assert.True(File.Exists(Path.Combine(dir, "c:/mpos/ViewInPOS.exe")));

            string config = File.ReadAllText(Path.Combine(pos, "OrderClientIntegration/OCInterface.exe.Config"));
            // The expected xmldir is the Unix OrderClient path followed by a backslash and xml.
            Assert.Contains("key=\"xmldir\" value=\"" + Path.Combine(pos, "OrderClient") + "\\xml\"", config);
            Assert.Matches("key=\"mphost\" value=\"\\d+\\.\\d+\\.\\d+\\.30\"", config);

            Assert.True(Station.WaitFor(() => Station.StubLog(dir).Contains("SmartPaperWin.exe"), 20), Station.StubLog(dir));
            string log = Station.StubLog(dir);
            Assert.Contains("msiexec /i " + Path.Combine(pos, "OrderClient/Prerequisites") + "\\VFP9-7423.msi /passive", log);
            Assert.Contains("msiexec /i " + Path.Combine(pos, "OrderClient/Prerequisites") + "\\SoapToolkit3.msi /passive", log);
            Assert.Contains("RemoveUnneededHostEntries.exe", log);
            Assert.Contains("regsvr32 /s " + Path.Combine(pos, "OrderClientIntegration") + "\\finestradata.dll", log);
            // PosProgram writes the name, a space and then the joined arguments, so a run with no
            // arguments shows two spaces before "(in".
            Assert.Contains("OCInterface.exe  (in " + Path.Combine(pos, "OrderClientIntegration") + ")", log);
            // The working folder is expected under dir because Run made dir the current folder.
            Assert.Contains("SmartPaperWin.exe  (in " + Path.Combine(dir, "C:/SmartPaperWinApp/Debug") + ")", log);
        }

        [Fact]
        public void EveryRlogLineReachesTheLogService()
        {
            string title;
            station.Run("STORE-RLOG", d => { }, out title);
            // Site prints store, process, action and msg in that order. msg starts with the
            // machine name and a number in parentheses.
            string prefix = "rlog: store=STORE-RLOG process=startOrderClient (.net) 1.0 action=LogMessage msg=" + Environment.MachineName + " (";
            Func<int[]> counters = () =>
            {
                lock (station.SiteOutput)
                {
                    // Takes the number between the prefix and the first ')'; a line with "HOST
                    // (3)" gives 3. Null lines are skipped.
                    return station.SiteOutput.Where(l => l != null && l.StartsWith(prefix))
                        .Select(l => int.Parse(l.Substring(prefix.Length, l.IndexOf(')', prefix.Length) - prefix.Length))).OrderBy(n => n).ToArray();
                }
            };
            // Lines may arrive a moment after the window has closed.
            int seen = -1;
            // Each pass waits up to 3 seconds for the count to change. The loop ends once 3
            // seconds pass with no new line. seen starts at -1, so the first pass always records
            // the count.
            while (Station.WaitFor(() => counters().Length != seen, 3))
            {
                seen = counters().Length;
            }

            Assert.True(seen >= 6, string.Join(",", counters()));
            // The counters must run 1, 2, … seen with no gap and no duplicate.
            Assert.Equal(Enumerable.Range(1, seen), counters());
        }

        [Fact]
        public void ChangedFilesAreReplacedWhereTheSiteOverwritesAndKeptWhereNot()
        {
            string title;
            string dir = station.Run("STORE-CHANGED", d =>
            {
                string oci = Path.Combine(d, "pos/OrderClientIntegration");
                Directory.CreateDirectory(oci);
                File.WriteAllText(Path.Combine(oci, "OCInterface.exe"), "old build");
                // The seeded files are an outdated exe and a config with Finestra swapped for MP.
                File.WriteAllText(Path.Combine(oci, "OCInterface.exe.Config"),
                    File.ReadAllText(Path.Combine(station.Channel, "oci/OCInterface.exe.Config")).Replace("Finestra", "MP"));
            }, out title);
            string local = Path.Combine(dir, "pos/OrderClientIntegration");

            // The exe is replaced from the channel; the edited config must survive, because Site
            // indexes .config files with OverwriteOriginal false.
            Assert.Equal(File.ReadAllBytes(Path.Combine(station.Channel, "oci/OCInterface.exe")), File.ReadAllBytes(Path.Combine(local, "OCInterface.exe")));
            Assert.Contains("key=\"posname\" value=\"MP\"", File.ReadAllText(Path.Combine(local, "OCInterface.exe.Config")));
        }

        [Fact]
        public void AlphaOcTxtSelectsTheAlphaChannelWithAWarning()
        {
            string alpha = station.CopyChannel("alpha");
            // Changing one payload file shows which channel was used. Site computes md5 values at
            // request time, so the alpha index reflects the change.
            File.WriteAllText(Path.Combine(alpha, "oc_sql/orderclient.sql"), "alpha payload");
            // The watcher starts before Run, so it sees the box while the form is running.
            Func<string> warning = Station.CloseWarningBox();
            string title;
            // An empty alpha-oc.txt in the pos folder selects the alpha channel.
            string dir = station.Run("STORE-ALPHA", d => File.WriteAllText(Path.Combine(d, "pos/alpha-oc.txt"), ""), out title);

            Assert.Equal("Warning This is Alpha Software", warning());
            Assert.Equal("alpha payload", File.ReadAllText(Path.Combine(dir, "pos/OrderClient/orderclient.sql")));
        }

        [Fact]
        public void AFailedDownloadOfTheSelfUpdateIsLoggedAndInstallsNothing()
        {
            // The beta channel lists the md5 of a build that the site does not hold.
            string beta = station.CopyChannel("beta");
            File.Delete(Path.Combine(beta, "StartOrderClient.exe"));
            string md5;
            using (MD5 hasher = MD5.Create())
            {
                // Lowercase hex with no dashes, the same form Site's Md5 returns. It matches the
                // local startOrderClient.exe seeded below and differs from the "server copy" in
                // OrderClient.exe.
                md5 = BitConverter.ToString(hasher.ComputeHash(Encoding.ASCII.GetBytes("local copy"))).Replace("-", "").ToLower();
            }
            File.WriteAllText(Path.Combine(beta, "StartOrderClient.exe.md5"), md5);
            string self = typeof(Start_OC_OCI).Assembly.Location;
            byte[] build = File.ReadAllBytes(self);
            // Only closes beta's warning box; the title is not checked.
            Station.CloseWarningBox();
            string title;
            string dir = station.Run("STORE-404", d =>
            {
                File.WriteAllText(Path.Combine(d, "pos/beta-oc.txt"), "");
                File.WriteAllText(Path.Combine(d, "pos/startOrderClient.exe"), "local copy");
                File.WriteAllText(Path.Combine(d, "pos/OrderClient.exe"), "server copy");
            }, out title);

            // The test assembly, the form's own build, must be left unchanged.
            Assert.Equal(build, File.ReadAllBytes(self));
            Assert.Equal("local copy", File.ReadAllText(Path.Combine(dir, "pos/startOrderClient.exe")));
            Assert.True(Station.WaitFor(() =>
            {
                lock (station.SiteOutput)
                {
                    // Site prints store first, so the prefix ties the error line to this run.
                    return station.SiteOutput.Any(l => l != null && l.StartsWith("rlog: store=STORE-404 ") && l.Contains("Error replacing Server Copy: ") && l.Contains("404"));
                }
            }, 10));
        }

        [Fact]
        public void NoOcUpdateLeavesThePayloadAlone()
        {
            string title;
            string dir = station.Run("STORE-NOUPDATE", d =>
            {
                File.WriteAllText(Path.Combine(d, "pos/no-oc-update.txt"), "");
                // Without the payload the station needs its own copies of the programs the check starts.
                string oci = Path.Combine(d, "pos/OrderClientIntegration");
                Directory.CreateDirectory(oci);
                // Copies just the two programs into the station.
                foreach (string name in new[] { "OCInterface.exe", "RemoveUnneededHostEntries.exe" })
                {
                    File.Copy(Path.Combine(station.Channel, "oci", name), Path.Combine(oci, name));
                }
                Directory.CreateDirectory(Path.Combine(d, "pos/OrderClient"));
                File.WriteAllText(Path.Combine(d, "pos/OrderClient/orderclient.sql"), "old payload");
            }, out title);
            string pos = Path.Combine(dir, "pos");

            // Exactly the two copied programs remain; nothing was added.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(pos, "OrderClientIntegration")).Length);
            // Only the seeded sql file is present, and its content stays as seeded.
            Assert.Equal(new[] { Path.Combine(pos, "OrderClient/orderclient.sql") }, Directory.GetFiles(Path.Combine(pos, "OrderClient"), "*", SearchOption.AllDirectories));
            Assert.Equal("old payload", File.ReadAllText(Path.Combine(pos, "OrderClient/orderclient.sql")));
        }
    }
}
