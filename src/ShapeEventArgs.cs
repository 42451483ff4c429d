/*
 * Event data carrying a Shape; only args built with the parameterless constructor let handlers set
 * Shape.
 */
using System;

namespace WebTracker
{
	public class ShapeEventArgs : EventArgs
	{
		private Shape shape;
		/// <summary>
		/// Fixed by the constructor; never changes afterward.
		/// </summary>
		private bool editable;

		public Shape Shape	{
			get { return shape; }
			set { if (!editable) throw new InvalidOperationException("Property is read-only."); shape = value; }
		}
		public bool Editable { get { return editable; } }

		public ShapeEventArgs() : base()
		{
			editable = true;
			shape = null;
		}

		public ShapeEventArgs(Shape shape) : base()
		{
			editable = false;
			this.shape = shape;
		}
	}
}
