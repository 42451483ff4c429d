/*
 * Starts the program. Main runs an editor window as the main form, while a hidden MainForm
 * supplies a tray icon whose menu opens more editor windows or quits. Windows opened from the tray
 * are tracked in childForms and dropped when they close. Quit closes each of them, then the hidden
 * form, and exits.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace WebTracker {
	public class MainForm : System.Windows.Forms.Form {
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem windowsMenuItem;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem quitMenuItem;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.MenuItem newWindowMenuItem;
		private System.ComponentModel.IContainer components;

		private ArrayList childForms = new ArrayList();

		public MainForm() { InitializeComponent(); }

		[STAThread]
		static void Main() {
			Application.EnableVisualStyles();
			Application.DoEvents();
			EditorForm mainForm = new EditorForm();
			// The MainForm is never shown; creating it puts up the tray icon, and the using block
			// disposes it once the run loop ends.
			using (new MainForm())
				Application.Run (mainForm);
		}
		
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) components.Dispose();
				notifyIcon1.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.windowsMenuItem = new System.Windows.Forms.MenuItem();
			this.newWindowMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.quitMenuItem = new System.Windows.Forms.MenuItem();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.windowsMenuItem,
																						 this.menuItem4,
																						 this.quitMenuItem});
			// 
			// windowsMenuItem
			// 
			this.windowsMenuItem.Index = 0;
			this.windowsMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.newWindowMenuItem});
			this.windowsMenuItem.Text = "Windows";
			// 
			// newWindowMenuItem
			// 
			this.newWindowMenuItem.Index = 0;
			this.newWindowMenuItem.Text = "New...";
			this.newWindowMenuItem.Click += new System.EventHandler(this.newWindowMenuItem_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 1;
			this.menuItem4.Text = "-";
			// 
			// quitMenuItem
			// 
			this.quitMenuItem.Index = 2;
			this.quitMenuItem.Text = "Quit";
			this.quitMenuItem.Click += new System.EventHandler(this.quitMenuItem_Click);
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenu = this.contextMenu1;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "Web Page Notifications";
			this.notifyIcon1.Visible = true;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "MainForm";
		}
		#endregion


	private void newWindowMenuItem_Click(object sender, System.EventArgs e) {
		EditorForm f = new EditorForm();
		childForms.Add (f);
		f.Closed += new EventHandler (this.f_Closed);
		f.Show();
	}
		
	private void quitMenuItem_Click(object sender, System.EventArgs e) {
		ArrayList a = childForms;
		// The list is swapped out first, because each window's Closed handler removes it from
		// childForms during the loop.
		childForms = new ArrayList();
		foreach (EditorForm f in a)
			f.Close();				
		this.Close ();
		Application.DoEvents();
		Application.Exit ();
	}
		
	private void f_Closed (object sender, EventArgs e) {
		childForms.Remove (sender as Form);
	}
	
	}
}
