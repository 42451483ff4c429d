using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace WebTracker
{
	/// <summary>
	/// Callback signature used for shape events.
	/// </summary>
	public delegate void ShapeEventHandler(object sender, ShapeEventArgs e);
	/// <summary>
	/// Decides when the resize handles of a shape are drawn.
	/// </summary>
	public enum HandleVisibility
	{
		// Handles are never rendered
		Never,
		// Handles are always rendered
		Always,
		// Handles are rendered for selected shapes
		WhenSelected
	}
	/// <summary>
	/// The result of hit-testing a point against a shape. The eight Size codes name the handle
	/// under the point by compass direction, and Move covers the body of any shape.
	/// </summary>
	public enum HitTestCode
	{
		// The point folls outside the shape, and the shape is not selected.
		None,
		// The point falls on the NW resizing handle of a selected shape.
		SizeNW,
		// The point falls on the N resizing handle of a selected shape.
		SizeN,
		// The point falls on the NE resizing handle of a selected shape.
		SizeNE,
		// The point falls on the E resizing handle of a selected shape.
		SizeE,
		// The point falls on the SE resizing handle of a selected shape.
		SizeSE,
		// The point falls on the S resizing handle of a selected shape.
		SizeS,
		// The point falls on the SW resizing handle of a selected shape.
		SizeSW,
		// The point falls on the W resizing handle of a selected shape.
		SizeW,
		// The point falls on an unselected shape or on the
		// body of some selected shape.
		Move
	}
}
