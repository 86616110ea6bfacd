using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CodeOrganizer
{
	/// <summary>
	/// Summary description for MatchForm.
	/// </summary>
	public class MatchForm : Form
	{
		/// <summary>
		/// Releases the designer component container only on an explicit dispose; the finalizer
		/// path skips it because managed objects may already be gone.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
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
			this.SuspendLayout();
			// 
			// MatchForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CausesValidation = false;
			this.ClientSize = new System.Drawing.Size(224, 165);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MatchForm";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Stays null while the form has no designer components, hence the null check in Dispose.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public MatchForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
	}
}
