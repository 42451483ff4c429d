/*
 * An editor window for a page-watching setup. The user enters a page address and grabs it on a
 * background thread while a modal progress box runs. The user then draws copy, change and landmark
 * regions as shapes over the page image. Each shape's Tag holds its region, and canvas events
 * write the shape's bounds back into that region. Copy regions also get a second shape on the
 * right-hand thumbnail canvas, which shows their slice of the page at a chosen destination. A
 * timer repeats the grab at the chosen interval, and menus open, save, reorder, delete and preview
 * regions.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Collections;

namespace WebTracker {
	/// <summary>
	/// Holds one notification at a time, and every shape on both canvases is built from that
	/// notification's regions.
	/// </summary>
	public class EditorForm : System.Windows.Forms.Form {
		private System.Windows.Forms.Panel urlPanel;
		private System.Windows.Forms.Label urlLabel;
		private System.Windows.Forms.TextBox urlTextBox;
		private System.Windows.Forms.Button grabButton;
		private System.Windows.Forms.Label intervalLabel;
		private System.Windows.Forms.NumericUpDown intervalUpDown;
		private System.Windows.Forms.Timer updateTimer;
		private WebTracker.Canvas pageCanvas;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem fileMenuItem;
		private System.Windows.Forms.MenuItem openMenuItem;
		private System.Windows.Forms.MenuItem saveAsMenuItem;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem closeMenuItem;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.MenuItem regionsMenuItem;
		private System.Windows.Forms.MenuItem newCopyRegionMenuItem;
		private System.Windows.Forms.MenuItem newChangeRegionMenuItem;
		private System.Windows.Forms.MenuItem newLandmarkRegionMenuItem;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem selectAllMenuItem;
		private System.Windows.Forms.ContextMenu canvasContextMenu;
		private System.Windows.Forms.MenuItem deleteMenuItem;
		private System.Windows.Forms.MenuItem bringToFrontMenuItem;
		private System.Windows.Forms.MenuItem sendToBackMenuItem;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem showDifferenceMenuItem;
		private System.Windows.Forms.MenuItem notificationMenuItem;
		private System.Windows.Forms.MenuItem fullPageThumbnailMenuItem;
		private System.Windows.Forms.MenuItem previewMenuItem;
		private WebTracker.Canvas thumbnailCanvas;
		private System.Windows.Forms.Panel regionPanel;
		private System.Windows.Forms.Label landmarkLabel;
		private System.Windows.Forms.ComboBox landmarkComboBox;
		private System.Windows.Forms.Label thresholdLabel;
		private System.Windows.Forms.NumericUpDown thresholdUpDown;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Open replaces the whole instance, so every handler reads this field afresh instead of
		/// keeping its own reference.
		/// </summary>
		private WebPageNotification notification = new WebPageNotification();
		/// <summary>
		/// Created in UpdateNotification before the worker starts. update_Done closes it, which
		/// ends the ShowDialog call waiting there.
		/// </summary>
		private GenericProgressForm progressForm;
		/// <summary>
		/// Set by the New Region menu items and read when the page canvas begins drawing, to choose
		/// which kind of region NewRegion makes.
		/// </summary>
		private Type newRegionType;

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
			this.components = new System.ComponentModel.Container();
			this.urlPanel = new System.Windows.Forms.Panel();
			this.urlLabel = new System.Windows.Forms.Label();
			this.urlTextBox = new System.Windows.Forms.TextBox();
			this.grabButton = new System.Windows.Forms.Button();
			this.intervalLabel = new System.Windows.Forms.Label();
			this.intervalUpDown = new System.Windows.Forms.NumericUpDown();
			this.updateTimer = new System.Windows.Forms.Timer(this.components);
			this.pageCanvas = new WebTracker.Canvas();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.fileMenuItem = new System.Windows.Forms.MenuItem();
			this.openMenuItem = new System.Windows.Forms.MenuItem();
			this.saveAsMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.closeMenuItem = new System.Windows.Forms.MenuItem();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.regionsMenuItem = new System.Windows.Forms.MenuItem();
			this.newCopyRegionMenuItem = new System.Windows.Forms.MenuItem();
			this.newChangeRegionMenuItem = new System.Windows.Forms.MenuItem();
			this.newLandmarkRegionMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.selectAllMenuItem = new System.Windows.Forms.MenuItem();
			this.canvasContextMenu = new System.Windows.Forms.ContextMenu();
			this.deleteMenuItem = new System.Windows.Forms.MenuItem();
			this.bringToFrontMenuItem = new System.Windows.Forms.MenuItem();
			this.sendToBackMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.showDifferenceMenuItem = new System.Windows.Forms.MenuItem();
			this.notificationMenuItem = new System.Windows.Forms.MenuItem();
			this.fullPageThumbnailMenuItem = new System.Windows.Forms.MenuItem();
			this.previewMenuItem = new System.Windows.Forms.MenuItem();
			this.thumbnailCanvas = new WebTracker.Canvas();
			this.regionPanel = new System.Windows.Forms.Panel();
			this.landmarkLabel = new System.Windows.Forms.Label();
			this.landmarkComboBox = new System.Windows.Forms.ComboBox();
			this.thresholdLabel = new System.Windows.Forms.Label();
			this.thresholdUpDown = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(this.thresholdUpDown)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.intervalUpDown)).BeginInit();
			this.urlPanel.SuspendLayout();
			this.regionPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.fileMenuItem,
																					  this.regionsMenuItem,
																					  this.notificationMenuItem});
			// 
			// fileMenuItem
			// 
			this.fileMenuItem.Index = 0;
			this.fileMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.openMenuItem,
																						 this.saveAsMenuItem,
																						 this.menuItem3,
																						 this.closeMenuItem});
			this.fileMenuItem.Text = "File";
			// 
			// openMenuItem
			// 
			this.openMenuItem.Index = 0;
			this.openMenuItem.Text = "Open...";
			this.openMenuItem.Click += new System.EventHandler(this.openMenuItem_Click);
			// 
			// saveAsMenuItem
			// 
			this.saveAsMenuItem.Enabled = false;
			this.saveAsMenuItem.Index = 1;
			this.saveAsMenuItem.Text = "Save As...";
			this.saveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 2;
			this.menuItem3.Text = "-";
			// 
			// closeMenuItem
			// 
			this.closeMenuItem.Index = 3;
			this.closeMenuItem.Text = "Close";
			this.closeMenuItem.Click += new System.EventHandler(this.closeMenuItem_Click);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = "Web Tracker setups (*.xml)|*.xml|All files (*.*)|*.*";
			// 
			// saveFileDialog1
			// 
			this.saveFileDialog1.DefaultExt = "xml";
			this.saveFileDialog1.Filter = "Web Tracker setups (*.xml)|*.xml|All files (*.*)|*.*";
			// 
			// regionsMenuItem
			// 
			this.regionsMenuItem.Index = 1;
			this.regionsMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							this.newCopyRegionMenuItem,
																							this.newChangeRegionMenuItem,
																							this.newLandmarkRegionMenuItem,
																							this.menuItem5,
																							this.selectAllMenuItem});
			this.regionsMenuItem.Text = "Regions";
			// 
			// newCopyRegionMenuItem
			// 
			this.newCopyRegionMenuItem.Index = 0;
			this.newCopyRegionMenuItem.Text = "New Copy Region";
			this.newCopyRegionMenuItem.Click += new System.EventHandler(this.newRegionMenuItem_Click);
			// 
			// newChangeRegionMenuItem
			// 
			this.newChangeRegionMenuItem.Index = 1;
			this.newChangeRegionMenuItem.Text = "New Change Region";
			this.newChangeRegionMenuItem.Click += new System.EventHandler(this.newRegionMenuItem_Click);
			// 
			// newLandmarkRegionMenuItem
			// 
			this.newLandmarkRegionMenuItem.Index = 2;
			this.newLandmarkRegionMenuItem.Text = "New Landmark Region";
			this.newLandmarkRegionMenuItem.Click += new System.EventHandler(this.newRegionMenuItem_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 3;
			this.menuItem5.Text = "-";
			// 
			// selectAllMenuItem
			// 
			this.selectAllMenuItem.Index = 4;
			this.selectAllMenuItem.Text = "Select All";
			this.selectAllMenuItem.Click += new System.EventHandler(this.selectAllMenuItem_Click);
			// 
			// canvasContextMenu
			// 
			this.canvasContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							  this.deleteMenuItem,
																							  this.bringToFrontMenuItem,
																							  this.sendToBackMenuItem,
																							  this.menuItem9,
																							  this.showDifferenceMenuItem});
			// 
			// deleteMenuItem
			// 
			this.deleteMenuItem.Index = 0;
			this.deleteMenuItem.Text = "Delete";
			this.deleteMenuItem.Click += new System.EventHandler(this.deleteMenuItem_Click);
			// 
			// bringToFrontMenuItem
			// 
			this.bringToFrontMenuItem.Index = 1;
			this.bringToFrontMenuItem.Text = "Bring to Front";
			this.bringToFrontMenuItem.Click += new System.EventHandler(this.bringToFrontMenuItem_Click);
			// 
			// sendToBackMenuItem
			// 
			this.sendToBackMenuItem.Index = 2;
			this.sendToBackMenuItem.Text = "Send to Back";
			this.sendToBackMenuItem.Click += new System.EventHandler(this.sendToBackMenuItem_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Index = 3;
			this.menuItem9.Text = "-";
			// 
			// showDifferenceMenuItem
			// 
			this.showDifferenceMenuItem.Index = 4;
			this.showDifferenceMenuItem.Text = "Show Difference";
			this.showDifferenceMenuItem.Click += new System.EventHandler(this.showDifferenceMenuItem_Click);
			// 
			// notificationMenuItem
			// 
			this.notificationMenuItem.Index = 2;
			this.notificationMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																								 this.fullPageThumbnailMenuItem,
																								 this.previewMenuItem});
			this.notificationMenuItem.Text = "Notification";
			// 
			// fullPageThumbnailMenuItem
			// 
			this.fullPageThumbnailMenuItem.Index = 0;
			this.fullPageThumbnailMenuItem.Text = "Full Page Thumbnail";
			this.fullPageThumbnailMenuItem.Click += new System.EventHandler(this.fullPageThumbnailMenuItem_Click);
			// 
			// previewMenuItem
			// 
			this.previewMenuItem.Enabled = false;
			this.previewMenuItem.Index = 1;
			this.previewMenuItem.Text = "Preview...";
			this.previewMenuItem.Click += new System.EventHandler(this.previewMenuItem_Click);
			// 
			// thumbnailCanvas
			// 
			this.thumbnailCanvas.BackColor = System.Drawing.Color.Gainsboro;
			this.thumbnailCanvas.BorderStyle = System.Drawing.Drawing2D.HatchStyle.Percent50;
			this.thumbnailCanvas.BorderThickness = 2;
			this.thumbnailCanvas.Dock = System.Windows.Forms.DockStyle.Right;
			this.thumbnailCanvas.HandleSize = new System.Drawing.Size(7, 7);
			this.thumbnailCanvas.HandleVisibility = WebTracker.HandleVisibility.WhenSelected;
			this.thumbnailCanvas.Location = new System.Drawing.Point(480, 64);
			this.thumbnailCanvas.MinimumSize = new System.Drawing.Size(8, 8);
			this.thumbnailCanvas.Movable = true;
			this.thumbnailCanvas.Name = "thumbnailCanvas";
			this.thumbnailCanvas.Resizable = true;
			this.thumbnailCanvas.Size = new System.Drawing.Size(320, 536);
			this.thumbnailCanvas.TabIndex = 3;
			this.thumbnailCanvas.ShapeBoundsChanged += new WebTracker.ShapeEventHandler(this.thumbnailCanvas_ShapeBoundsChanged);
			// 
			// regionPanel
			// 
			this.regionPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.thresholdUpDown,
																					  this.thresholdLabel,
																					  this.landmarkComboBox,
																					  this.landmarkLabel});
			this.regionPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.regionPanel.Name = "regionPanel";
			this.regionPanel.Size = new System.Drawing.Size(800, 32);
			this.regionPanel.TabIndex = 2;
			// 
			// landmarkLabel
			// 
			this.landmarkLabel.Location = new System.Drawing.Point(8, 8);
			this.landmarkLabel.Name = "landmarkLabel";
			this.landmarkLabel.Size = new System.Drawing.Size(64, 16);
			this.landmarkLabel.TabIndex = 0;
			this.landmarkLabel.Text = "Landmark:";
			this.landmarkLabel.Visible = false;
			// 
			// landmarkComboBox
			// 
			this.landmarkComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.landmarkComboBox.Location = new System.Drawing.Point(72, 5);
			this.landmarkComboBox.Name = "landmarkComboBox";
			this.landmarkComboBox.Size = new System.Drawing.Size(160, 21);
			this.landmarkComboBox.TabIndex = 1;
			this.landmarkComboBox.Visible = false;
			this.landmarkComboBox.SelectedIndexChanged += new System.EventHandler(this.landmarkComboBox_SelectedIndexChanged);
			// 
			// thresholdLabel
			// 
			this.thresholdLabel.Location = new System.Drawing.Point(248, 8);
			this.thresholdLabel.Name = "thresholdLabel";
			this.thresholdLabel.Size = new System.Drawing.Size(96, 16);
			this.thresholdLabel.TabIndex = 2;
			this.thresholdLabel.Text = "Threshold (dB):";
			this.thresholdLabel.Visible = false;
			// 
			// thresholdUpDown
			// 
			this.thresholdUpDown.DecimalPlaces = 1;
			this.thresholdUpDown.Location = new System.Drawing.Point(344, 5);
			this.thresholdUpDown.Maximum = new System.Decimal(new int[] {
																			200,
																			0,
																			0,
																			0});
			this.thresholdUpDown.Name = "thresholdUpDown";
			this.thresholdUpDown.Size = new System.Drawing.Size(64, 20);
			this.thresholdUpDown.TabIndex = 3;
			this.thresholdUpDown.Visible = false;
			this.thresholdUpDown.ValueChanged += new System.EventHandler(this.thresholdUpDown_ValueChanged);
			// 
			// urlPanel
			// 
			this.urlPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.intervalUpDown,
																				   this.intervalLabel,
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
			this.urlTextBox.Size = new System.Drawing.Size(488, 20);
			this.urlTextBox.TabIndex = 1;
			this.urlTextBox.Text = "";
			// 
			// grabButton
			// 
			this.grabButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.grabButton.Location = new System.Drawing.Point(536, 4);
			this.grabButton.Name = "grabButton";
			this.grabButton.TabIndex = 2;
			this.grabButton.Text = "Grab";
			this.grabButton.Click += new System.EventHandler(this.grabButton_Click);
			// 
			// intervalLabel
			// 
			this.intervalLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.intervalLabel.Location = new System.Drawing.Point(624, 8);
			this.intervalLabel.Name = "intervalLabel";
			this.intervalLabel.Size = new System.Drawing.Size(96, 16);
			this.intervalLabel.TabIndex = 3;
			this.intervalLabel.Text = "Update every (s):";
			// 
			// intervalUpDown
			// 
			this.intervalUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.intervalUpDown.Location = new System.Drawing.Point(720, 6);
			this.intervalUpDown.Maximum = new System.Decimal(new int[] {
																		   86400,
																		   0,
																		   0,
																		   0});
			this.intervalUpDown.Name = "intervalUpDown";
			this.intervalUpDown.Size = new System.Drawing.Size(72, 20);
			this.intervalUpDown.TabIndex = 4;
			this.intervalUpDown.ValueChanged += new System.EventHandler(this.intervalUpDown_ValueChanged);
			// 
			// updateTimer
			// 
			this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
			// 
			// pageCanvas
			// 
			this.pageCanvas.BorderStyle = System.Drawing.Drawing2D.HatchStyle.Percent50;
			this.pageCanvas.BorderThickness = 2;
			this.pageCanvas.ContextMenu = this.canvasContextMenu;
			this.pageCanvas.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pageCanvas.HandleSize = new System.Drawing.Size(7, 7);
			this.pageCanvas.HandleVisibility = WebTracker.HandleVisibility.WhenSelected;
			this.pageCanvas.MinimumSize = new System.Drawing.Size(8, 8);
			this.pageCanvas.Movable = true;
			this.pageCanvas.Name = "pageCanvas";
			this.pageCanvas.Resizable = true;
			this.pageCanvas.TabIndex = 1;
			this.pageCanvas.TextPlacement = System.Drawing.ContentAlignment.TopLeft;
			this.pageCanvas.TextVisible = true;
			this.pageCanvas.BeginDrawing += new WebTracker.ShapeEventHandler(this.pageCanvas_BeginDrawing);
			this.pageCanvas.EndDragShape += new WebTracker.ShapeEventHandler(this.pageCanvas_EndDragShape);
			this.pageCanvas.ShapeBoundsChanged += new WebTracker.ShapeEventHandler(this.pageCanvas_ShapeBoundsChanged);
			this.pageCanvas.SelectionChanged += new WebTracker.ShapeEventHandler(this.pageCanvas_SelectionChanged);
			// 
			// EditorForm
			// 
			this.AcceptButton = this.grabButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(800, 600);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pageCanvas,
																		  this.thumbnailCanvas,
																		  this.regionPanel,
																		  this.urlPanel});
			this.Menu = this.mainMenu1;
			this.Name = "EditorForm";
			this.Text = "Web Tracker";
			((System.ComponentModel.ISupportInitialize)(this.thresholdUpDown)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.intervalUpDown)).EndInit();
			this.urlPanel.ResumeLayout(false);
			this.regionPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The grab button is also the form's AcceptButton, so pressing Enter in the URL box grabs
		/// too.
		/// </summary>
		private void grabButton_Click(object sender, System.EventArgs e) {
			notification.Url = urlTextBox.Text;
			UpdateNotification();
		}

		/// <summary>
		/// Runs notification.Update on a background thread while GenericProgressForm shows; the
		/// disabled canvas draws grey until the new page is in.
		/// </summary>
		private void UpdateNotification() {
			// The timer is stopped first because ShowDialog keeps pumping messages, and a tick
			// arriving then would start a second grab inside this one.
			updateTimer.Stop();
			pageCanvas.Enabled = false;
			progressForm = new GenericProgressForm();
			new Thread(new ThreadStart(this.update_Run)).Start();
			// The modal loop keeps the window responsive while the worker runs, and it returns
			// only once update_Done closes the box.
			progressForm.ShowDialog(this);
			progressForm.Dispose();
			// This runs back on the UI thread after the worker is done, so the canvases read the
			// new image and region positions only when they are complete.
			ShowPage();
			pageCanvas.Enabled = true;
			// The timer restarts only for an interval above zero; its Interval is kept up to date
			// by intervalUpDown_ValueChanged.
			updateTimer.Enabled = notification.UpdateInterval > 0;
		}

		/// <summary>
		/// Runs on the worker thread. The finally block posts update_Done even when Update throws,
		/// so the progress box still closes.
		/// </summary>
		private void update_Run() {
			try {
				notification.Update();
			}
			finally {
				// BeginInvoke moves the Close call onto the UI thread, which owns progressForm.
				BeginInvoke(new EventHandler(this.update_Done));
			}
		}

		private void update_Done(object sender, System.EventArgs e) {
			progressForm.Close();
		}

		/// <summary>
		/// Re-runs the Grab update and logs what moved and what changed.
		/// </summary>
		private void updateTimer_Tick(object sender, System.EventArgs e) {
			UpdateNotification();
			// The log is written after the grab has finished, because UpdateNotification blocks
			// until then.
			notification.Log();
		}

		/// <summary>
		/// The value is in seconds, from 0 to 86400, and 0 turns the timer off. Example: 90 gives a
		/// timer Interval of 90000 ms.
		/// </summary>
		private void intervalUpDown_ValueChanged(object sender, System.EventArgs e) {
			notification.UpdateInterval = (int)intervalUpDown.Value;
			// Interval is set only when above zero, because a Forms Timer rejects an interval
			// below 1.
			if (notification.UpdateInterval > 0) updateTimer.Interval = notification.UpdateInterval * 1000;
			updateTimer.Enabled = notification.UpdateInterval > 0;
		}

		/// <summary>
		/// Shows the page image on both canvases, its title, and the shapes where their regions
		/// stand now that landmarks may have moved them.
		/// </summary>
		private void ShowPage() {
			pageCanvas.Image = notification.Image;
			// Each copy region's thumbnail shape shows a slice of the same page image, so it takes
			// the new image too.
			foreach (CopyRegion r in notification.CopyRegions)
				r.ThumbnailCanvasShape.Image = notification.Image;
			// Each page shape is moved to its region's current Source, which the update may have
			// changed.
			foreach (Shape s in pageCanvas.Shapes)
				s.Rectangle = ((RegionBase)s.Tag).Source;
			// Preview and Save As stay disabled until a page has been shown once.
			previewMenuItem.Enabled = saveAsMenuItem.Enabled = true;
			Text = notification.Title;
		}

		private void openMenuItem_Click(object sender, System.EventArgs e) {
			if (openFileDialog1.ShowDialog(this) == DialogResult.OK) Open(openFileDialog1.FileName);
		}

		/// <summary>
		/// Shows the whole setup from the file: its settings, its page and a shape for every region.
		/// </summary>
		private void Open(string fileName) {
			// The notification is replaced before any control is touched, so the change handlers
			// fired by the assignments below already see the loaded setup.
			notification = WebPageNotification.Open(fileName);
			// Both canvases are emptied, since every old shape is tied to a region of the old
			// setup.
			pageCanvas.Shapes.Clear();
			thumbnailCanvas.Shapes.Clear();
			urlTextBox.Text = notification.Url;
			// Setting Value fires ValueChanged, which writes the same interval back and starts or
			// stops the timer. The saved interval must lie within 0 to 86400, or the Value setter
			// throws.
			intervalUpDown.Value = notification.UpdateInterval;
			fullPageThumbnailMenuItem.Checked = notification.ShowFullPageThumbnail;
			// The new page comes first, so the canvas keeps the shapes inside it and not the old one.
			pageCanvas.Image = notification.Image;
			// The three kinds are added in this fixed order, and each call keeps its own array's
			// saved order.
			AddShapes(notification.LandmarkRegions);
			AddShapes(notification.ChangeRegions);
			AddShapes(notification.CopyRegions);
			ShowPage();
		}

		/// <summary>
		/// Adds from the back, so that index 0 ends up in front, as it was saved. A copy region's
		/// thumbnail shape comes first, since the page shape's bounds reach it.
		/// </summary>
		private void AddShapes(RegionBase[] regions) {
			// Example: with three regions, they go in as 2, then 1, then 0.
			for (int i = regions.Length - 1; i >= 0; i--) {
				if (regions[i] is CopyRegion) AddThumbnailShape((CopyRegion)regions[i]);
				Shape s = NewShape(pageCanvas, regions[i]);
				// The rectangle is set after NewShape, because a new shape starts at the origin
				// with MinimumSize.
				s.Rectangle = regions[i].Source;
				pageCanvas.Shapes.Add(s);
			}
		}

		private void saveAsMenuItem_Click(object sender, System.EventArgs e) {
			if (saveFileDialog1.ShowDialog(this) == DialogResult.OK) notification.SaveAs(saveFileDialog1.FileName);
		}

		private void closeMenuItem_Click(object sender, System.EventArgs e) {
			Close();
		}

		/// <summary>
		/// The canvas draws only while nothing is selected; BeginDrawing then makes the region.
		/// </summary>
		private void newRegionMenuItem_Click(object sender, System.EventArgs e) {
			// All three New Region items share this handler and sender tells them apart. Any item
			// other than the first two gives a landmark region.
			if (sender == newCopyRegionMenuItem) newRegionType = typeof(CopyRegion);
			else if (sender == newChangeRegionMenuItem) newRegionType = typeof(ChangeRegion);
			else newRegionType = typeof(LandmarkRegion);
			pageCanvas.UnselectAll();
			pageCanvas.DrawMode = true;
		}

		private void selectAllMenuItem_Click(object sender, System.EventArgs e) {
			pageCanvas.SelectAll();
		}

		/// <summary>
		/// The region comes from the notification by the type picked in newRegionMenuItem_Click.
		/// Handing the shape back through e.Shape ties the drawn shape to that region through its
		/// Tag.
		/// </summary>
		private void pageCanvas_BeginDrawing(object sender, WebTracker.ShapeEventArgs e) {
			RegionBase region = notification.NewRegion(newRegionType);
			e.Shape = NewShape(pageCanvas, region);
			// A copy region gets its thumbnail shape at once, so later bounds changes on the page
			// shape find ThumbnailCanvasShape already set.
			if (region is CopyRegion) AddThumbnailShape((CopyRegion)region);
		}

		/// <summary>
		/// The shape stands at Destination and shows the page image's Source rectangle.
		/// </summary>
		private void AddThumbnailShape(CopyRegion region) {
			Shape s = NewShape(thumbnailCanvas, region);
			s.Image = notification.Image;
			s.ImageRectangle = region.Source;
			s.Rectangle = region.Destination;
			// The region keeps its thumbnail shape, so page-side moves, deletes and reordering can
			// reach it.
			region.ThumbnailCanvasShape = s;
			thumbnailCanvas.Shapes.Add(s);
		}

		/// <summary>
		/// A newly drawn copy region goes to the notification image's corner at its own size.
		/// </summary>
		private void pageCanvas_EndDragShape(object sender, WebTracker.ShapeEventArgs e) {
			CopyRegion region = e.Shape.Tag as CopyRegion;
			// An empty Destination marks a copy region never placed on the thumbnail; a region
			// already placed keeps its spot. Example: a Source of 120×40 puts the thumbnail shape
			// at (0,0,120,40).
			if (region != null && region.Destination.IsEmpty)
				region.ThumbnailCanvasShape.Rectangle = new Rectangle(Point.Empty, region.Source.Size);
		}

		/// <summary>
		/// Keeps the copy region's Destination equal to the rectangle of its thumbnail shape.
		/// </summary>
		private void thumbnailCanvas_ShapeBoundsChanged(object sender, WebTracker.ShapeEventArgs e) {
			((CopyRegion)e.Shape.Tag).Destination = e.Shape.Rectangle;
		}

		/// <summary>
		/// A shape for the region, its name on a label in the colour of the region's type.
		/// </summary>
		private Shape NewShape(Canvas canvas, RegionBase region) {
			// new Shape(canvas) copies the canvas's look and drag settings, but it does not add
			// the shape to the canvas; callers do that.
			Shape s = new Shape(canvas);
			s.Tag = region;
			s.Text = region.Text;
			// Copy regions are blue, change regions red, and any other region green.
			s.ForeColor = region is CopyRegion ? Color.Blue : region is ChangeRegion ? Color.Red : Color.Green;
			return s;
		}

		/// <summary>
		/// Moving a page shape sets its region's Source. For a copy region it also sets which part
		/// of the page the thumbnail shows, while the thumbnail's own position stays put.
		/// </summary>
		private void pageCanvas_ShapeBoundsChanged(object sender, WebTracker.ShapeEventArgs e) {
			((RegionBase)e.Shape.Tag).Source = e.Shape.Rectangle;
			if (e.Shape.Tag is CopyRegion) ((CopyRegion)e.Shape.Tag).ThumbnailCanvasShape.ImageRectangle = e.Shape.Rectangle;
		}

		/// <summary>
		/// Collects the selected shapes into a new list in canvas order, so callers can remove or
		/// reorder canvas shapes while looping over it.
		/// </summary>
		private ArrayList SelectedShapes() {
			ArrayList a = new ArrayList();
			foreach (Shape s in pageCanvas.Shapes)
				if (s.Selected) a.Add(s);
			return a;
		}

		/// <summary>
		/// Returns the region of the first selected shape, or null when nothing is selected. With
		/// several shapes selected, the region panel edits only that first one.
		/// </summary>
		private RegionBase SelectedRegion() {
			ArrayList a = SelectedShapes();
			return a.Count == 0 ? null : (RegionBase)((Shape)a[0]).Tag;
		}

		private void deleteMenuItem_Click(object sender, System.EventArgs e) {
			foreach (Shape s in SelectedShapes()) {
				// The shape is unselected before removal, so its selection notice goes out while
				// it still belongs to the canvas.
				s.Selected = false;
				notification.Remove((RegionBase)s.Tag);
				pageCanvas.Shapes.Remove(s);
				// A copy region's thumbnail shape is removed together with its page shape.
				if (s.Tag is CopyRegion) thumbnailCanvas.Shapes.Remove(((CopyRegion)s.Tag).ThumbnailCanvasShape);
			}
		}

		/// <summary>
		/// Goes from the back, so the selected shapes keep their order among themselves.
		/// </summary>
		private void bringToFrontMenuItem_Click(object sender, System.EventArgs e) {
			ArrayList a = SelectedShapes();
			for (int i = a.Count - 1; i >= 0; i--) {
				Shape s = (Shape)a[i];
				// The region's order in the notification changes in step with both canvases.
				notification.BringToFront((RegionBase)s.Tag);
				s.BringToFront();
				if (s.Tag is CopyRegion) ((CopyRegion)s.Tag).ThumbnailCanvasShape.BringToFront();
			}
		}

		private void sendToBackMenuItem_Click(object sender, System.EventArgs e) {
			foreach (Shape s in SelectedShapes()) {
				notification.SendToBack((RegionBase)s.Tag);
				s.SendToBack();
				if (s.Tag is CopyRegion) ((CopyRegion)s.Tag).ThumbnailCanvasShape.SendToBack();
			}
		}

		/// <summary>
		/// Shows the landmark choice for copy and change regions and the threshold for change regions.
		/// </summary>
		private void pageCanvas_SelectionChanged(object sender, WebTracker.ShapeEventArgs e) {
			RegionBase region = SelectedRegion();
			landmarkLabel.Visible = landmarkComboBox.Visible = region is LandmarkRelativeRegionBase;
			thresholdLabel.Visible = thresholdUpDown.Visible = region is ChangeRegion;
			if (region is LandmarkRelativeRegionBase) {
				// The list is rebuilt on each selection, so landmarks added or deleted since then
				// show up. Entry 0 is the none choice.
				landmarkComboBox.Items.Clear();
				landmarkComboBox.Items.Add("(none)");
				foreach (LandmarkRegion l in notification.LandmarkRegions)
					landmarkComboBox.Items.Add(l.Text);
				// Setting SelectedItem fires SelectedIndexChanged, which writes the same name back
				// to this region.
				landmarkComboBox.SelectedItem = ((LandmarkRelativeRegionBase)region).SafeLandmarkName;
			}
			if (region is ChangeRegion)
				thresholdUpDown.Value = (decimal)((ChangeRegion)region).Threshold;
		}

		private void landmarkComboBox_SelectedIndexChanged(object sender, System.EventArgs e) {
			LandmarkRelativeRegionBase region = SelectedRegion() as LandmarkRelativeRegionBase;
			// Index -1, caused by clearing the list in pageCanvas_SelectionChanged, changes
			// nothing. Index 0, the none entry, clears the landmark.
			if (region != null && landmarkComboBox.SelectedIndex >= 0)
				region.LandmarkName = landmarkComboBox.SelectedIndex == 0 ? null : (string)landmarkComboBox.SelectedItem;
		}

		private void thresholdUpDown_ValueChanged(object sender, System.EventArgs e) {
			ChangeRegion region = SelectedRegion() as ChangeRegion;
			if (region != null) region.Threshold = (double)thresholdUpDown.Value;
		}

		private void showDifferenceMenuItem_Click(object sender, System.EventArgs e) {
			// Only a selected change region that has a DifferenceImage opens a preview; any other
			// case shows the message.
			ChangeRegion region = SelectedRegion() as ChangeRegion;
			if (region == null || region.DifferenceImage == null)
				MessageBox.Show(this, "A change region shows its difference once the page has been grabbed twice.", Text);
			else
				ImagePreviewForm.Show(this, region.DifferenceImage);
		}

		private void fullPageThumbnailMenuItem_Click(object sender, System.EventArgs e) {
			notification.ShowFullPageThumbnail = !notification.ShowFullPageThumbnail;
			// The check mark mirrors the notification's flag, so it also matches after Open.
			fullPageThumbnailMenuItem.Checked = notification.ShowFullPageThumbnail;
		}

		private void previewMenuItem_Click(object sender, System.EventArgs e) {
			// A null image from the chosen source means there is nothing to show.
			Image image = notification.ShowFullPageThumbnail ? notification.FullPageThumbnail : notification.CompositeImage;
			if (image == null)
				MessageBox.Show(this, "There is no copy region to preview.", Text);
			else
				ImagePreviewForm.Show(this, image);
		}
	}

	/// <summary>
	/// A wait box with no control box. In this editor it is closed from update_Done once the worker
	/// finishes.
	/// </summary>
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
		/// Moves the bar on by Step every 700 ms and wraps past the end. Example with the default
		/// range 0 to 100 and step 10: 90 plus 10 is 100, and 100 % 100 is 0, so the bar restarts
		/// instead of stopping full.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e) {
			int range = progressBar1.Maximum - progressBar1.Minimum;
			int step  = progressBar1.Step;
			progressBar1.Value = Math.Max(progressBar1.Minimum,
				Math.Min(progressBar1.Maximum,
					progressBar1.Minimum + ((progressBar1.Value - progressBar1.Minimum + step) % range)));
		}
		public string Caption {
			get { return label1.Text; }
			set { label1.Text = value; }
		}
	}

	/// <summary>
	/// The Close button is both AcceptButton and CancelButton, so Enter or Esc dismisses the
	/// dialog.
	/// </summary>
	public class ImagePreviewForm : System.Windows.Forms.Form {
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// Both overloads build the form, show it modally and dispose it when ShowDialog returns.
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
			
			// The client area leaves 40 px around the auto-sized picture, plus the button and 20
			// px below it. Example: a 200×100 image with a 23 px button gives 280×223.
			Size total = new Size (image.Width + 80, image.Height + 80 + button1.Height + 20);
			this.ClientSize = total;
			pictureBox1.Location= new Point (40, 40);
			// The button is centred horizontally, with its bottom 20 px above the bottom of the
			// client area.
			button1.Location = new Point ((total.Width - button1.Width) / 2, total.Height - 20 - button1.Height);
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
