/*
 * Works the page canvas through menu items and simulated mouse calls. It checks that drawing,
 * selecting, reordering and deleting regions reach both the notification's region lists and the
 * canvas shapes, and it also covers landmark and threshold edits, the context menu position and
 * the page-edge limit.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WebTracker.Tests
{
	public class RegionTests
	{
		[Fact]
		public void DrawingARegionAddsItWithTheDraggedSource()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				RegionBase region = Helpers.Draw(editor, "newCopyRegionMenuItem", new Rectangle(10, 20, 50, 30));
				WebPageNotification notification = Helpers.Field<WebPageNotification>(editor, "notification");
				Assert.Same(region, Assert.Single(notification.CopyRegions));
				Assert.Equal(new Rectangle(10, 20, 50, 30), region.Source);
				// Finishing the drag must leave draw mode.
				Assert.False(Helpers.Field<Canvas>(editor, "pageCanvas").DrawMode);
			}
		}

		[Fact]
		public void DeleteAndBringToFrontReachModelAndCanvas()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Canvas canvas = Helpers.Field<Canvas>(editor, "pageCanvas");
				WebPageNotification notification = Helpers.Field<WebPageNotification>(editor, "notification");
				RegionBase a = Helpers.Draw(editor, "newChangeRegionMenuItem", new Rectangle(10, 10, 40, 40));
				RegionBase b = Helpers.Draw(editor, "newChangeRegionMenuItem", new Rectangle(100, 10, 40, 40));
				RegionBase c = Helpers.Draw(editor, "newChangeRegionMenuItem", new Rectangle(200, 10, 40, 40));
				// Newest first: each drawn region goes to the front of the list.
				Assert.Equal(new RegionBase[] { c, b, a }, notification.ChangeRegions);

				// (30, 30) lies only inside a, so the click selects it, and bringing it to the
				// front puts it first in both the list and the shapes.
				Helpers.Click(canvas, new Point(30, 30));
				Helpers.Field<MenuItem>(editor, "bringToFrontMenuItem").PerformClick();
				Assert.Equal(new RegionBase[] { a, c, b }, notification.ChangeRegions);
				Assert.Same(a, canvas.Shapes[0].Tag);

				// (220, 30) selects c, and sending it to the back moves it last, giving a, b, c.
				Helpers.Click(canvas, new Point(220, 30));
				Helpers.Field<MenuItem>(editor, "sendToBackMenuItem").PerformClick();
				Assert.Equal(new RegionBase[] { a, b, c }, notification.ChangeRegions);
				Assert.Same(c, canvas.Shapes[2].Tag);

				// (120, 30) selects b; deleting it removes it from the list and its shape from the
				// canvas.
				Helpers.Click(canvas, new Point(120, 30));
				Helpers.Field<MenuItem>(editor, "deleteMenuItem").PerformClick();
				Assert.Equal(new RegionBase[] { a, c }, notification.ChangeRegions);
				Assert.Equal(2, canvas.Shapes.Count);
				Assert.Same(c, canvas.Shapes[1].Tag);
			}
		}

		[Fact]
		public void RightClickOnAScrolledCanvasShowsTheMenuAtThePointer()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Helpers.Grab(editor, "");
				Canvas canvas = Helpers.Field<Canvas>(editor, "pageCanvas");
				Helpers.Draw(editor, "newChangeRegionMenuItem", new Rectangle(120, 70, 50, 40));
				canvas.AutoScrollPosition = new Point(100, 50);
				// AutoScrollPosition reads back as negative offsets, so at is where page point
				// (130, 80), inside the region, lies in client coordinates. NotEqual proves the
				// canvas really scrolled.
				Point at = new Point(130 + canvas.AutoScrollPosition.X, 80 + canvas.AutoScrollPosition.Y);
				Assert.NotEqual(new Point(130, 80), at);

				// Show turns the point to the screen just after Popup, and its window is up by the
				// time a call posted from Popup runs; Mono keeps it in the menu's internal field Wnd.
				Point expected = Point.Empty, shown = Point.Empty;
				canvas.ContextMenu.Popup += delegate
				{
					expected = canvas.PointToScreen(at);
					canvas.BeginInvoke((MethodInvoker)delegate
					{
						Control menu = (Control)typeof(Menu).GetField("Wnd", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(canvas.ContextMenu);
						shown = menu.Location;
						menu.Hide();
					});
				};
				// The right-button press and release must bring up the canvas's context menu, and
				// the handlers above record where it was shown.
				Helpers.Mouse(canvas, "OnMouseDown", MouseButtons.Right, at.X, at.Y);
				Helpers.Mouse(canvas, "OnMouseUp", MouseButtons.Right, at.X, at.Y);
				Assert.Equal(expected, shown);
			}
		}

		[Fact]
		public void LandmarkAndThresholdReachTheSelectedRegion()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				RegionBase landmark = Helpers.Draw(editor, "newLandmarkRegionMenuItem", new Rectangle(10, 10, 40, 40));
				ChangeRegion region = (ChangeRegion)Helpers.Draw(editor, "newChangeRegionMenuItem", new Rectangle(100, 10, 40, 40));
				ComboBox landmarks = Helpers.Field<ComboBox>(editor, "landmarkComboBox");
				// The combo box lists "(none)" ahead of each landmark.
				Assert.Equal(new object[] { "(none)", landmark.Text }, new ArrayList(landmarks.Items).ToArray());
				landmarks.SelectedItem = landmark.Text;
				Helpers.Field<NumericUpDown>(editor, "thresholdUpDown").Value = 30;
				Assert.Equal(landmark.Text, region.LandmarkName);
				Assert.Equal(30.0, region.Threshold);

				landmarks.SelectedIndex = 0;
				// Index 0 unlinks the landmark, which SafeLandmarkName reports as "(none)".
				Assert.Equal("(none)", region.SafeLandmarkName);
			}
		}

		[Fact]
		public void ARegionDraggedPastThePageEdgeIsPulledBack()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Helpers.Grab(editor, "");
				RegionBase region = Helpers.Draw(editor, "newCopyRegionMenuItem", new Rectangle(700, 500, 50, 40));
				Helpers.Drag(Helpers.Field<Canvas>(editor, "pageCanvas"), new Point(720, 520), new Point(790, 590));
				// The drag moves the region by (70, 90), which would put it at (770, 590), past
				// the 800 by 600 page. It is pulled back so that its Right and Bottom come to 799
				// and 599.
				Assert.Equal(new Rectangle(749, 559, 50, 40), region.Source);
			}
		}
	}
}
