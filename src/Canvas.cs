/*
 * A scrollable WinForms control that paints an optional background image and a collection of
 * shapes, and turns mouse input into selecting, moving and resizing those shapes, or drawing a new
 * one while draw mode is on. Mouse positions are turned into canvas coordinates by subtracting
 * AutoScrollPosition, and painting translates back, so shapes keep unscrolled coordinates.
 * OnMouseDown records the press point that OnMouseMove and OnMouseUp hit-test against. Those two
 * handlers bracket their work in BeginUpdate/EndUpdate, which hold the shape collection's lock and
 * suspend painting until the outermost EndUpdate refreshes. Shape additions, removals and bounds
 * changes come in through the Notify methods, which recompute the scrollable canvas size before
 * raising the public events.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace WebTracker
{
	public class Canvas : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Created with a back-reference to this canvas. Its SyncRoot is the lock taken by
		/// BeginUpdate and OnPaint. Its order decides stacking: painting runs from the last index
		/// to the first, so index 0 ends up on top, and hit tests scan from index 0, so the topmost
		/// shape wins.
		/// </summary>
		private ShapeCollection shapes;

		#region Fields shadowed by properties exposed publicly
		private Size handleSize;
		private int borderThickness;
		private HatchStyle borderStyle;

		private bool textVisible;
		private bool textLocked;
		private ContentAlignment textPlacement;

		private bool movable;
		private bool resizable;
		private HandleVisibility handleVisibility;
		private bool borderSelect;

		private Size minimumSize = new Size( 0, 0 );
		private Size maximumSize = new Size( 0, 0 );
		#endregion

		#region Events
		/// <summary>
		/// Backing delegates for the public events below, exposed through explicit add/remove
		/// accessors; each On method raises its event only when a handler is attached.
		/// </summary>
		private event ShapeEventHandler ShapeAddedEvent;
		private event ShapeEventHandler BeginDragShapeEvent;
		private event ShapeEventHandler DragShapeEvent;
		private event ShapeEventHandler EndDragShapeEvent;
		private event ShapeEventHandler ShapeBoundsChangedEvent;
		private event ShapeEventHandler ShapeRemovedEvent;
		private event ShapeEventHandler SelectionChangedEvent;
		private event ShapeEventHandler BeginDrawingEvent;
		#endregion

		#region Variables
		/// <summary>
		/// Press point in canvas coordinates. OnMouseMove and OnMouseUp hit-test against it rather
		/// than the current position, so a click acts on what was under the pointer when the button
		/// went down.
		/// </summary>
		private Point mouseDownPoint;
		/// <summary>
		/// Set once a move with a button held passes the drag threshold, and cleared in OnMouseUp;
		/// in draw mode a new shape is started only after it is set.
		/// </summary>
		private bool dragging = false;
		private Image image = null;
		private bool drawMode = false;
		/// <summary>
		/// Size.Empty means no explicit size, and the CanvasSize getter then derives one from the
		/// image or the shapes.
		/// </summary>
		private Size canvasSize = Size.Empty;
		/// <summary>
		/// Nesting depth of BeginUpdate calls; while it is above zero, painting, mouse moves and
		/// the canvas size update in the Image setter are skipped.
		/// </summary>
		private int suspendPaint = 0;
		private int alreadyUpdatingCanvasSize = 0;			// 0 = No; 1 = Yes;
		#endregion

		#region Constructor & Destructor
		public Canvas()
		{
			shapes = new ShapeCollection( this );

			// This call is required by the Windows.Forms Designer.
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
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.White;
			this.Cursor = System.Windows.Forms.Cursors.Cross;
			this.ForeColor = System.Drawing.Color.Black;
			this.Name = "Canvas";
		}
		#endregion

		#region Properties

		/// <summary>
		/// The setters of HandleSize, BorderThickness, BorderStyle, TextVisible, TextPlacement,
		/// Resizable and HandleVisibility call Refresh so the change shows at once; the other
		/// setters here only store the value.
		/// </summary>
		public Size HandleSize
		{
			get { return handleSize; }
			set 
			{ 
				handleSize = value;
				this.Refresh();
			}
		}
		public int BorderThickness
		{
			get { return borderThickness; }
			set 
			{ 
				borderThickness = value;
				Refresh();
			}
		}
		public HatchStyle BorderStyle
		{
			get { return borderStyle; }
			set 
			{ 
				borderStyle = value;
				Refresh();
			}
		}

		public bool TextVisible
		{
			get { return textVisible; }
			set 
			{ 
				textVisible = value;
				this.Refresh();
			}
		}
		public bool TextLocked
		{
			get { return textLocked; }
			set { textLocked = value; }
		}
		public ContentAlignment TextPlacement
		{
			get { return textPlacement; }
			set 
			{ 
				textPlacement = value;
				this.Refresh();
			}
		}

		public bool Movable
		{
			get { return movable; }
			set { movable = value; }
		}
		public bool Resizable
		{
			get { return resizable; }
			set 
			{ 
				resizable = value;
				this.Refresh();
			}
		}
		public HandleVisibility HandleVisibility
		{
			get { return handleVisibility; }
			set 
			{ 
				handleVisibility = value;
				this.Refresh();
			}
		}
		public bool BorderSelect
		{
			get { return borderSelect; }
			set { borderSelect = value; }
		}

		public Size MinimumSize
		{
			get { return minimumSize; }
			set { minimumSize = value; }
		}
		public Size MaximumSize
		{
			get { return maximumSize; }
			set { maximumSize = value; }
		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// Adding, removing and resizing a shape can change the derived canvas size, so these three
		/// recompute it before raising their event; a selection change does not affect size and
		/// raises directly.
		/// </summary>
		internal void NotifyShapeAdded( ShapeEventArgs e )
		{
			UpdateCanvasSize();
			OnShapeAdded( e );
		}
		internal void NotifyShapeRemoved( ShapeEventArgs e )
		{
			UpdateCanvasSize();
			OnShapeRemoved( e );
		}
		internal void NotifyShapeBoundsChanged( ShapeEventArgs e )
		{
			UpdateCanvasSize();
			OnShapeBoundsChanged( e );
		}
		internal void NotifySelectionChanged( ShapeEventArgs e )
		{
			OnSelectionChanged( e );
		}

		protected virtual void OnShapeAdded( ShapeEventArgs e )
		{
			if( ShapeAddedEvent != null ) ShapeAddedEvent( this, e );
		}
		public event ShapeEventHandler ShapeAdded
		{
			add { ShapeAddedEvent += value; }
			remove { ShapeAddedEvent -= value; }
		}

		protected virtual void OnBeginDragShape( ShapeEventArgs e )
		{
			if( BeginDragShapeEvent != null ) BeginDragShapeEvent( this, e );
		}
		public event ShapeEventHandler BeginDragShape
		{
			add { BeginDragShapeEvent += value; }
			remove { BeginDragShapeEvent -= value; }
		}

		protected virtual void OnDragShape( ShapeEventArgs e )
		{
			if( DragShapeEvent != null ) DragShapeEvent( this, e );
		}
		public event ShapeEventHandler DragShape
		{
			add { DragShapeEvent += value; }
			remove { DragShapeEvent -= value; }
		}

		protected virtual void OnEndDragShape( ShapeEventArgs e )
		{
			if( EndDragShapeEvent != null ) EndDragShapeEvent( this, e );
		}
		public event ShapeEventHandler EndDragShape
		{
			add { EndDragShapeEvent += value; }
			remove { EndDragShapeEvent -= value; }
		}

		protected virtual void OnShapeBoundsChanged( ShapeEventArgs e )
		{
			if( ShapeBoundsChangedEvent != null ) ShapeBoundsChangedEvent( this, e );
		}
		public event ShapeEventHandler ShapeBoundsChanged
		{
			add { ShapeBoundsChangedEvent += value; }
			remove { ShapeBoundsChangedEvent -= value; }
		}

		protected virtual void OnShapeRemoved( ShapeEventArgs e )
		{
			if( ShapeRemovedEvent != null ) ShapeRemovedEvent( this, e );
		}
		public event ShapeEventHandler ShapeRemoved
		{
			add { ShapeRemovedEvent += value; }
			remove { ShapeRemovedEvent -= value; }
		}

		protected virtual void OnSelectionChanged( ShapeEventArgs e )
		{
			if( SelectionChangedEvent != null ) SelectionChangedEvent( this, e );
		}
		public event ShapeEventHandler SelectionChanged
		{
			add { SelectionChangedEvent += value; }
			remove { SelectionChangedEvent -= value; }
		}


		protected virtual void OnBeginDrawing( ShapeEventArgs e )
		{
			if( BeginDrawingEvent != null ) BeginDrawingEvent( this, e );
		}
		public event ShapeEventHandler BeginDrawing
		{
			add { BeginDrawingEvent += value; }
			remove { BeginDrawingEvent -= value; }
		}
		#endregion

		#region Base Class Event Overrides

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// Ignored in the designer and while disabled, so no capture starts; OnMouseUp has the
			// same guards.
			if( DesignMode ) return;
			if( !Enabled ) return;

			// The press point in canvas coordinates, converted as OnMouseMove converts them. The
			// mouse stays captured until OnMouseUp releases it.
			mouseDownPoint = new Point( e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y );
			Capture = true;
			base.OnMouseDown( e );
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if( DesignMode ) return;

			if( !Enabled ) return;

			// While an update is open the whole move is dropped, including the base handler.
			if( !CanUpdate ) return;

			// Example: scrolled 100 pixels down, AutoScrollPosition.Y is -100, so a client Y of 50
			// becomes canvas Y 150.
			Point mouseMovePoint = new Point( e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y );
			bool updated = false;

			BeginUpdate();

			// Here updated only means some shape is selected. In draw mode that blocks starting a
			// new shape, and at the end it allows the drag step.
			int selectedCount = 0;
			bool someonesDragging = false;
			foreach( Shape s in shapes )
			{
				if( s.Selected )
				{
					updated = true;
					selectedCount++;
				}

				if( s.Dragging != HitTestCode.None ) someonesDragging = true;
			}

			// Check that we've moved enough to call it a drag.
			Rectangle rectangle = Shape.RectangleFromPoints( mouseMovePoint, mouseDownPoint );
			// A move counts as a drag once it spans at least DragSize in width or height, so small
			// jitter while the button is down does not set dragging.
			bool dragged = rectangle.Width >= Shape.DragSize.Width || rectangle.Height >= Shape.DragSize.Height;
			if( !dragging && (e.Button != MouseButtons.None) )
			{
				if( dragged ) dragging = true;
			}

			// Before the threshold only the cross cursor is kept. After it, with nothing selected
			// and the left button down, BeginDrawing lets a handler supply a new shape, which is
			// given the dragged rectangle, selected, added and put into a drag from the press
			// point, so later moves carry on sizing it.
			if( drawMode )
			{
				if( !dragging )
				{
					if( Cursor != Cursors.Cross ) Cursor = Cursors.Cross;

					base.OnMouseMove( e );
					EndUpdate();
					return;
				}

				if( !updated && (e.Button == MouseButtons.Left) )
				{
					HitTestCode hitTestCode = Shape.HitTestCodeFromDragPoints( mouseDownPoint, mouseMovePoint );
					ShapeEventArgs args = new ShapeEventArgs();
					OnBeginDrawing( args );
					// If no handler sets Shape, nothing is created and the move goes on as an
					// ordinary one.
					if( args.Shape != null )
					{
						updated = true;
						args.Shape.Rectangle = rectangle;
						args.Shape.Selected = true;
						shapes.Add( args.Shape );
						OnSelectionChanged( args.Shape.eventArgs );

						args.Shape.BeginDrag( mouseDownPoint, hitTestCode );
						Cursor = args.Shape.GetCursor( hitTestCode );
						someonesDragging = true;
						OnBeginDragShape( args.Shape.eventArgs );
					}
				}
			}

			bool noShapesHit = true;
			// With no button pressed this is a hover: the cursor shows the grip of the first shape
			// hit, or SizeAll when several shapes are selected, since they then move together.
			if( e.Button == MouseButtons.None )
			{
				// Get things started by placing a 'select' cursor over slected and enabled shapes
				// if the mouse is within a 'grip' area.
				foreach( Shape s in shapes )
				{
					HitTestCode hitTest = s.HitTest( mouseMovePoint );
					if( hitTest != HitTestCode.None )
					{
						if( selectedCount > 1 )
							Cursor = Cursors.SizeAll;
						else
							Cursor = s.GetCursor( hitTest );

						noShapesHit = false;
						break;
					}
				}

				// Revert to the default pointer if no 'grips' are active.
				if( noShapesHit )
				{
					Cursor = Cursors.Arrow;
					base.OnMouseMove( e );
				}
			}
			else if( !someonesDragging )
			{
				// A button is down and no drag is active yet. The first shape hit at the press
				// point gets selected, then a drag starts on every selected shape, with Move
				// forced when more than one was selected before this move, so a group is never
				// resized.
				HitTestCode hitTestCode = HitTestCode.None;
				Shape hitShape = null;
				bool hitShapeWasSelected = false;
				foreach( Shape s in shapes )
				{
					hitTestCode = s.HitTest( mouseDownPoint );
					if( hitTestCode != HitTestCode.None )
					{
						hitShapeWasSelected = s.Selected;
						s.Selected = true;
						hitShape = s;
						break;
					}
				}
				// Other selections are cleared unless the hit shape was already selected or
				// ModifierKeys is exactly Shift or exactly Control; holding both still clears.
				if( !hitShapeWasSelected && ModifierKeys != Keys.Shift && ModifierKeys != Keys.Control )
				{
					foreach( Shape s in shapes )
					{
						if( object.ReferenceEquals( s, hitShape ) ) continue;

						s.Selected = false;
					}
				}

				if( hitShape != null )
				{
					// always move together, so do not count on resize being locked correctly...
					if( selectedCount > 1 )
					{
						hitTestCode = HitTestCode.Move;
						Cursor = Cursors.SizeAll;
					}

					foreach( Shape s in shapes )
					{
						if( s.Selected )
						{
							updated = true;
							s.BeginDrag( mouseDownPoint, hitTestCode );
							someonesDragging = true;
							OnBeginDragShape( s.eventArgs );
						}
					}
				}

				if( !updated ) base.OnMouseMove( e );
			}

			if( updated )
			{
				// noShapesHit stays true whenever a button is down, because only the hover branch
				// clears it, so shapes are dragged only on pressed moves. Old and new bounds are
				// both invalidated so the area a shape leaves gets repainted.
				if( noShapesHit && someonesDragging )
				{
					foreach( Shape s in shapes )
					{
						if( s.Selected )
						{
							Invalidate( s );
							s.Drag( mouseMovePoint );
							Invalidate( s );

							OnDragShape( s.eventArgs );
						}
					}
				}
			}
			EndUpdate();
		}

		/// <summary>
		/// Shape bounds are in canvas coordinates; offsetting by AutoScrollPosition, which is
		/// negative when scrolled, gives client coordinates for invalidation. A null shape is
		/// ignored.
		/// </summary>
		public void Invalidate( Shape s )
		{
			if( s != null )
			{
				Rectangle r = s.Bounds;
				r.Offset( AutoScrollPosition );
				Invalidate( r );
			}
		}
		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus ( e );
		}

		/// <summary>
		/// EndUpdate repaints only when the outermost update ends, so selecting every shape leads
		/// to at most one refresh from this method.
		/// </summary>
		public void SelectAll()
		{
			BeginUpdate();
			foreach( Shape s in shapes )
			{
				s.Selected = true;
			}
			EndUpdate();
		}

		public void ScrollIntoView( Shape s )
		{
			// Visible area in canvas coordinates, shrunk by 20 pixels on the right and bottom. If
			// the shape's top-left corner lies outside it, the view scrolls so that corner lands
			// in the centre. Example: a 400x300 client and a shape at (1000, 800) scroll to (800,
			// 650), putting the corner at client (200, 150).
			Rectangle rect = new Rectangle( -AutoScrollPosition.X, -AutoScrollPosition.Y, ClientSize.Width - 20, ClientSize.Height - 20 );
			if( !rect.Contains( s.Rectangle.Location ) )
			{
				Point point = new Point( s.Rectangle.Left - ClientSize.Width / 2, s.Rectangle.Top - ClientSize.Height / 2 );
				AutoScrollPosition = point;
			}
		}
		public void UnselectAll()
		{
			BeginUpdate();
			foreach( Shape s in shapes )
			{
				s.Selected = false;
			}
			EndUpdate();
		}
		public Image Image
		{
			get { return image; }
			set 
			{
				// Trigger a Repaint on the rectangle that previously contained the image.
				if( image != null )
					Invalidate( new Rectangle( Point.Empty, image.Size ) );

				image = value;

				// Trigger a Repaint on the rectangle that now contains the image.
				if( image != null )
					Invalidate( new Rectangle( Point.Empty, image.Size ) );

				if( CanUpdate )
				{
					UpdateCanvasSize();
					Update();
				}
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if( DesignMode ) return;
			if( !Enabled ) return;

			Point mouseUpPoint = new Point( e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y );

			BeginUpdate();

			// Capture and the drag flag are released first, so the next press starts fresh.
			Capture = false;
			dragging = false;
			Cursor = drawMode ? Cursors.Cross : Cursors.Arrow;

			bool someonesDragging = false;
			foreach( Shape s in shapes )
			{
				if( s.Dragging != HitTestCode.None ) someonesDragging = true;
			}
			// If any shape is mid-drag, the release ends it: draw mode is switched off, so drawing
			// another shape needs DrawMode set again, each dragging shape takes the release point
			// as its last position, and EndDragShape is raised.
			if( someonesDragging )
			{
				DrawMode = false;

				foreach( Shape s in shapes )
				{
					if( s.Dragging != HitTestCode.None )
					{
						Invalidate( s );
						s.Drag( mouseUpPoint );
						s.EndDrag();
						Invalidate( s );

						OnEndDragShape( s.eventArgs );
					}
				}
			}
			else
			{
				// Otherwise this was a click on the shape under the press point. A left click
				// selects it and clears the others unless exactly Shift or Control is held; a
				// right click adds it to the selection and shows ContextMenu at the click. A click
				// on empty canvas clears every selection.
				bool noShapesHit = true;
				foreach( Shape s in shapes )
				{
					HitTestCode hitTest = s.HitTest( mouseDownPoint );
					if( hitTest != HitTestCode.None )
					{
						if( e.Button == MouseButtons.Left )
						{
							if( ModifierKeys != Keys.Shift && ModifierKeys != Keys.Control )
							{
								foreach( Shape t in shapes )
								{
									if( object.ReferenceEquals( t, s ) ) continue;

									t.Selected = false;
								}
							}
							s.Selected = true;
						}
						else if( e.Button == MouseButtons.Right )
						{
							s.Selected = true;
							if( ContextMenu != null ) ContextMenu.Show( this, new Point( e.X, e.Y ) );
						}

						noShapesHit = false;
						break;
					}
				}
				if( noShapesHit )
				{
					foreach( Shape s in shapes )
					{
						s.Selected = false;
					}
					base.OnMouseUp( e );
				}
			}

			EndUpdate();
		}

		public bool CanUpdate
		{
			// CompareExchange with equal values never changes the counter; here it serves as an
			// atomic read.
			get { return (Interlocked.CompareExchange( ref suspendPaint, 0, 0 ) == 0); }
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			// While an update is open the paint is skipped entirely, background included, and
			// EndUpdate's refresh redraws afterwards.
			if( CanUpdate )
			{
				lock( shapes.SyncRoot )
				{
					try
					{
						// The clip rectangle moved into canvas coordinates serves as the source
						// area of the image, so only the visible part is copied.
						Rectangle srcClippingRect = e.ClipRectangle;
						srcClippingRect.Offset( -AutoScrollPosition.X, -AutoScrollPosition.Y );

						// Draw (possibly) stretched image, if we have one.
						if( Enabled )
						{
							using( Brush brush = new SolidBrush( BackColor ) )
							{
								e.Graphics.FillRectangle( brush, e.ClipRectangle );
							}
							if( image != null )
								e.Graphics.DrawImage( image, e.ClipRectangle, srcClippingRect, GraphicsUnit.Pixel );
						}
						else
						{
							// Disabled canvas: the background and the image are drawn in
							// grayscale.
							using( Brush brush = new SolidBrush( UrlGrabber.ToGray( BackColor ) ) )
							{
								e.Graphics.FillRectangle( brush, e.ClipRectangle );
							}
							if( image != null )
								UrlGrabber.DrawImageGrayscale( e.Graphics, image as Bitmap, e.ClipRectangle, srcClippingRect, GraphicsUnit.Pixel );
						}
					}
					catch( Exception x )
					{
						Debug.WriteLine( string.Format( "WARNING: {0}", x ) );
					}

					e.Graphics.InterpolationMode = InterpolationMode.High;
					e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

					// Adjust drawing to correct for scrolling.
					e.Graphics.TranslateTransform( AutoScrollPosition.X, AutoScrollPosition.Y );

					// Draw border, if we have an image.
					if( image != null )
					{
						// A 4-pixel pen drawn just past the image's right and bottom edges, in
						// canvas coordinates after the translation.
						using( Pen p = new Pen( Color.DarkGray, 4 ) )
						{
							// Draw the two lines to display the border around the image.
							e.Graphics.DrawLines( p,
								new Point[] 
								{
									new Point( image.Width + 4, 0 ), 
									new Point( image.Width + 4, image.Height + 4 ),
									new Point( 4, image.Height + 4 )
								} );
						}
					}

					// A shape is drawn as enabled only when both it and the canvas are enabled; a
					// failing shape is logged and the rest still draw.
					for( int i = shapes.Count - 1; i >= 0; i-- )
					{
						// Draw the shapes - if the shape fails, do not prevent the other shapes from drawing.
						try
						{
							shapes[i].Draw( e.Graphics, shapes[i].Enabled && Enabled );
						}
						catch( Exception x )
						{
							Debug.WriteLine( string.Format( "WARNING: {0}", x ) );
						}
					}
				}
			}

			base.OnPaint( e );
		}

		#endregion

		public ShapeCollection Shapes
		{ get { return shapes; } }

		public bool DrawMode
		{ 
			get { return drawMode; } 
			set 
			{ 
				// The cursor is reset with the mode; OnMouseUp switches the mode off after a drag
				// ends.
				drawMode = value; 
				if( drawMode ) 
					Cursor = Cursors.Cross;
				else
					Cursor = Cursors.Arrow;
			} 
		}

		protected override void WndProc( ref Message m )
		{
			// OnMouseUp shows the context menu when a right click hits a shape, so the one that
			// WM_CONTEXTMENU (0x7B) would show again after it is left out.
			if( m.Msg == 0x7B ) return;
			base.WndProc( ref m );
		}

		/// <summary>
		/// Arrow keys are claimed as input keys so they reach the control's key events instead of
		/// moving focus to another control.
		/// </summary>
		protected override bool IsInputKey( Keys keyData )
		{
			switch( keyData )
			{
			case Keys.Up:
				return true;
			case Keys.Down:
				return true;
			case Keys.Left:
				return true;
			case Keys.Right:
				return true;
			default:
				return base.IsInputKey( keyData );
			}
		}

		[DefaultValue( "0, 0" )]
		public Size CanvasSize
		{
			get
			{
				// In the designer the stored value is returned as is. Otherwise the explicit size
				// wins, then the image size, then the union of shape bounds. Example: one shape at
				// (50, 60) sized 100x40, unioned with Rectangle.Empty, includes the origin and
				// gives 150x100. An image that throws when asked its size gives Size.Empty.
				if( DesignMode ) 
				{
					return canvasSize;
				}
				else if( canvasSize == Size.Empty )
				{
					if( image != null )
					{
						try
						{
							return image.Size;
						}
						catch( Exception )
						{
							Debug.Assert( false );
							return Size.Empty;
						}
					}
					else if( shapes.Count == 0 )
					{
						return Size.Empty;
					}
					else
					{
						Rectangle rect = Rectangle.Empty;
						lock( shapes.SyncRoot )
						{
							foreach( Shape s in shapes )
								rect = Rectangle.Union( rect, s.Bounds );
						}
						return rect.Size;
					}
				}
				else
				{
					return canvasSize;
				}
			}
			set
			{
				canvasSize = value;
				UpdateCanvasSize();
			}
		}



		/// <summary>
		/// Must be paired with EndUpdate on the same thread, since the monitor on SyncRoot is held
		/// in between; nesting works because both the count and the monitor nest.
		/// </summary>
		public void BeginUpdate()
		{
			Interlocked.Increment( ref suspendPaint );
			Monitor.Enter( shapes.SyncRoot );
		}

		public void EndUpdate()
		{
			// The monitor is released first. A count already at zero just refreshes; otherwise
			// only the decrement that reaches zero refreshes and updates, so nested updates
			// repaint once.
			Monitor.Exit( shapes.SyncRoot );
			if( Interlocked.CompareExchange( ref suspendPaint, 0, 0 ) == 0 )
			{
				Refresh();
				Update();
			}
			else if( Interlocked.Decrement( ref suspendPaint ) == 0 )
			{
				Refresh();
				Update();
			}
		}

		private void UpdateCanvasSize()
		{
			// Check for re-entracy, and skip the rest of this method, if previous iteration is already in progress.
			if( Interlocked.CompareExchange( ref alreadyUpdatingCanvasSize, 1, 0 ) != 0 ) return;

			// Shape rectangles are changed under the update bracket; any nested call, such as one
			// through NotifyShapeBoundsChanged, returns at once because of the guard.
			BeginUpdate();

			Size size = CanvasSize;

			foreach( Shape shape in shapes )
			{
				Rectangle rect = shape.Rectangle;
				int left = rect.Left;
				int top = rect.Top;
				// A shape that runs past the right or bottom edge is pulled back inside. Example:
				// width 400, shape at 380 with width 40 gives Right 420 >= 400, so left = 359.
				if( rect.Right >= size.Width ) left = Math.Max( 0, size.Width - rect.Width - 1 );
				if( rect.Bottom >= size.Height ) top = Math.Max( 0, size.Height - rect.Height - 1 );
				if( left != rect.Left || top != rect.Top ) shape.Rectangle = new Rectangle( left, top, rect.Width, rect.Height );
			}

			// Makes the scrollbars span the whole canvas size computed above.
			AutoScrollMinSize = size;

			// IMPORTANT: release method guard.
			Interlocked.Exchange( ref alreadyUpdatingCanvasSize, 0 );

			EndUpdate();
		}
	}
}
