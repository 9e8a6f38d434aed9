// Stand-in for Windows' own certificate picker (X509Certificate2UI in System.Security), which Mono does not
// implement: a plain dialog with the title and message, the certificates listed, OK and Cancel.
// It holds only what DesktopHelper.GetCertificateByUI calls; the project compiles it when not building on Windows.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// Only SingleSelection is declared here, whereas the System.Security enum also has
    /// MultiSelection.
    /// </summary>
    public enum X509SelectionFlag
    {
        SingleSelection
    }

    public static class X509Certificate2UI
    {
        /// <summary>
        /// The selectionFlag argument is ignored, and at most one certificate comes back, while the
        /// System.Security method returns several under MultiSelection.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            using (Form dialog = new Form())
            {
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
                list.Columns.Add("Vydáno pro", 200);
                list.Columns.Add("Vydal", 200);
                list.Columns.Add("Platnost do", 100);
                foreach (X509Certificate2 certificate in certificates)
                {
                    ListViewItem item = new ListViewItem(new[] { certificate.GetNameInfo(X509NameType.SimpleName, false), certificate.GetNameInfo(X509NameType.SimpleName, true), certificate.NotAfter.ToShortDateString() });
                    item.Tag = certificate;
                    list.Items.Add(item);
                }
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Storno", DialogResult = DialogResult.Cancel };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                dialog.Controls.Add(list);
                dialog.Controls.Add(new Label { Dock = DockStyle.Top, Text = message, Height = 30 });
                dialog.Controls.Add(buttons);
                dialog.Text = title;
                dialog.Size = new Drawing.Size(540, 320);
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.TopMost = true;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;

                X509Certificate2Collection selected = new X509Certificate2Collection();
                if (dialog.ShowDialog(Control.FromHandle(hwndParent)) == DialogResult.OK && list.SelectedItems.Count > 0)
                {
                    selected.Add((X509Certificate2)list.SelectedItems[0].Tag);
                }
                return selected;
            }
        }
    }
}
