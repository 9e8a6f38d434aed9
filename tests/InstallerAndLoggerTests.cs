/*
 * Tests AclUrlInstaller against a netsh script found in a stubs folder. That folder goes first on
 * PATH, and NETSH_URLACL_FILE tells the script where to record reservations. Also checks that
 * Logger writes to the registry-configured file only while LogEnabled is 1. Environment variables
 * and registry values are restored in finally blocks.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Renredex.SignForElo.Client.DesktopSigner.ui;
using Xunit;

namespace Renredex.SignForElo.Client.DesktopSigner.Tests
{
    public class InstallerAndLoggerTests
    {
        [Fact]
        public void InstallReservesTheUrlAndUninstallReleasesIt()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // This walks up from the test binaries' folder until a folder containing stubs/netsh
            // is found.
            while (!File.Exists(Path.Combine(stubs, "stubs", "netsh")))
            {
                // TrimEnd drops the trailing slash of BaseDirectory, so GetDirectoryName goes up
                // one level; for example, /a/b/bin/ becomes /a/b/bin, then /a/b.
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            string reservations = Path.GetTempFileName();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The entries are joined with a colon, as on Unix, so the stub netsh is found before
            // any other.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + path);
            Environment.SetEnvironmentVariable("NETSH_URLACL_FILE", reservations);
            try
            {
                AclUrlInstaller installer = new AclUrlInstaller();
                installer.Install(new Hashtable());
                // The first Install records one reservation: port 9797 on every host for everyone.
                Assert.Equal(new[] { "http://+:9797/ everyone" }, File.ReadAllLines(reservations));
                // The second Install is expected to fail in netsh, show an error box titled
                // 'Instalation error.' and wait on it, so this task watches for the box and closes
                // it.
                Task<bool> closed = Task.Run(() =>
                {
                    Form errorBox = HttpApiTests.WaitForForm(f => f.Text == "Instalation error.", TimeSpan.FromSeconds(10));
                    if (errorBox == null)
                    {
                        return false;
                    }
                    errorBox.Invoke((MethodInvoker)errorBox.Close);
                    return true;
                });
                installer.Install(new Hashtable());
                Assert.True(closed.Result, "a second reservation of the URL failed in netsh and no error was shown");
                // Uninstall must remove the reservation, which leaves the file empty.
                installer.Uninstall(new Hashtable());
                Assert.Empty(File.ReadAllLines(reservations));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("NETSH_URLACL_FILE", null);
                File.Delete(reservations);
            }
        }

        [Fact]
        public void LoggerWritesOnlyWhenTheRegistryEnablesIt()
        {
            RegistryKey settings = DesktopHelper.GetParent(Application.UserAppDataRegistry);
            string logFile = Path.GetTempFileName();
            settings.SetValue("LogFile", logFile);
            // LogEnabled is changed between the two calls, so the second call must see the new
            // value 0 and write nothing.
            settings.SetValue("LogEnabled", 1);
            try
            {
                Logger.Error("Podpis selhal");
                settings.SetValue("LogEnabled", 0);
                Logger.Error("Nezapisovat");
                string[] lines = File.ReadAllLines(logFile);
                Assert.Single(lines);
                // Each line holds an ISO 8601 timestamp with its UTC offset, then the level and
                // the message.
                Assert.Matches(@"^\d{4}-\d\d-\d\dT[\d:.]+[+-]\d\d:\d\d Error: Podpis selhal$", lines[0]);
            }
            finally
            {
                settings.DeleteValue("LogFile");
                settings.DeleteValue("LogEnabled");
                File.Delete(logFile);
            }
        }
    }
}
