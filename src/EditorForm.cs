using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace WebTracker {
	public class GenericProgressForm : System.Windows.Forms.Form {
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Timer timer1;
		private System.ComponentModel.IContainer components;
		public GenericProgressForm() { InitializeComponent();
		}
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(224, 72);
			this.label1.TabIndex = 0;
			this.label1.Text = "Please wait... a background thread is working on your request. It may take a whil" +
				"e to complete.";
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(16, 96);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(224, 23);
			this.progressBar1.TabIndex = 1;
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 700;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// GenericProgressForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(250, 136);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.progressBar1,
																		  this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GenericProgressForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Testing...";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Advances the bar by Step and wraps back to Minimum at the top, so it loops for as long
		/// as the dialog is open. With 0..100 and Step 10, Value 90 gives (90 + 10) % 100 = 0.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e) {
			int range = progressBar1.Maximum - progressBar1.Minimum;
			int step  = progressBar1.Step;
			progressBar1.Value = Math.Max(progressBar1.Minimum,
				Math.Min(progressBar1.Maximum,
					progressBar1.Minimum + ((progressBar1.Value - progressBar1.Minimum + step) % range)));
		}
		/// <summary>
		/// Replaces the whole label text, including the default wait message.
		/// </summary>
		public string Caption {
			get { return label1.Text; }
			set { label1.Text = value; }
		}
	}

	public class ImagePreviewForm : System.Windows.Forms.Form {
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// The form is disposed once the modal call returns, so the result is the only thing the
		/// caller gets back.
		/// </summary>
		public static DialogResult Show (Image image) {
			using (ImagePreviewForm f = new ImagePreviewForm (image)) {
				return f.ShowDialog();
			}
		}
		public static DialogResult Show (IWin32Window owner, Image image) {
			using (ImagePreviewForm f = new ImagePreviewForm (image)) {
				return f.ShowDialog (owner);
			}
		}
		
		private System.ComponentModel.Container components = null;
		private ImagePreviewForm (Image image) {
			InitializeComponent();
			pictureBox1.Image= image;
			
			// Leaves a 40 px margin around the image, plus 23 px for the button and a 20 px bottom
			// margin. A 200x100 image gives a 280x223 client area.
			Size total = new Size (image.Width + 80, image.Height + 80 + 23 + 20);
			this.ClientSize = total;
			pictureBox1.Location= new Point (40, 40);
			// Centres the button horizontally and keeps it 20 px above the bottom edge. In the
			// 280x223 example it sits at y = 180.
			button1.Location = new Point ((total.Width - button1.Width) / 2, total.Height - 20 - 23);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) 
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.pictureBox1.BackColor = System.Drawing.Color.Bisque;
			this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pictureBox1.Location = new System.Drawing.Point(96, 111);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// button1
			// 
			this.button1.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.button1.Location = new System.Drawing.Point(109, 232);
			this.button1.Name = "button1";
			this.button1.TabIndex = 1;
			this.button1.Text = "Close";
			// 
			// ImagePreviewForm
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Thistle;
			this.CancelButton = this.button1;
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.button1,
																		  this.pictureBox1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ImagePreviewForm";
			this.Text = "Preivew";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
