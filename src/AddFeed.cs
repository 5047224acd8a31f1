/*
 * Shows a fixed-size modal dialog with one text box for a feed address. Clicking OK copies the
 * typed text into localNewFeed, and the button's DialogResult then closes the dialog. Cancel
 * leaves the field untouched. Enter and Escape trigger OK and Cancel through AcceptButton and
 * CancelButton.
 */
using System;
using System.Windows.Forms;

namespace PodBot
{
	/// <summary>
	/// Modal dialog that asks for the address of a new feed; Form1 reads it from localNewFeed
	/// once OK is chosen.
	/// </summary>
	public class AddFeed : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblNewFeed;
		private System.Windows.Forms.TextBox _txtNewFeed;
		private System.Windows.Forms.Button _btnOK;
		private System.Windows.Forms.Button _btnCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Stays null unless OK is clicked, so null here means the dialog was cancelled or closed.
		/// </summary>
		public string localNewFeed = null;

		public AddFeed()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblNewFeed = new System.Windows.Forms.Label();
			this._txtNewFeed = new System.Windows.Forms.TextBox();
			this._btnOK = new System.Windows.Forms.Button();
			this._btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblNewFeed
			// 
			this.lblNewFeed.ForeColor = System.Drawing.Color.Blue;
			this.lblNewFeed.Location = new System.Drawing.Point(16, 8);
			this.lblNewFeed.Name = "lblNewFeed";
			this.lblNewFeed.Size = new System.Drawing.Size(120, 16);
			this.lblNewFeed.TabIndex = 0;
			this.lblNewFeed.Text = "Feed Address:";
			// 
			// _txtNewFeed
			// 
			this._txtNewFeed.Location = new System.Drawing.Point(16, 24);
			this._txtNewFeed.Name = "_txtNewFeed";
			this._txtNewFeed.Size = new System.Drawing.Size(328, 20);
			this._txtNewFeed.TabIndex = 1;
			this._txtNewFeed.Text = "";
			// 
			// _btnOK
			// 
			this._btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._btnOK.ForeColor = System.Drawing.Color.Blue;
			this._btnOK.Location = new System.Drawing.Point(188, 56);
			this._btnOK.Name = "_btnOK";
			this._btnOK.TabIndex = 2;
			this._btnOK.Text = "OK";
			this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
			// 
			// _btnCancel
			// 
			this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._btnCancel.ForeColor = System.Drawing.Color.Blue;
			this._btnCancel.Location = new System.Drawing.Point(269, 56);
			this._btnCancel.Name = "_btnCancel";
			this._btnCancel.TabIndex = 3;
			this._btnCancel.Text = "Cancel";
			// 
			// AddFeed
			// 
			this.AcceptButton = this._btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.LightSteelBlue;
			this.CancelButton = this._btnCancel;
			this.ClientSize = new System.Drawing.Size(360, 88);
			this.Controls.Add(this._btnCancel);
			this.Controls.Add(this._btnOK);
			this.Controls.Add(this._txtNewFeed);
			this.Controls.Add(this.lblNewFeed);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddFeed";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Feed";
			this.ResumeLayout(false);

		}
		#endregion

		private void _btnOK_Click(object sender, System.EventArgs e)
		{
			// Copies the text exactly as typed, with no trimming or checking. A blank box gives an
			// empty string, not null.
			localNewFeed = _txtNewFeed.Text;
		}
	}
}
