// Stand-in for Windows' certificate picker, X509Certificate2UI.SelectFromCollection, which Mono does not
// implement (it throws NotImplementedException there): a small WinForms dialog with the given title and
// message, the certificates listed with the first one selected, OK and Cancel.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection };
            list.Columns.Add("Subject", 220);
            list.Columns.Add("Issuer", 160);
            list.Columns.Add("Valid to", 100);
            foreach (X509Certificate2 certificate in certificates)
            {
                list.Items.Add(new ListViewItem(new[] { certificate.Subject, certificate.Issuer, certificate.NotAfter.ToShortDateString() }) { Tag = certificate });
            }
            if (list.Items.Count > 0) list.Items[0].Selected = true;

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            using var dialog = new Form { Text = title, Width = 520, Height = 320, StartPosition = FormStartPosition.CenterScreen, AcceptButton = ok, CancelButton = cancel, TopMost = true };
            dialog.Controls.Add(list);
            dialog.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 28 });
            dialog.Controls.Add(buttons);

            var selected = new X509Certificate2Collection();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                foreach (ListViewItem item in list.SelectedItems)
                    selected.Add((X509Certificate2)item.Tag);
            }
            return selected;
        }
    }
}
