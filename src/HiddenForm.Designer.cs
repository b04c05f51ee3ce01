using System.Drawing;
using System.Windows.Forms;

namespace IFSAurenaAgent
{
	class HiddenForm : Form
	{
		public HiddenForm()
		{
		}

		protected override void SetVisibleCore(bool value)
		{
			if (!this.IsHandleCreated)
			{
				this.CreateHandle();
				value = false;
			}
			base.SetVisibleCore(value);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HiddenForm));
			this.SuspendLayout();
			// 
			// HiddenForm
			// 
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.ClientSize = new System.Drawing.Size(120, 0);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "HiddenForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.TopMost = true;
			this.ResumeLayout(false);
		}
	}
}
