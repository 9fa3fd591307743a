/*
 * Entry point that runs the WinForms message loop with Start_OC_OCI as the main window.
 */
using System;
using System.Windows.Forms;
using System.Web.Services;
using System.Net.NetworkInformation;
using FinestraSettings;
using FoxDB;
using HostMaint;
using StartOrderClient.ca.rennolor.calls;

namespace StartOrderClient
{
    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment for COM-based features such as dialogs and
        /// the clipboard.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Start_OC_OCI());
        }
    }
}
