/*
 * Reserves, at setup time, the HTTP URL on port 9797 for every host name and all users through
 * netsh, and deletes that reservation at uninstall. Install and Uninstall each run the base step
 * first, then start netsh with a hidden window, wait for it and treat a nonzero exit code as an
 * error. Every error, including a failure to start netsh, is shown in a message box and swallowed,
 * so setup goes on instead of rolling back.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows.Forms;

namespace Renredex.SignForElo.Client.DesktopSigner
{
	[RunInstaller(true)]
	public class AclUrlInstaller : Installer
	{
		private System.ComponentModel.IContainer components;

		public AclUrlInstaller()
		{
			InitializeComponent();
		}

		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			try
			{
				ProcessStartInfo processStartInfo = new ProcessStartInfo();
				processStartInfo.FileName = "netsh";
				processStartInfo.Arguments = "http add urlacl url=http://+:9797/ user=everyone";
				processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				Process p = Process.Start(processStartInfo);
				// ExitCode cannot be read while netsh is still running, so the wait has to come
				// first.
				p.WaitForExit();
				if (p.ExitCode != 0)
				{
					throw new InstallException("netsh exit code " + p.ExitCode);
				}
			}
			catch (System.Exception e)
			{
				MessageBox.Show("Install error #1 " + e.Message + " during adding NETSH HTTP.", "Instalation error.", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);

			try
			{
				ProcessStartInfo processStartInfo = new ProcessStartInfo();
				processStartInfo.FileName = "netsh";
				// The URL must match the one reserved in Install exactly, or netsh finds no
				// reservation to delete.
				processStartInfo.Arguments = "http delete urlacl url=http://+:9797/";
				processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				Process p = Process.Start(processStartInfo);
				p.WaitForExit();
				if (p.ExitCode != 0)
				{
					throw new InstallException("netsh exit code " + p.ExitCode);
				}
			}
			catch (System.Exception e)
			{
				MessageBox.Show("Uninstall error #1 " + e.Message + " during removing NETSH HTTP.", "Instalation error.", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
	}
}
