// Stand-in for Microsoft.WindowsMobile.Forms.ChooseContactDialog and
// Microsoft.WindowsMobile.PocketOutlook.Contact: there is no Outlook Mobile contact store here, so
// the user types the contact's number or e-mail address in a plain Windows Forms dialog.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;

namespace Microsoft.WindowsMobile.PocketOutlook
{
	public class Contact
	{
		public string MobileTelephoneNumber { get; set; }
		public string Email1Address { get; set; }
	}
}

namespace Microsoft.WindowsMobile.Forms
{
	public class ChooseContactDialog
	{
		public bool ChooseContactOnly { get; set; }
		public bool HideNew { get; set; }
		public string Title { get; set; }
		public Contact SelectedContact { get; private set; }

		/// <summary>
		/// OK with an entry containing '@' gives a contact with that e-mail address, any other
		/// entry a contact with that mobile number.
		/// </summary>
		public DialogResult ShowDialog()
		{
			using (Form form = new Form())
			{
				Label label = new Label();
				TextBox box = new TextBox();
				Button ok = new Button(), cancel = new Button();
				form.Text = Title;
				form.ClientSize = new Size(220, 90);
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				label.Text = "Mobile number or e-mail address:";
				label.SetBounds(8, 8, 204, 16);
				box.SetBounds(8, 28, 204, 20);
				ok.Text = "OK";
				ok.DialogResult = DialogResult.OK;
				ok.SetBounds(56, 58, 75, 23);
				cancel.Text = "Cancel";
				cancel.DialogResult = DialogResult.Cancel;
				cancel.SetBounds(137, 58, 75, 23);
				form.Controls.AddRange(new Control[] { label, box, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				DialogResult result = form.ShowDialog();
				if (result == DialogResult.OK)
				{
					SelectedContact = new Contact();
					if (box.Text.IndexOf('@') >= 0)
						SelectedContact.Email1Address = box.Text.Trim();
					else
						SelectedContact.MobileTelephoneNumber = box.Text.Trim();
				}
				return result;
			}
		}
	}
}
