/*
 * Defines a rectangle drawn on a Canvas, with an optional image slice, label text, selection
 * border and eight resize handles. Most setters store their value and ask the owning canvas to
 * repaint. Those that change position or hit area also report a bounds change, each time passing
 * one reused ShapeEventArgs. A drag runs BeginDrag, then Drag for each pointer position, then
 * EndDrag. HitTest says which handle or border band a point falls on, and Draw paints the shape in
 * full colour or through grey variants.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WebTracker {
	public partial class Shape {
		/// <summary>
		/// Made once per shape and passed with every notice this shape sends to the canvas.
		/// </summary>
		internal ShapeEventArgs eventArgs;

		static Font DefaultFont;
		static StringFormat DefaultStringFormat;
		/// <summary>
		/// While this is null, Refresh, the notices and the z-order methods do nothing, and ZIndex
		/// reads 0.
		/// </summary>
		internal Canvas canvas;
		Rectangle   rectangle;
		string      text;
		Color       fillColor;
		Image       image;
		Rectangle   imageRectangle;
		Color       foreColor;
		Color       backColor;
		Font        font;
		bool        visible;
		bool        selected;
		bool        enabled;
		object      tag;
		Size        handleSize;
		int         borderThickness;
		HatchStyle  borderStyle;
		bool        textVisible;
		bool        textLocked;
		ContentAlignment textPlacement;
		bool        movable;
		bool        resizable;
		HandleVisibility handleVisibility;
		bool        borderSelect;
		Size        minimumSize;
		Size        maximumSize;
		/// <summary>
		/// dragR, dragP and dragHt hold the starting rectangle, the starting point and the part
		/// being dragged; None means no drag is in progress.
		/// </summary>
		Rectangle   dragR;
		Point       p;
		Point       q;
		Point       dragP;
		HitTestCode dragHt;

		/// <summary>
		/// Used by DragSize to read the system's drag threshold.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32")]
		private static extern int GetSystemMetrics(int index);


		/// <summary>
		/// Invalidates only this shape's area, between BeginUpdate and EndUpdate on the canvas.
		/// </summary>
		void Refresh() {
			if (canvas != null) {
				canvas.BeginUpdate();
				canvas.Invalidate (this);
				canvas.EndUpdate();
			}
				
		}

		public Rectangle Rectangle {
			get { return rectangle; }
			// There is no equality check, so every assignment, even one to the same value,
			// repaints and sends the bounds notice.
			set { 
				rectangle = value; Refresh();
				if (canvas != null) canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}

		public string Text {
			get { return text; }
			set { text = value; Refresh();}
		}

		public Color FillColor {
			get { return fillColor; }
			set { fillColor = value; Refresh(); }
		}

		
		public Image Image {
			get { return image; }
			set { image = value; Refresh(); }
		}

		public Rectangle ImageRectangle {
			get { 
				// An empty stored value means the whole image. It reads as (0,0) with the image's
				// size, or Empty when there is no image. Example: a 640×480 image gives
				// (0,0,640,480).
				return  
					imageRectangle == Rectangle.Empty ? 
					image == null ? Rectangle.Empty : new Rectangle (new Point (0,0), image.Size) : 
					imageRectangle; 
			}
			set { imageRectangle = value; Refresh (); }
		}

		public Color ForeColor {
			get { return foreColor; }
			set { foreColor = value; Refresh(); }
		}

		public Color BackColor {
			get { return backColor; }
			set { backColor = value; Refresh(); }
		}

		public Font Font {
			get { return font; }
			// Null falls back to the shared Tahoma 8 font, and this setter does not repaint.
			set { font = (value == null) ? DefaultFont : value; }
		}

		public bool Visible {
			get { return visible; }
			set { visible = value; Refresh(); }
		}

		public bool Selected {
			get { return selected; }
			set { 
				// Only a real change repaints and sends the selection notice, so setting the same
				// value twice is silent.
				if (value != selected) {
					selected = value; 
					Refresh(); 
					if (canvas != null) canvas.NotifySelectionChanged (eventArgs);
				}
			}
		}

		public bool Enabled {
			get { return enabled; }
			set { enabled = value; Refresh(); }
		}

		public object Tag {
			get { return tag; }
			set { tag = value; }
		}

		public int ZIndex {
			get { 
				if (canvas == null) return 0;
				// Position in the canvas's shape list, which is the order the z-order methods
				// change.
				return canvas.Shapes.IndexOf (this);
			}
		}

		public Size HandleSize {
			get { return handleSize; }
			set { 
				handleSize = value; Refresh(); 
				if (canvas != null) canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}

		public int BorderThickness {
			get { return borderThickness; }
			set { borderThickness = value; Refresh(); 
				if (canvas != null) canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}

		public HatchStyle BorderStyle {
			get { return borderStyle; }
			set { borderStyle = value; Refresh(); }
		}

		public bool TextVisible {
			get { return textVisible; }
			set { textVisible = value; Refresh(); }
		}

		public bool TextLocked {
			get { return textLocked; }
			set { textLocked = value; }
		}

		public ContentAlignment TextPlacement {
			get { return textPlacement; }
			set { textPlacement = value; Refresh(); }
		}

		public bool Movable {
			get { return movable; }
			set { movable = value; }
		}

		
		public bool Resizable {
			get { return resizable; }
			set { resizable = value; Refresh();
				if (canvas != null) canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}

		public HandleVisibility HandleVisibility {
			get { return handleVisibility; }
			set { handleVisibility = value; Refresh();
				if (canvas != null) canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}
		public bool BorderSelect {
			get { return borderSelect; }
			set { borderSelect = value; }
		}

		public Size MinimumSize {
			get { return minimumSize; }
			set { minimumSize = value; }
		}

		public Size MaximumSize {
			get { return maximumSize; }
			set { maximumSize = value; }
		}

		
		/// <summary>
		/// Each z-order method moves the shape in the canvas list, repaints the whole canvas and
		/// sends a bounds notice.
		/// </summary>
		public void BringToFront () {
			if (canvas != null) {
				canvas.Shapes.BringToFront (this);
				canvas.Refresh ();
				canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}

		public void SendToBack () {
			if (canvas != null) {
				canvas.Shapes.SendToBack (this);
				canvas.Refresh ();
				canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}
		public void BringForward () {
			if (canvas != null) {
				canvas.Shapes.BringForward (this);
				canvas.Refresh ();
				canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}
		public void SendBackward () {
			if (canvas != null) {
				canvas.Shapes.SendBackward (this);
				canvas.Refresh ();
				canvas.NotifyShapeBoundsChanged (eventArgs);
			}
		}
		

		/// <summary>
		/// Leaves the rectangle empty and handle size, border and drag limits at zero; only the
		/// canvas constructor fills those.
		/// </summary>
		public Shape () {
			eventArgs = new ShapeEventArgs (this);
			text = String.Empty;
			font = DefaultFont;
			fillColor = Color.Transparent;
			foreColor = Color.Black;
			backColor = Color.White;
			visible = true;
			enabled = true;
		}

		// Inherit visual attributes from the canvas
		public Shape (Canvas canvas): this() {
			// The canvas is read but not stored, so while the canvas field is still null, these
			// setters neither repaint nor notify.
			BackColor = canvas.BackColor;
			BorderSelect = canvas.BorderSelect;
			BorderStyle = canvas.BorderStyle;
			BorderThickness = canvas.BorderThickness;
			Font = canvas.Font;
			ForeColor = canvas.ForeColor;
			HandleSize = canvas.HandleSize;
			HandleVisibility = canvas.HandleVisibility;
			MaximumSize = canvas.MaximumSize;
			MinimumSize = canvas.MinimumSize;
			Movable = canvas.Movable;
			// Set through the field, so no bounds notice goes out. The shape starts at the origin
			// with the canvas's MinimumSize.
			rectangle = new Rectangle (new Point (0,0), MinimumSize);
			Resizable = canvas.Resizable;
			TextLocked = canvas.TextLocked;
			TextPlacement = canvas.TextPlacement;
			TextVisible = canvas.TextVisible;
		}

		internal Cursor GetCursor (HitTestCode ht) {
			// Opposite corners share one diagonal cursor and opposite edges share one straight
			// cursor. None and any other code get the default cursor.
			switch (ht) {
				case HitTestCode.None:
				default:
					return Cursors.Default;
				case HitTestCode.Move:
					return Cursors.SizeAll;
				case HitTestCode.SizeNW:
					return Cursors.SizeNWSE;
				case HitTestCode.SizeN:
					return Cursors.SizeNS;
				case HitTestCode.SizeNE:
					return Cursors.SizeNESW;
				case HitTestCode.SizeE:
					return Cursors.SizeWE;
				case HitTestCode.SizeSE:
					return Cursors.SizeNWSE;
				case HitTestCode.SizeS:
					return Cursors.SizeNS;
				case HitTestCode.SizeSW:
					return Cursors.SizeNESW;
				case HitTestCode.SizeW:
					return Cursors.SizeWE;
			}
		}
		/// <summary>
		/// Shared by all shapes: text is centred on both axes, kept on one line, cut with an
		/// ellipsis when too wide, and &amp; is shown as a plain character.
		/// </summary>
		static Shape () {
			DefaultFont = new Font ("Tahoma", 8);
			DefaultStringFormat = new StringFormat (StringFormat.GenericDefault);
			DefaultStringFormat.Alignment = StringAlignment.Center;
			DefaultStringFormat.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.FitBlackBox;
			DefaultStringFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
			DefaultStringFormat.LineAlignment = StringAlignment.Center;
			DefaultStringFormat.Trimming = StringTrimming.EllipsisCharacter;
		}

		/// <summary>
		/// Centres a handle of size s on p. Example: a 7×7 handle at (10,10) gives (7,7,7,7).
		/// </summary>
		static Rectangle HandleAround (Point p, Size s) {
			return new Rectangle (p.X - s.Width / 2, p.Y - s.Height / 2,
				s.Width, s.Height);
		}
		
		/// <summary>
		/// Handles run clockwise from the top-left corner, with corners at even indexes and edge
		/// midpoints at odd ones. HitTest turns index i into HitTestCode i + 1, so reordering this
		/// array changes which resize each handle starts.
		/// </summary>
		static Rectangle[] HandlesAround (Rectangle r, Size s) {
			int cx = r.X + r.Width / 2;
			int cy = r.Y + r.Height / 2;
			int right = r.X + r.Width;
			int bottom = r.Y + r.Height;
			Rectangle[] handles = new Rectangle[8];
			handles[0] = HandleAround (new Point (r.X , r.Y), s);
			handles[1] = HandleAround (new Point (cx , r.Y), s);
			handles[2] = HandleAround (new Point (right , r.Y), s);
			handles[3] = HandleAround (new Point (right , cy), s);
			handles[4] = HandleAround (new Point (right , bottom), s);
			handles[5] = HandleAround (new Point (cx , bottom), s);
			handles[6] = HandleAround (new Point (r.X , bottom), s);
			handles[7] = HandleAround (new Point (r.X , cy), s);
			return handles;
		}

		/// <summary>
		/// Drag always works from these saved values, never from the current rectangle, so small
		/// errors do not build up across moves.
		/// </summary>
		public void BeginDrag (Point p, HitTestCode ht) {
			dragR = rectangle;
			dragP = p;
			dragHt = ht;
		}

		/// <summary>
		/// Move shifts the shape by how far the point went since BeginDrag. A Size code puts the
		/// named edges at the point, within MinimumSize and MaximumSize where those are not zero.
		/// </summary>
		public void Drag (Point q) {
			if (dragHt == HitTestCode.None) return;
			Rectangle r = dragR;
			if (dragHt == HitTestCode.Move) {
				// A shape that is not movable ignores a Move drag; one that is not resizable
				// ignores every Size code.
				if (!movable) return;
				r.Offset (q.X - dragP.X, q.Y - dragP.Y);
			}
			else {
				if (!resizable) return;
				// Edges the code does not name keep their start values, and a corner code changes
				// one horizontal and one vertical edge. Example: SizeSE on (10,10,50,30) dragged
				// to (80,70) gives (10,10,70,60).
				int left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
				if (dragHt == HitTestCode.SizeNW || dragHt == HitTestCode.SizeW || dragHt == HitTestCode.SizeSW)
					left = Edge (q.X, right, minimumSize.Width, maximumSize.Width, -1);
				if (dragHt == HitTestCode.SizeNE || dragHt == HitTestCode.SizeE || dragHt == HitTestCode.SizeSE)
					right = Edge (q.X, left, minimumSize.Width, maximumSize.Width, 1);
				if (dragHt == HitTestCode.SizeNW || dragHt == HitTestCode.SizeN || dragHt == HitTestCode.SizeNE)
					top = Edge (q.Y, bottom, minimumSize.Height, maximumSize.Height, -1);
				if (dragHt == HitTestCode.SizeSW || dragHt == HitTestCode.SizeS || dragHt == HitTestCode.SizeSE)
					bottom = Edge (q.Y, top, minimumSize.Height, maximumSize.Height, 1);
				// Dragging an edge past the opposite one flips it over; RectangleFromPoints puts
				// the pair back into a rectangle with positive size.
				r = RectangleFromPoints (new Point (left, top), new Point (right, bottom));
			}
			Rectangle = r;
		}

		/// <summary>
		/// Keeps a dragged edge within min and max of the edge that stays; side tells which side
		/// of it the dragged edge is on when the two meet. Min 10 holds edge 95 at 90 from 100.
		/// </summary>
		static int Edge (int edge, int other, int min, int max, int side) {
			int size = Math.Abs (edge - other);
			if (min > 0 && size < min) size = min;
			if (max > 0 && size > max) size = max;
			int d = edge - other;
			// When the dragged edge lands exactly on the other, side picks the direction, so a
			// minimum size still pushes it out. Left and top edges pass -1, right and bottom edges
			// pass +1.
			if (d == 0) d = side;
			return d < 0 ? other - size : other + size;
		}

		public void EndDrag () {
			dragHt = HitTestCode.None;
		}
		public HitTestCode Dragging {
			get { return dragHt; }
		}

		internal bool HandlesVisible {

			// Handles exist only on resizable shapes. Always shows them at all times, and
			// WhenSelected shows them only while the shape is selected.
			get { return 
				resizable &&
				(HandleVisibility.Always == handleVisibility ||
				(selected &&
				HandleVisibility.WhenSelected == handleVisibility));
			}
		}

		internal HitTestCode HitTest (Point x) {
			if (!visible) return HitTestCode.None;
			if (!enabled) return HitTestCode.None;

			int right = rectangle.Left + rectangle.Width;
			int bottom = rectangle.Top + rectangle.Height;

			// Handles are tested before the border band and the body, so a handle overlapping
			// either one wins.
			if (HandlesVisible) {
				Rectangle[] hs = HandlesAround (BorderStrokeRectangle, handleSize);
				for (int i = 0; i < hs.Length; i++) {
					if (hs[i].Contains(x)) return  (HitTestCode) (i+1);
				}
			}
			if (movable) {
				Rectangle outside = BorderStrokeRectangle;
				Rectangle inside = BorderStrokeRectangle;
				
				// The band is borderThickness wide and split around the stroke rectangle like the
				// pen. Example: thickness 2 gives 1 pixel outside and 1 inside.
				int smaller = borderThickness/2;
				int bigger = borderThickness - smaller;
				outside = Rectangle.FromLTRB (BorderStrokeRectangle.Left - bigger, 
					BorderStrokeRectangle.Top - bigger,
					BorderStrokeRectangle.Right + smaller,
					BorderStrokeRectangle.Bottom + smaller);

				inside = Rectangle.FromLTRB (BorderStrokeRectangle.Left + smaller,
					BorderStrokeRectangle.Top + smaller,
					BorderStrokeRectangle.Right - bigger,
					BorderStrokeRectangle.Bottom - bigger);

				if (x.X >= outside.Left && x.X < outside.Right
					&& x.Y >= outside.Top && x.Y < outside.Bottom)
					
					// test for the 4 edge rectangles that comprise the outer margin of the selection border
					if ( // outer left edge:
						(x.X >= outside.Left && x.X < inside.Left) 
						// right edge:
						|| (x.X >= inside.Right && x.X < outside.Right)  
						// bottom edge:
						|| (x.Y >= inside.Bottom && x.Y < outside.Bottom)
						// top edge:
						|| (x.Y >= outside.Top && x.Y < inside.Top))
						return HitTestCode.Move;
			}
			// With BorderSelect off, a point anywhere inside the rectangle also counts as Move;
			// with it on, only the band does.
			if (!borderSelect && rectangle.Contains (x)) 
				return HitTestCode.Move;
			return HitTestCode.None;
		}

		public Rectangle Bounds {
			get {
				// The area painting can reach: the rectangle grown by the border, half a handle
				// rounded up, and one pixel. Example: border 2 with 7×7 handles grows each side by
				// 2 + 4 + 1 = 7.
				Rectangle r = rectangle;
				r.Inflate (
					borderThickness + (handleSize.Width + 1)/ 2 + 1, 
					borderThickness + (handleSize.Height + 1)/ 2 + 1);
				return r;
			}
		}

		Rectangle BorderStrokeRectangle {
			get {
				// Grows the rectangle so the border stroke, or the handles when shown, sit outside
				// it. Each side takes the larger of half the border and half a handle, and at
				// least 1 pixel when no handles show. Example: border 2 with 7×7 handles grows
				// left and top by 4, and right and bottom by 3.
				bool handles = HandlesVisible;
				int borderLt = Math.Max (borderThickness/2, 
					handles ? handleSize.Width/2 : 1);
				int borderRt = Math.Max (
					borderThickness - borderThickness/2, 
					handles ? handleSize.Width - handleSize.Width/2 : 1);
				int borderUp = Math.Max (borderThickness/2, 
					handles ? handleSize.Height/2 : 1);
				int borderDn = Math.Max (
					borderThickness - borderThickness/2, 
					handles ? handleSize.Height - handleSize.Height/2 : 1);
				Rectangle r = Rectangle.FromLTRB(
					rectangle.Left - borderRt,
					rectangle.Top - borderDn,
					rectangle.Right + borderLt,
					rectangle.Bottom + borderUp);
				return r;
			}
		}
		
		/// <summary>
		/// The paint order is border and handles, fill, image, outline, then label, so the label
		/// ends up on top. With drawEnabled false, every colour and the image go through the
		/// UrlGrabber grey variants.
		/// </summary>
		internal void Draw (Graphics g, bool drawEnabled) {
			if (!visible) return;


			if (selected) {
				using (Brush hb = new HatchBrush (borderStyle, drawEnabled ? foreColor : UrlGrabber.ToGray (foreColor), 
						Color.Transparent)) {
					using (Pen p = new Pen (hb, borderThickness)) {
			
						g.DrawRectangle (p, BorderStrokeRectangle);
					}
				}

				if (HandlesVisible) {
					using (Brush b = new SolidBrush ( drawEnabled ? backColor : UrlGrabber.ToGray (backColor))) {
						using (Pen p = new Pen (drawEnabled ? foreColor : UrlGrabber.ToGray (foreColor), -1)) {
							Rectangle[] rs = HandlesAround (BorderStrokeRectangle, handleSize);
							for (int i=0; i<rs.Length; i++) {
								// Each handle shrinks by one pixel, because DrawRectangle paints
								// one pixel past the given width and height.
								rs[i].Size = new Size (rs[i].Size.Width-1, rs[i].Size.Height-1);
								g.FillRectangle (b, rs[i]);
								g.DrawRectangle (p, rs[i]);
							}
						} 
					}
				}
			}
			

			if (fillColor != Color.Transparent) {
				using (Brush b = new SolidBrush (drawEnabled ? fillColor : UrlGrabber.ToGray (fillColor))) {
					g.FillRectangle (b, rectangle);
				}
			}

			if (image != null) {
				// The ImageRectangle part of the image is scaled into the shape's rectangle.
				if (drawEnabled)
					g.DrawImage (image, rectangle, ImageRectangle, GraphicsUnit.Pixel);
				else
					UrlGrabber.DrawImageGrayscale (g, image as Bitmap, rectangle, ImageRectangle, GraphicsUnit.Pixel);
			}
			using (Pen p = new Pen (drawEnabled ? foreColor : UrlGrabber.ToGray (foreColor), -1)) {
				// Width and height are reduced by one so the one-pixel outline stays inside the
				// rectangle.
				g.DrawRectangle (p, new Rectangle (rectangle.Left, rectangle.Top, rectangle.Width - 1, rectangle.Height - 1));
			}

			if (textVisible) {
				// The label is measured within the shape's width, then drawn as a box filled with
				// ForeColor and text in BackColor, placed by TextPlacement.
				SizeF sz = g.MeasureString (text, font, rectangle.Width, DefaultStringFormat);
				Size textSize = 
					new Size ((int)Math.Ceiling(sz.Width), (int) Math.Ceiling(sz.Height));
				Point pt = Point.Empty;
				int x = rectangle.Left + (rectangle.Width - textSize.Width) / 2;
				int y = rectangle.Top + (rectangle.Height - textSize.Height) / 2;
				// The right and bottom placements keep one pixel clear of the outline.
				int xRt = rectangle.Right - textSize.Width - 1;
				int yDn = rectangle.Bottom - textSize.Height - 1;
				switch (textPlacement) {
					case ContentAlignment.TopLeft:
						pt = new Point (rectangle.Left, rectangle.Top);
						break;
					case ContentAlignment.TopCenter:
						pt = new Point (x, rectangle.Top);
						break;
					case ContentAlignment.TopRight:
						pt = new Point (xRt, rectangle.Top);
						break;
					case ContentAlignment.MiddleLeft:
						pt = new Point (rectangle.Left, y);
						break;
					case ContentAlignment.MiddleCenter:
						pt = new Point (x, y);
						break;
					case ContentAlignment.MiddleRight:
						pt = new Point (xRt, y);
						break;
					case ContentAlignment.BottomLeft:
						pt = new Point (rectangle.Left, yDn);
						break;
					case ContentAlignment.BottomCenter:
						pt = new Point (x, yDn);
						break;
					case ContentAlignment.BottomRight:
						pt = new Point (xRt, yDn);
						break;
				}
				Rectangle r = new Rectangle (pt, textSize);
				using (Brush b = new SolidBrush (drawEnabled ? foreColor : UrlGrabber.ToGray (foreColor))) {
					g.FillRectangle (b, r);
				}
				using (Brush b = new SolidBrush (drawEnabled ? backColor : UrlGrabber.ToGray (backColor))) {
					g.DrawString (text, font, b, r, DefaultStringFormat);
				}				
			}
		}

		/// <summary>
		/// The order of the two points does not matter. Example: (50,40) and (10,20) give
		/// (10,20,40,20).
		/// </summary>
		public static Rectangle RectangleFromPoints (Point p, Point q) {
			return new Rectangle (
				Math.Min (p.X, q.X),
				Math.Min (p.Y, q.Y),
				Math.Abs (q.X - p.X),
				Math.Abs (q.Y - p.Y));
		}

		/// <summary>
		/// Names the corner the second point heads toward from the first. Ties go to whichever test
		/// comes first, so no movement at all gives SizeSE. Example: (10,10) to (5,20) gives
		/// SizeSW.
		/// </summary>
		public static HitTestCode HitTestCodeFromDragPoints (Point p1, Point p2) {
			int xd = p2.X - p1.X;
			int yd = p2.Y - p1.Y;
			if (xd >= 0 && yd >= 0) 
				return HitTestCode.SizeSE;
			else if (xd <= 0 && yd <= 0)
				return HitTestCode.SizeNW;
			else if (xd >= 0 && yd <= 0)
				return HitTestCode.SizeNE;
			else return HitTestCode.SizeSW;
		}

	
		
		/// <summary>
		/// Read from the system on each call rather than cached.
		/// </summary>
		public static Size DragSize { 
			get { 
				return new Size (
					GetSystemMetrics (68), // SM_CXDRAG
					GetSystemMetrics (69)); // SM_CYDRAG
			}
		}


	}
}
