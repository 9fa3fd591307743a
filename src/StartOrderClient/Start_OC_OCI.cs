/*
 * Runs one long startup sequence behind a small progress window: it reads POS paths from the
 * registry, picks a release channel from marker files, updates its own executable, installs
 * missing COM prerequisites, mirrors server folders into local ones, repairs the integration
 * service config, and then starts the service and the order client. The work runs in
 * bwMainTaskLoop_DoWork, and every screen update goes through ReportProgress, whose user state
 * selects either the main bar with the status label or the small download bar. Downloads are made
 * blocking by backgroundDownload, which waits until BD_Completed stores its result in a shared
 * field. Most failures are logged through Rlog and the sequence carries on. When the updater swaps
 * in a new executable it sets boolRestarting, DoWork returns early and the completed handler
 * closes the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel;
using System.Windows.Forms;

using System.IO;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;

namespace StartOrderClient
{
    public partial class Start_OC_OCI : Form
    {
        /// <summary>
        /// Release-channel folder appended to strWebRootOC. DoWork sets it to production, alpha or
        /// beta before building strWebRoot.
        /// </summary>
        private string strWebRootOCModifier = "";
        /// <summary>
        /// Base of every download URL. DoWork appends the channel folder and stores the result in
        /// strWebRoot, which all index, hash and file downloads start from.
        /// </summary>
        private string strWebRootOC = "http://updates.example/pub/_resources/startorderclient-1.0/";
        private string strWebRoot;
        /// <summary>
        /// These paths are all filled in by DoWork. The fields ending in Root hold the parent
        /// folder of their source path.
        /// </summary>
        private string strOcSqlPath = "";
        private string strOciPath = "";
        private string strOcSqlPrerequisitePath = "";
        private string strPosLocalPath = "";
        private string strPosLocalPathRoot = "";
        private string strPosDataPath = "";
        private string strPosDataPathRoot = "";

        /// <summary>
        /// Set when the no-update marker file exists. It makes CompareIndexToFolder return at once,
        /// so no payload folder is synced, but CheckForUpdate still runs.
        /// </summary>
        private bool boolDontReplacePayload;
        /// <summary>
        /// Set by CheckForUpdate just before Application.Exit after a self-replace, so DoWork stops
        /// instead of running the rest of the sequence.
        /// </summary>
        private bool boolRestarting;

        /// <summary>
        /// Increased by one on each Rlog call and used to number the log lines.
        /// </summary>
        private int rlog_counter;
        /// <summary>
        /// Set only when the service config had a blank posname and the user was asked to choose
        /// one.
        /// </summary>
        private bool newInstallation;
        /// <summary>
        /// True while backgroundDownload is waiting. ProgressChanged shows progressBar2 only while
        /// this is set.
        /// </summary>
        private bool boolDownloadActive;
        /// <summary>
        /// Shared between BD_Completed, which writes it, and backgroundDownload, which clears it
        /// before each download and waits until it is non-null again.
        /// </summary>
        private AsyncCompletedEventArgs downloadCompleted;
        /// <summary>
        /// Set when CompareIndexToFolder downloads finestradata.dll. It makes registerComObject
        /// re-register the DLL even when the COM object already loads.
        /// </summary>
        private bool boolFinestraDataDLLChanged;

        /// <summary>
        /// Version string read from the COM object in registerComObject; it is only logged.
        /// </summary>
        private string dllVersion = "";
        private List<FilesToDownload> files = new List<FilesToDownload>();
        private List<string> failed_files = new List<string>();

        /// <summary>
        /// Stays null if construction fails. Each later registry read then throws into its own
        /// catch, so the hard-coded defaults apply.
        /// </summary>
        private FinestraSettings.FinestraRegistry finereg;
        /// <summary>
        /// Log proxy used by Rlog through putAsync.
        /// </summary>
        private StartOrderClient.ca.rennolor.calls.Log myRlog;
        private string strRlogHost;

        public Start_OC_OCI()
        {
            InitializeComponent();
        }

        private void Start_OC_OCI_Load(object sender, EventArgs e)
        {
            String strVersion = "v" +
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() +
                "." +
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() +
                "." +
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build.ToString();
            this.Text = this.Text + " - " + strVersion;
        }

        /// <summary>
        /// Runs once the form is first displayed. RunWorkerAsync returns at once, and the sequence
        /// runs on a pool thread that reports back through ProgressChanged.
        /// </summary>
        private void Start_OC_OCI_Shown(object sender, EventArgs e)
        {
            try
            {
                bwMainTaskLoop.RunWorkerAsync();
            }
            catch (Exception f)
            {
                MessageBox.Show("Main task loop error: " + f);
            }
        }

        /// <summary>
        /// Any exception not caught by the inner try blocks ends the whole sequence with a single
        /// message box, after which RunWorkerCompleted closes the form.
        /// </summary>
        private void bwMainTaskLoop_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                try
                {
                    // A failure here is swallowed; finereg stays null and the reads below fall
                    // back to their defaults.
                    finereg = new FinestraSettings.FinestraRegistry();
                }
                catch
                {
                }

                // The hard-coded host stays in place if the registry read throws. A blank registry
                // value is replaced by the marker text.
                strRlogHost = "loghost.example";
                try
                {
                    strRlogHost = finereg.getFinestraRegEntry("RLOGHOST");
                    if (strRlogHost == "")
                    {
                        strRlogHost = "blank (MP?)";
                    }
                }
                catch
                {
                }
                try
                {
                    myRlog = new StartOrderClient.ca.rennolor.calls.Log();
                }
                catch
                {
                }

                // The same default is used whether the entry is missing, which throws, or blank.
                try
                {
                    strPosLocalPath = finereg.getFinestraRegEntry("POSLOCALPATH");
                    if (strPosLocalPath == "")
                    {
                        strPosLocalPath = "c:\\mpos\\local";
                    }
                }
                catch
                {
                    strPosLocalPath = "c:\\mpos\\local";
                }

                // The component folders are siblings of the POS local folder. For a local path
                // ending in \local, the order client goes into \OrderClient beside it,
                // prerequisites into OrderClient\Prerequisites, the integration service into
                // \OrderClientIntegration, and the root is the shared parent. GetFullPath resolves
                // each "..".
                strWebRootOCModifier = "production/";
                strOcSqlPath = System.IO.Path.GetFullPath(strPosLocalPath + "\\..\\OrderClient");
                strOcSqlPrerequisitePath = System.IO.Path.GetFullPath(strPosLocalPath + "\\..\\OrderClient\\Prerequisites");
                strOciPath = System.IO.Path.GetFullPath(strPosLocalPath + "\\..\\OrderClientIntegration");
                strPosLocalPathRoot = System.IO.Path.GetFullPath(strPosLocalPath + "\\..");
                // The alpha marker is checked first and the beta marker second, so when both files
                // exist the channel ends up as beta and both warnings are shown and logged.
                if (System.IO.File.Exists(strPosLocalPathRoot + "\\alpha-oc.txt"))
                {
                    strWebRootOCModifier = "alpha/";
                    string strWarning = "Warning - This is Alpha Software. To return to Production, remove the file: " + strPosLocalPathRoot + "\\alpha-oc.txt";
                    MessageBox.Show(strWarning, "Warning This is Alpha Software", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    Rlog(strWarning);
                }
                if (System.IO.File.Exists(strPosLocalPathRoot + "\\beta-oc.txt"))
                {
                    strWebRootOCModifier = "beta/";
                    string strWarning = "Warning - This is Beta Software. To return to Production, remove the file: " + strPosLocalPathRoot + "\\beta-oc.txt";
                    MessageBox.Show(strWarning, "Warning This is Beta Software", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    Rlog(strWarning);
                }
                // With modifier "beta/", every index and file is fetched from the base URL
                // followed by "beta/".
                strWebRoot = strWebRootOC + strWebRootOCModifier;

                // The data root is the parent of the data path. CheckForUpdate keeps the server
                // copy of OrderClient.exe there.
                try
                {
                    strPosDataPath = finereg.getFinestraRegEntry("POSDATAPATH");
                    if (strPosDataPath == "")
                    {
                        strPosDataPath = "c:\\mpos\\local";
                    }
                    strPosDataPathRoot = System.IO.Path.GetFullPath(strPosDataPath + "\\..");
                }
                catch
                {
                    // On a lookup failure this fallback pair is set directly, without GetFullPath.
                    strPosDataPath = "c:\\mpos\\data";
                    strPosDataPathRoot = "c:\\mpos";
                }

                // Removes the backup that CheckForUpdate leaves when it renames an outdated server
                // copy; any failure is ignored.
                string strOC_EXE_Path = strPosDataPath + "\\..\\OrderClient.exe";
                try { System.IO.File.Delete(strOC_EXE_Path + ".back"); }
                catch { }
                
                // The folders are created up front and failures are only logged.
                // CompareIndexToFolder tries again for each folder it syncs.
                try
                {
                    if (!(System.IO.Directory.Exists(strOcSqlPath)))
                    {
                        System.IO.Directory.CreateDirectory(strOcSqlPath);
                    }
                }
                catch (Exception ex) { Rlog("Create OC Dir: " + ex.Message); }
                try
                {
                    if (!(System.IO.Directory.Exists(strOciPath)))
                    {
                        System.IO.Directory.CreateDirectory(strOciPath);
                    }
                }
                catch (Exception ex) { Rlog("Create OCI Dir: " + ex.Message); }

                //Status
                bwMainTaskLoop.ReportProgress(1, "Check if this is the newest version");
                // The marker only turns off payload syncing. The self-update check below still
                // runs.
                try
                {
                    if (System.IO.File.Exists(strPosLocalPathRoot + "\\no-oc-update.txt"))
                    {
                        string strWarning = "Warning - Updates are Disabled. Remove the file: " + strPosLocalPathRoot + "\\no-oc-update.txt";
                        Rlog(strWarning);
                        boolDontReplacePayload = true;
                    }
                    else
                    {
                        boolDontReplacePayload = false;
                    }
                    // On one named development machine, self-update is skipped and a message box
                    // is shown instead.
                    if (Environment.MachineName != "DEVBOX-PC")
                        CheckForUpdate();
                    else
                        MessageBox.Show("Updates Disabled");
                    // After a self-replace, the new instance has already been started. Returning
                    // here skips every later step, and RunWorkerCompleted closes this form.
                    if (boolRestarting)
                    {
                        return;
                    }
                }
                catch (Exception ex) { Rlog("Checking for newer version: " + ex.Message); }
                //Status
                bwMainTaskLoop.ReportProgress(5, "Check POS Type");

                //Status
                bwMainTaskLoop.ReportProgress(30, "Check Prerequisites");

                // If the ProgID cannot be resolved, the installer folder is synced, then msiexec
                // is run in passive mode and waited on. The kill list holds only an empty name, so
                // no process is stopped.
                try
                {
                    if (!(testComObjectProgIdExists("VisualFoxpro.Runtime.9")))
                    {
                        CompareIndexToFolder(strWebRoot + "foxpro-9-runtime/", strOcSqlPrerequisitePath, new[] { "" });
                        //Status
                        bwMainTaskLoop.ReportProgress(34, "Install Foxpro Runtime");
                        Process proc_installFoxpro = new Process();
                        proc_installFoxpro.StartInfo.WorkingDirectory = strOcSqlPrerequisitePath;
                        proc_installFoxpro.StartInfo.FileName = "msiexec";
                        proc_installFoxpro.StartInfo.Arguments = "/i \"" + strOcSqlPrerequisitePath + "\\VFP9-7423.msi\" /passive";
                        proc_installFoxpro.Start();
                        proc_installFoxpro.WaitForExit();
                        Rlog("Installed FoxPro");
                    }
                }
                catch (Exception ex) { Rlog("Installing VFP Runtime: " + ex.Message); }

                // Same pattern as the runtime above, with its own installer file. Any failure,
                // including a failed sync, is logged and the sequence continues.
                try
                {
                    if (!(testComObjectProgIdExists("MSSOAP.SoapClient30")))
                    {
                        CompareIndexToFolder(strWebRoot + "mssoap/", strOcSqlPrerequisitePath, new[] { "" });
                        //Status
                        bwMainTaskLoop.ReportProgress(38, "Install Microsoft SOAP Runtime");
                        Process proc_installMsSoap = new Process();
                        proc_installMsSoap.StartInfo.WorkingDirectory = strOcSqlPrerequisitePath;
                        proc_installMsSoap.StartInfo.FileName = "msiexec";
                        proc_installMsSoap.StartInfo.Arguments = "/i \"" + strOcSqlPrerequisitePath + "\\SoapToolkit3.msi\" /passive";
                        proc_installMsSoap.Start();
                        proc_installMsSoap.WaitForExit();
                        Rlog("Installed Soap");
                    }
                }
                catch (Exception ex) { Rlog("Installing MSSOAP3: " + ex.Message); }

                //Status
                bwMainTaskLoop.ReportProgress(40, "Download POS Integration Service");
                // Running OCInterface processes are stopped before an existing file with a changed
                // hash is replaced. The config check comes afterwards because it needs the synced
                // config file.
                CompareIndexToFolder(strWebRoot + "oci/", strOciPath, new[] { "OCInterface" });
                check_OCI_Config();

                //Remove Entries in the Host file
                HostMaint.HostUtils hostUtils = new HostMaint.HostUtils();
                // The flag is set if any one of the five host names is found by HostUtils. The
                // cleanup helper then runs only once, however many names matched.
                bool boolMustRemoveHostEntries = false;
                if (hostUtils.checkExistanceInHostfile("psservicehost.orders.example"))
                {
                    boolMustRemoveHostEntries = true;
                }
                if (hostUtils.checkExistanceInHostfile("psquery.orders.example"))
                {
                    boolMustRemoveHostEntries = true;
                }
                if (hostUtils.checkExistanceInHostfile("psquery.hub.example"))
                {
                    boolMustRemoveHostEntries = true;
                }
                if (hostUtils.checkExistanceInHostfile("wsdl.orders.example"))
                {
                    boolMustRemoveHostEntries = true;
                }
                if (hostUtils.checkExistanceInHostfile("smarthub.hub.example"))
                {
                    boolMustRemoveHostEntries = true;
                }
                if (boolMustRemoveHostEntries)
                {
                    // The helper comes from the integration folder synced above. On Windows major
                    // version 6 and later it is started with the runas verb, which asks for
                    // elevation. Exit code 5, the Windows access-denied code, gets the
                    // run-as-administrator hint; other nonzero codes are shown as they are.
                    try
                    {
                        //Status
                        string args = "";
                        Process proc_removeHostEntries = new Process();
                        proc_removeHostEntries.StartInfo.FileName = strOciPath + "\\RemoveUnneededHostEntries.exe";
                        proc_removeHostEntries.StartInfo.Arguments = args;
                        if (Environment.OSVersion.Version.Major >= 6)
                        {
                            proc_removeHostEntries.StartInfo.Verb = "runas";
                        }
                        proc_removeHostEntries.StartInfo.CreateNoWindow = true;
                        proc_removeHostEntries.Start();
                        proc_removeHostEntries.WaitForExit();
                        int exitCode = proc_removeHostEntries.ExitCode;
                        if (exitCode != 0)
                        {
                            if (exitCode == 5)
                            {
                                Rlog("Could not clean host entries" + Environment.NewLine + "Try Running again as Administrator");
                                MessageBox.Show("Could not clean host entries - OrderClient may not operate as expected" + Environment.NewLine + "Try Running again as Administrator", this.Text);
                            }
                            else
                            {
                                Rlog("RemoveUnneededHostEntries returned error code: " + proc_removeHostEntries.ExitCode);
                                MessageBox.Show("Could not clean host entries - OrderClient may not operate as expected" + Environment.NewLine + "Error code: " + proc_removeHostEntries.ExitCode, this.Text);
                            }
                        }
                        proc_removeHostEntries.Close();
                    }
                    catch (Exception ex22)
                    {
                        Rlog("RemoveUnneededHostEntries returned exception: " + ex22.Message);
                        MessageBox.Show("RemoveUnneededHostEntries returned exception: " + ex22.Message);
                    }

                }

                //Status
                bwMainTaskLoop.ReportProgress(41, "Register POS Integration Data Access");
                // Runs after the integration sync because that sync may set the DLL-changed flag
                // that registerComObject reads.
                registerComObject(strOciPath + "\\finestradata.dll");

                // The viewer executable is copied, overwriting, only when both the source file and
                // the fixed target folder exist. Errors are ignored.
                var SrcViewInPOSExe = strOciPath + "\\ViewInPOS.exe";
                var DestViewInPOSExe = "c:\\mpos";
                try
                {
                    if (System.IO.File.Exists(SrcViewInPOSExe))
                    {
                        if (System.IO.Directory.Exists(DestViewInPOSExe))
                        {
                            System.IO.File.Copy(SrcViewInPOSExe, DestViewInPOSExe + "\\ViewInPOS.exe", true);
                        }
                    }
                }
                catch { }

                //Status
                bwMainTaskLoop.ReportProgress(60, "Download OrderClient");
                // Before a changed file in this folder is replaced, running orderclient_sql
                // processes are stopped.
                CompareIndexToFolder(strWebRoot + "oc_sql/", strOcSqlPath, new[] { "orderclient_sql" });

                //Status
                bwMainTaskLoop.ReportProgress(80, "Starting POS Integration Service");

                // The service is started only when no process of that name is running. The
                // one-second pause comes before the order client launch.
                if (getProcCountByName("OCInterface") < 1)
                {
                    try
                    {
                        Process startOCI = new Process();
                        startOCI.StartInfo.WorkingDirectory = strOciPath;
                        startOCI.StartInfo.FileName = strOciPath + "\\OCInterface.exe";
                        startOCI.Start();
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch (Exception ex6)
                    {
                        string strMessage = "Could not start OrderClient POS Integration." + Environment.NewLine + ex6.Message;
                        MessageBox.Show(strMessage, "WARNING", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Rlog("Starting OCI: " + strMessage);
                    }
                }

                //Status
                bwMainTaskLoop.ReportProgress(90, "Starting LandeLio Order Client");
                // The client is started from a fixed path. If it is missing, a warning is shown
                // but nothing is logged.
                try
                {
                    FileInfo oInfo2 = new System.IO.FileInfo("C:\\SmartPaperWinApp\\Debug\\SmartPaperWin.exe");
                    if (oInfo2.Exists)
                    {
                        Process startIOC = new Process();
                        startIOC.StartInfo.WorkingDirectory = "C:\\SmartPaperWinApp\\Debug";
                        startIOC.StartInfo.FileName = "SmartPaperWin.exe";
                        startIOC.Start();
                    }
                    else
                    {
                        MessageBox.Show("Could not start OrderClient!" + Environment.NewLine 
                            + Environment.NewLine 
                            + "Application cannot be found. Please make sure the application is installed."
                            , "WARNING", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                catch (Exception ex2)
                {
                    string strMessage = "Could not start OrderClient" + Environment.NewLine + ex2.Message;
                    MessageBox.Show(strMessage, "WARNING", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Rlog("Starting OC: " + strMessage);
                }

                //Status
                bwMainTaskLoop.ReportProgress(91, "Cleanup");
                // Reaching 100 ends DoWork normally. RunWorkerCompleted then closes the form.
                bwMainTaskLoop.ReportProgress(100, "Completed");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Main Task Sequence error: " + ex);
            }
        }

        /// <summary>
        /// Each key is looked up in its own try block. Single throws when zero or several add
        /// elements match, and an add element with no key attribute throws on .Value; in either
        /// case that key is skipped silently. Keys are matched case-insensitively through ToLower.
        /// The file is written back only when at least one value changed.
        /// </summary>
        private void check_OCI_Config()
        {
            string strFile = strOciPath + "\\OCInterface.exe.Config";
            if (System.IO.File.Exists(strFile))
            {
                try
                {
                    bool ConfigChanged = false;
                    XDocument config = XDocument.Load(strFile);
                    try
                    {
                        XElement kvEl = config.Element("configuration").Element("appSettings").Elements("add").
                            Where(e => e.Attribute("key").Value.ToLower() == "xmldir").Single();
                        String v = kvEl.Attribute("value").Value;
                        // An xmldir value naming a folder that does not exist is reset to the xml
                        // subfolder of the order client folder.
                        if (!System.IO.Directory.Exists(v))
                        {
                            kvEl.Attribute("value").Value = strOcSqlPath + "\\xml";
                            ConfigChanged = true;
                            Rlog(v + " did not exist, reset to: " + strOcSqlPath + "\\xml");
                        }
                    }
                    catch { }
                    try
                    {
                        XElement kvEl = config.Element("configuration").Element("appSettings").Elements("add").
                            Where(e => e.Attribute("key").Value.ToLower() == "mphost").Single();
                        String v = kvEl.Attribute("value").Value;
                        string strNewValue = "";
                        // A blank mphost becomes the first local IPv4 address with its last part
                        // replaced by 30: a.b.c.57 becomes a.b.c.30. If no address is found, the
                        // empty string has no dot, LastIndexOf returns -1, Substring throws, and
                        // the value stays blank.
                        if (v == "")
                        {
                            strNewValue = getFirstIPv4Address();
                            strNewValue = strNewValue.Substring(0, strNewValue.LastIndexOf(".")) + ".30";
                            kvEl.Attribute("value").Value = strNewValue;
                            ConfigChanged = true;
                            Rlog("mphostip was blank, reset to: " + strNewValue);
                        }
                    }
                    catch { }
                    try
                    {
                        XElement kvEl = config.Element("configuration").Element("appSettings").Elements("add").
                        Where(e => e.Attribute("key").Value.ToLower() == "posname").Single();
                        String v = kvEl.Attribute("value").Value;
                        string strNewValue = "";
                        // A blank posname marks a new installation and asks the user to choose.
                        // Yes stores the first POS name and No stores "MP".
                        if (v == "")
                        {
                            newInstallation = true;
                            if (MessageBox.Show("Yes=Finestra No=MarginPlus", "Choose", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                strNewValue = "Finestra";
                            }
                            else
                            {
                                strNewValue = "MP";
                            }
                            kvEl.Attribute("value").Value = strNewValue;
                            ConfigChanged = true;
                            Rlog("posname was blank, reset to: " + strNewValue);
                        }
                    }
                    catch { }
                    if (ConfigChanged)
                    {
                        config.Save(strFile);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Checking OCI Config File: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Adapters are walked in the order the system returns them. The first unicast IPv4 address
        /// that is neither loopback nor link-local wins, whatever adapter it belongs to. An empty
        /// string means none was found.
        /// </summary>
        private string getFirstIPv4Address()
        {
            foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (System.Net.NetworkInformation.IPAddressInformation ipadd in n.GetIPProperties().UnicastAddresses)
                {
                    if (ipadd.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) // Only want IPv4
                    {
                        //Only want the first one, which is the Local LAN address
                        if (!System.Net.IPAddress.IsLoopback(ipadd.Address)) // Skip loopback addresses
                        {
                            if (ipadd.Address.ToString().Substring(0, 7) != "169.254") // Skip APIPA addresses
                            {
                                return ipadd.Address.ToString();
                            }
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Runs on the UI thread. A user state of "downloadprogress" drives the small download bar.
        /// Any other state sets the main bar and the label, except that a negative percentage, such
        /// as the -10 from backgroundDownload, changes only the label. At the end,
        /// boolDownloadActive decides visibility and overrides the percentage-based choice. Every
        /// ReportProgress call here passes a string, which the cast expects.
        /// </summary>
        private void bwMainTaskLoop_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if ((string)e.UserState == "downloadprogress")
            {
                if (e.ProgressPercentage != 0)
                {
                    progressBar2.Visible = true;
                }
                else
                {
                    progressBar2.Visible = false;
                }
                // A report of 0 hides the bar and sets it to 0. A report of 1 skips the step-down
                // and sets only 1.
                if (e.ProgressPercentage > 1)
                {
                    progressBar2.Value = e.ProgressPercentage - 1;
                }
                progressBar2.Value = e.ProgressPercentage;
            }
            else
            {
                if (e.ProgressPercentage > -1)
                {
                    // For 60, the main bar is set to 60, then 59, then 60 again.
                    progressBar1.Value = e.ProgressPercentage;
                    if (progressBar1.Value > 1)
                    {
                        progressBar1.Value = progressBar1.Value - 1;
                    }
                    progressBar1.Value = e.ProgressPercentage;
                }
                label_Status.Text = e.UserState.ToString();
            }
            if (boolDownloadActive)
            {
                progressBar2.Visible = true;
            }
            else
            {
                progressBar2.Visible = false;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Runs whether the sequence finished, returned early for a restart, or ended in the outer
        /// catch.
        /// </summary>
        private void bwMainTaskLoop_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// GetTypeFromProgID returns null for a ProgID that is not registered, so ToString throws,
        /// the exception is logged, and false is returned.
        /// </summary>
        private bool testComObjectProgIdExists(string strProgID)
        {
            bool boolTypeExists = false;
            try
            {
                string typeCheck = Type.GetTypeFromProgID(strProgID).ToString();
                boolTypeExists = true;
            }
            catch (Exception ex)
            {
                String strMessage = ex.GetType().ToString() + ex.Message + Environment.NewLine + "An Error occurred while testing for the existence of: " + strProgID + Environment.NewLine + "Is " + strProgID + " already Installed?";
                Rlog(strMessage);
            }
            return boolTypeExists;
        }

        /// <summary>
        /// The component counts as present only if late-bound creation and the dynamic getversion
        /// call both succeed; any failure means it is not registered. regsvr32 runs silently with
        /// /s, elevated on Windows major version 6 and later. Exit code 5 gets the
        /// run-as-administrator hint.
        /// </summary>
        private void registerComObject(string strDllFullName)
        {
            bool boolTypeExists = false;
            try
            {
                Type objType = Type.GetTypeFromProgID("finestradata.FinestraData");
                dynamic objFinestraData = Activator.CreateInstance(objType);
                dllVersion = objFinestraData.getversion();
                Rlog("Found FinestraData Dll Version: " + dllVersion);
                boolTypeExists = true;
            }
            catch { }

            // Both operands are plain bools, so the non-short-circuit | gives the same result as
            // ||.
            if ((boolTypeExists == false) | (boolFinestraDataDLLChanged == true))
            {
                try
                {
                    string args = " /s  \"" + strDllFullName + "\"";
                    Process proc_regsvr32 = new Process();
                    proc_regsvr32.StartInfo.FileName = "regsvr32.exe";
                    proc_regsvr32.StartInfo.Arguments = args;
                    if (Environment.OSVersion.Version.Major >= 6)
                    {
                        proc_regsvr32.StartInfo.Verb = "runas";
                    }
                    proc_regsvr32.Start();
                    proc_regsvr32.WaitForExit();
                    int exitCode = proc_regsvr32.ExitCode;
                    if (exitCode != 0)
                    {
                        if (exitCode == 5)
                        {
                            Rlog("Could not register ideaorder.dll" + Environment.NewLine + "Try Running again as Administrator");
                            MessageBox.Show("Could not register ideaorder.dll" + Environment.NewLine + "Try Running again as Administrator", this.Text);
                        }
                        else
                        {
                            Rlog("regsvr32 returned error code: " + proc_regsvr32.ExitCode);
                            MessageBox.Show("regsvr32 returned error code: " + proc_regsvr32.ExitCode, this.Text);
                        }
                    }
                    proc_regsvr32.Close();
                }
                catch (Exception ex)
                {
                    Rlog("Could not register ideaorder.dll" + Environment.NewLine + ex.Message);
                    MessageBox.Show("Could not register ideaorder.dll" + Environment.NewLine + ex.Message, this.Text);
                }
            }
        }

        /// <summary>
        /// Downloads the folder index into the target folder. Each file entry gives a name, md5 and
        /// OverwriteOriginal. A missing file is always downloaded. An existing file is replaced
        /// only when OverwriteOriginal is true and its hash differs, and get_MD5 returns "" for an
        /// unreadable file, which counts as different. Each folder entry recurses into url/name and
        /// path\name. The return is true only if a file at this level was downloaded, since the
        /// recursive results are dropped. The index is deleted before and after.
        /// </summary>
        private bool CompareIndexToFolder(string url, string path, string[] kill_list)
        {
            if (boolDontReplacePayload) { return false; }

            bool boolreturn = false;
            XDocument xDocIndex;
            string strTempFile = "\\web_deployment_repository_index";
            string strRemoteFileName = "/web_deployment_repository_index";

            try
            {
                System.IO.File.Delete(path + strTempFile);
            }
            catch { }
            try
            {
                try
                {
                    if (!(System.IO.Directory.Exists(path)))
                    {
                        System.IO.Directory.CreateDirectory(path);
                    }
                }
                catch (Exception) { }

                backgroundDownload(url + strRemoteFileName, path + strTempFile, true);

                if (System.IO.File.Exists(path + strTempFile))
                {
                    try
                    {
                        xDocIndex = XDocument.Load(path + strTempFile);
                        try
                        {
                            foreach (XElement xel in xDocIndex.Descendants("file"))
                            {
                                string MD5 = xel.Element("md5").Value;
                                string fName = xel.Element("name").Value;
                                // Casting an XElement to bool throws if the element is missing or
                                // is not true or false. The exception is rewrapped below.
                                bool bOverwrite = (bool)xel.Element("OverwriteOriginal");
                                bool boolFileNeedsCheck = false;
                                if (System.IO.File.Exists(path + "\\" + fName))
                                {
                                    if (bOverwrite)
                                    {
                                        //check md5
                                        if (get_MD5(path + "\\" + fName) != MD5)
                                        {
                                            boolFileNeedsCheck = true;
                                            // Listed processes are stopped again for every changed
                                            // file, not once per folder.
                                            killProcByName(kill_list);
                                        }
                                    }
                                }
                                else
                                {
                                    boolFileNeedsCheck = true;
                                }
                                if (boolFileNeedsCheck)
                                {
                                    backgroundDownload(url + "/" + fName, path + "\\" + fName, true);
                                    boolreturn = true;
                                    if (fName == "finestradata.dll")
                                    {
                                        boolFinestraDataDLLChanged = true;
                                    }
                                }
                            }
                        }
                        catch (Exception ex1)
                        {
                            // A failed download rethrows from backgroundDownload and also lands
                            // here. The catch below then logs it, which skips the remaining files
                            // and every subfolder at this level.
                            throw new Exception("Error Reading or Processing File List: " + ex1.Message);
                        }
                        foreach (XElement xel in xDocIndex.Descendants("folder"))
                        {
                            string fName = xel.Element("name").Value;
                            CompareIndexToFolder(url + "/" + fName, path + "\\" + fName, kill_list);
                        }
                    }
                    catch (Exception ex) {
                        Rlog("Index: " + url + strRemoteFileName + " " + ex.Message); 
                    }
                }
            }
            catch (Exception ex) { Rlog("Index: " + url + strRemoteFileName + " " + ex.Message); }

            try
            {
                System.IO.File.Delete(path + strTempFile);
            }
            catch { }
            return boolreturn;
        }

        /// <summary>
        /// Empty names are skipped. An exception shows a message box and moves on to the next name,
        /// leaving any remaining processes of that name running.
        /// </summary>
        private void killProcByName(string[] kill_list)
        {
            foreach (string PName in kill_list)
            {
                if (PName != "")
                {
                    try
                    {
                        foreach (Process proc in Process.GetProcessesByName(PName))
                        {
                            proc.Kill();
                            Rlog("Killing " + PName);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// On an exception a message box is shown and the count reached so far is returned.
        /// </summary>
        private int getProcCountByName(string ProcName)
        {
            int ret = 0;
            try
            {
                foreach (Process proc in Process.GetProcessesByName(ProcName))
                {
                    ret += 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Reporting 1 on the download channel shows the small bar, and the closing report of 0
        /// hides it again. Any exception is logged by the outer catch and the sequence continues
        /// without an update.
        /// </summary>
        private void CheckForUpdate()
        {
            bwMainTaskLoop.ReportProgress(1, "downloadprogress");
            string md5fname, baseName, newName, remoteName;
            string tempPath = System.IO.Path.GetTempPath();
            try
            {
                //Current Version
                string currentRunningStartOrderClientExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string localStartOrderClient = strPosLocalPathRoot + "\\startOrderClient.exe";
                string serverStartOrderClient = strPosDataPathRoot + "\\OrderClient.exe";
                remoteName = "StartOrderClient.exe";
                baseName = tempPath + "\\" + remoteName;
                md5fname = baseName + ".md5";
                newName = tempPath + "\\Old_" + remoteName;

                // Hashes computed below are lowercase hex with the dashes removed: bytes 0A-FF
                // become "0aff". The downloaded file's first line is compared with them.
                System.IO.File.Delete(md5fname);
                // This is a blocking download with no progress reports. If it fails, the outer
                // catch skips all update steps.
                DownloadFile(strWebRoot + "StartOrderClient.exe.md5", md5fname);
                bwMainTaskLoop.ReportProgress(10, "downloadprogress");
                if (System.IO.File.Exists(md5fname))
                {
                    //md5web
                    string md5_Web;
                    using (TextReader reader = File.OpenText(md5fname))
                    {
                        md5_Web = reader.ReadLine();
                    }
                    // One hasher is reused for every file, and each ComputeHash call starts a
                    // fresh hash. The finally block disposes it.
                    MD5 md5_Hasher = MD5.Create();
                    try
                    {
                        string md5_Current, md5_Local, md5_Server;

                        // Open file for reading 
                        using (var fs = System.IO.File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location))
                        {
                            md5_Current = BitConverter.ToString(md5_Hasher.ComputeHash(fs)).Replace("-", "").ToLower();
                        }

                        //Download to Local POS Path
                        if (!(System.IO.File.Exists(localStartOrderClient)))
                        {
                            backgroundDownload(strWebRoot + remoteName, localStartOrderClient, true);
                        }
                        else
                        {
                            md5_Local = "";
                            // Open file for reading 
                            using (var fs = System.IO.File.OpenRead(localStartOrderClient))
                            {
                                md5_Local = BitConverter.ToString(md5_Hasher.ComputeHash(fs)).Replace("-", "").ToLower();
                            }

                            if (md5_Web != md5_Local)
                            {
                                backgroundDownload(strWebRoot + remoteName, localStartOrderClient, true);
                            }
                        }

                        //Download to "Server" paths, or where ever they find the POS EXE
                        string strServerPath = strPosDataPath + "\\..";

                        string strServerExe = strServerPath + "\\OrderClient.exe";
                        if(!System.IO.File.Exists(strServerExe))
                        {
                            backgroundDownload(strWebRoot + remoteName, strServerExe, true);
                        }
                        else
                        {
                            md5_Server = "";
                            // Open file for reading 
                            using (var fs = System.IO.File.OpenRead(strServerExe))
                            {
                                md5_Server = BitConverter.ToString(md5_Hasher.ComputeHash(fs)).Replace("-", "").ToLower();
                            }

                            if (md5_Web != md5_Server)
                            {
                                //Save the old file
                                try
                                {
                                    try
                                    {
                                        System.IO.File.Delete(strServerExe + ".back");
                                    }
                                    catch { }
                                    System.IO.File.Move(strServerExe, strServerExe + ".back");
                                }
                                catch (Exception eEx1)
                                {
                                    Rlog("Error Moving Old Server Copy: " + eEx1.Message);
                                }

                                try
                                {
                                    backgroundDownload(strWebRoot + remoteName, strServerExe, true);
                                }
                                catch (Exception eEx2)
                                {
                                    Rlog("Error replacing Server Copy: " + eEx2.Message);
                                }
                            }
                        }

                        //The above may have been done without restarting this EXE
                        if (md5_Current != md5_Web.ToLower())
                        {
                            //DILEMA: this is just a download, if it is different, the we update
                            Rlog("md5_Current is different from the md5_Web");
                            try
                            {
                                // File.Move throws when the target exists, so the Old_ file from
                                // an earlier update is removed before the rename below.
                                System.IO.File.Delete(newName);
                                backgroundDownload(strWebRoot + remoteName, baseName, true);
                                using (var fs = System.IO.File.OpenRead(baseName))
                                {
                                    md5_Local = BitConverter.ToString(md5_Hasher.ComputeHash(fs)).Replace("-", "").ToLower();
                                }

                                // The local copy is overwritten from the temp download only when
                                // this process is not running from that same path, compared
                                // case-insensitively.
                                if (localStartOrderClient.ToLower() != currentRunningStartOrderClientExe.ToLower())
                                {
                                    try
                                    {
                                        Rlog(currentRunningStartOrderClientExe + Environment.NewLine + "Copy " + baseName + " to " + localStartOrderClient);
                                        System.IO.File.Copy(baseName, localStartOrderClient, true);
                                    }
                                    catch (Exception eEx3)
                                    {
                                        Rlog("Copy to " + localStartOrderClient + " : " + eEx3.Message);
                                    }
                                }

                                try
                                {
                                    Rlog(currentRunningStartOrderClientExe + Environment.NewLine + "Copy " + baseName + " to " + serverStartOrderClient);
                                    System.IO.File.Copy(baseName, serverStartOrderClient, true);
                                }
                                catch (Exception eEx4)
                                {
                                    Rlog("Copy to " + serverStartOrderClient + " : " + eEx4.Message);
                                }

                                Rlog(md5_Local + " : " + md5_Current);
                                // The running file is swapped only when the fresh download really
                                // differs. It is renamed to the Old_ name, the new file is copied
                                // into its place and started, and then the flag is set and Exit is
                                // requested.
                                if (md5_Local != md5_Current)
                                {
                                    System.IO.File.Move(currentRunningStartOrderClientExe, newName);
                                    System.IO.File.Copy(baseName, currentRunningStartOrderClientExe, true);
                                    Rlog("This application has been updated and must restart");
                                    Process.Start(currentRunningStartOrderClientExe);
                                    boolRestarting = true;
                                    Application.Exit();
                                }
                                else
                                {
                                    Rlog("MD5 indicated a download was required, but the downloaded file matched the original");
                                }

                                // The temp download is removed in both cases.
                                System.IO.File.Delete(baseName);
                            }
                            catch (Exception ex3)
                            {
                                Rlog("Replace Exception: " + ex3.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Rlog("CheckForUpdate untraspped Error: " + ex.Message);
                        bwMainTaskLoop.ReportProgress(99, "downloadprogress");
                    }
                    finally
                    {
                        if (md5_Hasher != null)
                        {
                            md5_Hasher.Dispose();
                        }
                    }
                }
                else
                {
                    Rlog(md5fname + ": md5 for StartOC did not exist");
                }


                // If the local copy still does not exist, for example because its download failed,
                // the running executable is copied there instead.
                if (!(System.IO.File.Exists(localStartOrderClient)))
                {
                    try
                    {
                        Rlog(currentRunningStartOrderClientExe + Environment.NewLine + "Copy " + currentRunningStartOrderClientExe + " to " + localStartOrderClient);
                        // Copy this to local POS
                        System.IO.File.Copy(currentRunningStartOrderClientExe, localStartOrderClient, true);
                    }
                    catch (Exception eEx5)
                    {
                        Rlog("Copy to " + localStartOrderClient + " : " + eEx5.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Rlog(ex.Message);
            }
            bwMainTaskLoop.ReportProgress(0, "downloadprogress");
        }

        /// <summary>
        /// Lines look like "MACHINE (3) 9:05:07 text", with the hour left unpadded. The counter is
        /// also passed as the last argument of putAsync.
        /// </summary>
        private void Rlog(string strMessage)
        {
            rlog_counter += 1;
            string now = System.DateTime.Now.Hour.ToString() + ":" + System.DateTime.Now.Minute.ToString().PadLeft(2, '0') + ":" + System.DateTime.Now.Second.ToString().PadLeft(2, '0');
            myRlog.putAsync(strRlogHost, "startOrderClient (.net) 1.0", "LogMessage", Environment.MachineName + " (" + rlog_counter.ToString() + ") " + now + " " + strMessage, rlog_counter);
        }

        private void DownloadFile(string strUnc, string strDestination)
        {
            WebClient myWebClient = new WebClient();
            myWebClient.DownloadFile(new Uri(strUnc), strDestination);
        }

        /// <summary>
        /// The label shows "Downloading " plus the last URL segment, so ".../oci/OCInterface.exe"
        /// appears as "Downloading OCInterface.exe". The -10 leaves the main bar unchanged. The
        /// loop polls every 10 ms until the client is idle and BD_Completed has stored its result,
        /// so the call blocks like a synchronous download. Any download error is rethrown to the
        /// caller.
        /// </summary>
        private void backgroundDownload(string strUnc, string strDestination, bool wait_for_complete)
        {
            bwMainTaskLoop.ReportProgress(-10, "Downloading " + strUnc.Substring(strUnc.LastIndexOf("/")+1, strUnc.Length - strUnc.LastIndexOf("/")-1));
            boolDownloadActive = true;
            downloadCompleted = null;
            WebClient client = new WebClient();
            client.DownloadFileCompleted += BD_Completed;
            client.DownloadProgressChanged += BD_ProgressChanged;
            client.DownloadFileAsync(new Uri(strUnc), strDestination);
            while (client.IsBusy || downloadCompleted == null)
            {
                System.Threading.Thread.Sleep(10);
                Application.DoEvents();
            }
            boolDownloadActive = false;
            if (downloadCompleted.Error != null)
            {
                throw downloadCompleted.Error;
            }
        }

        /// <summary>
        /// Reports one less, then the real value: 45 gives 44 then 45, and 0 gives 0 twice.
        /// </summary>
        private void BD_ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                int intPercent = e.ProgressPercentage - 1;
                if (intPercent < 0)
                {
                    intPercent = 0;
                }
                bwMainTaskLoop.ReportProgress(intPercent, "downloadprogress");
                bwMainTaskLoop.ReportProgress(e.ProgressPercentage, "downloadprogress");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Storing the arguments ends the wait loop in backgroundDownload. The report of 0 resets
        /// the download bar.
        /// </summary>
        private void BD_Completed(object sender, AsyncCompletedEventArgs e)
        {
            downloadCompleted = e;
            bwMainTaskLoop.ReportProgress(0, "downloadprogress");
        }

        /// <summary>
        /// Returns the lowercase hex hash, or "" when the file cannot be opened or read.
        /// </summary>
        private string get_MD5(string path_of_file)
        {
            string strmd5Out = "";
            using (MD5 md5_Hasher = MD5.Create())
            {
                try
                {
                    using (var fs = File.OpenRead(path_of_file))
                    {
                        strmd5Out = BitConverter.ToString(md5_Hasher.ComputeHash(fs)).Replace("-", "").ToLower();
                    }
                }
                catch
                {
                }
            }
            return strmd5Out;
        }
    }
}
