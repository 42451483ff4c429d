/*
 * Holds a canvas's shapes in a read-only list whose order the z-order methods rearrange; new
 * shapes go to index 0, the same slot BringToFront uses. Adding and removing keep each shape's
 * canvas field, the canvas redraw and its add/remove notifications in step.
 */
using System;
using System.Collections;

namespace WebTracker
{
	public class ShapeCollection : ReadOnlyCollectionBase
	{
		private Canvas canvas;

		internal ShapeCollection(Canvas canvas)
		{
			this.canvas = canvas;
		}

		public object SyncRoot {
			get { return InnerList.SyncRoot; }
		}

		public Shape Add(Shape a)
		{
			// A shape can belong to one canvas at a time; Remove and Clear reset its canvas to
			// null so it can be added again.
			if (a.canvas != null) throw new InvalidOperationException("Shape already added to another canvas.");
			a.canvas = canvas;
			InnerList.Insert(0, a);
			canvas.Invalidate(a);
			canvas.NotifyShapeAdded(a.eventArgs);
			return a;
		}

		internal void BringToFront(Shape a)
		{
			InnerList.Remove(a);
			InnerList.Insert(0, a);
		}

		internal void SendToBack(Shape a)
		{
			InnerList.Remove(a);
			InnerList.Add(a);
		}

		internal void BringForward(Shape a)
		{
			int pos = InnerList.IndexOf(a);
			InnerList.RemoveAt(pos);
			// Math.Max keeps a shape already at index 0 in place: pos 0 reinserts at 0.
			InnerList.Insert(Math.Max(0, pos - 1), a);
		}

		internal void SendBackward(Shape a)
		{
			int pos = InnerList.IndexOf(a);
			InnerList.RemoveAt(pos);
			++pos;
			// With 3 shapes and the shape last (pos 2), removal leaves Count 2 and pos becomes 3,
			// so it is appended.
			if (pos >= InnerList.Count) InnerList.Add(a);
			else InnerList.Insert(pos, a);
		}

		internal int IndexOf(Shape a)
		{
			return InnerList.IndexOf(a);
		}

		public void Remove(Shape a)
		{
			if (InnerList.Contains(a)) {
				a.canvas = null;
				InnerList.Remove(a);
				canvas.Invalidate(a);
				canvas.NotifyShapeRemoved(a.eventArgs);
			}
		}

		public Shape this[int index] {
			get { return InnerList[index] as Shape; }
		}

		public void Clear()
		{
			// The copy lets every shape be detached and announced after one refresh of the emptied
			// canvas.
			ArrayList ar = InnerList.Clone() as ArrayList;
			InnerList.Clear();
			canvas.Refresh();

			foreach (Shape a in ar) {
				a.canvas = null;
				canvas.NotifyShapeRemoved(new ShapeEventArgs(a));
			}
		}
	}
}
