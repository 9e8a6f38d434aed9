/*
 * Starts the signer. It exits with a message when another process of the same name is running,
 * forces TLS 1.2 for .NET web requests, starts the HTTP service on its own thread and then runs
 * the Windows Forms loop around SigningToolContext. Any startup exception is shown in a message
 * box before exiting.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Renredex.SignForElo.Client.DesktopSigner.Service;

namespace Renredex.SignForElo.Client.DesktopSigner
{
    public class Program
    {
        /// <summary>Hlavní vstupní bod aplikace.</summary>
        [STAThread]
        private static void Main()
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                Process runningProcess = Process.GetProcesses().Where(delegate (Process process)
                {
                    // Matching is by process name only, and this process is excluded by its Id, so
                    // any other program with the same executable name also blocks startup.
                    return process.Id != current.Id && process.ProcessName.Equals(current.ProcessName, StringComparison.Ordinal);
                }).FirstOrDefault();
                if (runningProcess != null)
                {
                    MessageBox.Show("Aplikace DesktopSigner je již spuštěna.", "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }
                // Set before any request is made, so it also covers the OCSP and CRL downloads
                // that DesktopHelper sends through WebRequest.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                Thread httpThread = new Thread(RestService.ExecuteHttp);
                httpThread.Start();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SigningToolContext());
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Chyba startu aplikace", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }
    }
}
