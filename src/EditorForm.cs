using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace WebTracker {
	public class EditorForm : System.Windows.Forms.Form {
		private System.Windows.Forms.Panel urlPanel;
		private System.Windows.Forms.Label urlLabel;
		private System.Windows.Forms.TextBox urlTextBox;
		private System.Windows.Forms.Button grabButton;
		private WebTracker.Canvas pageCanvas;
		private System.ComponentModel.Container components = null;

		private WebPageNotification notification = new WebPageNotification();
		private GenericProgressForm progressForm;

		public EditorForm() { InitializeComponent();
		}
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.urlPanel = new System.Windows.Forms.Panel();
			this.urlLabel = new System.Windows.Forms.Label();
			this.urlTextBox = new System.Windows.Forms.TextBox();
			this.grabButton = new System.Windows.Forms.Button();
			this.pageCanvas = new WebTracker.Canvas();
			this.urlPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// urlPanel
			// 
			this.urlPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.grabButton,
																				   this.urlTextBox,
																				   this.urlLabel});
			this.urlPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.urlPanel.Name = "urlPanel";
			this.urlPanel.Size = new System.Drawing.Size(800, 32);
			this.urlPanel.TabIndex = 0;
			// 
			// urlLabel
			// 
			this.urlLabel.Location = new System.Drawing.Point(8, 8);
			this.urlLabel.Name = "urlLabel";
			this.urlLabel.Size = new System.Drawing.Size(32, 16);
			this.urlLabel.TabIndex = 0;
			this.urlLabel.Text = "URL:";
			// 
			// urlTextBox
			// 
			this.urlTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.urlTextBox.Location = new System.Drawing.Point(40, 6);
			this.urlTextBox.Name = "urlTextBox";
			this.urlTextBox.Size = new System.Drawing.Size(672, 20);
			this.urlTextBox.TabIndex = 1;
			this.urlTextBox.Text = "";
			// 
			// grabButton
			// 
			this.grabButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.grabButton.Location = new System.Drawing.Point(720, 4);
			this.grabButton.Name = "grabButton";
			this.grabButton.TabIndex = 2;
			this.grabButton.Text = "Grab";
			this.grabButton.Click += new System.EventHandler(this.grabButton_Click);
			// 
			// pageCanvas
			// 
			this.pageCanvas.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pageCanvas.Name = "pageCanvas";
			this.pageCanvas.TabIndex = 1;
			// 
			// EditorForm
			// 
			this.AcceptButton = this.grabButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(800, 600);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pageCanvas,
																		  this.urlPanel});
			this.Name = "EditorForm";
			this.Text = "Web Tracker";
			this.urlPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void grabButton_Click(object sender, System.EventArgs e) {
			notification.Url = urlTextBox.Text;
			UpdateNotification();
		}

		/// <summary>
		/// Runs notification.Update on a background thread while GenericProgressForm shows; the
		/// disabled canvas draws grey until the new page is in.
		/// </summary>
		private void UpdateNotification() {
			pageCanvas.Enabled = false;
			progressForm = new GenericProgressForm();
			new Thread(new ThreadStart(this.update_Run)).Start();
			progressForm.ShowDialog(this);
			progressForm.Dispose();
			pageCanvas.Image = notification.Image;
			pageCanvas.Enabled = true;
			Text = notification.Title;
		}

		private void update_Run() {
			try {
				notification.Update();
			}
			finally {
				BeginInvoke(new EventHandler(this.update_Done));
			}
		}

		private void update_Done(object sender, System.EventArgs e) {
			progressForm.Close();
		}
	}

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
