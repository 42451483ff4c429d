/*
 * Builds a notification in one editor and saves it, then opens the file in a fresh editor. It
 * checks that the URL, title, region rectangles, landmark link and threshold come back, along with
 * the shapes on both canvases.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WebTracker.Tests
{
	public class FileTests
	{
		[Fact]
		public void SaveThenOpenBringsTheSetupBack()
		{
			string url = Helpers.Page("Saved", "a line of text");
			string file = Path.GetTempFileName();
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Helpers.Grab(editor, url);
				Helpers.Draw(editor, "newLandmarkRegionMenuItem", new Rectangle(10, 10, 40, 20));
				Helpers.Draw(editor, "newChangeRegionMenuItem", new Rectangle(60, 10, 40, 20));
				// Index 0 is "(none)", so 1 links the just-drawn change region to the landmark,
				// and the threshold set next goes to that region as well.
				Helpers.Field<ComboBox>(editor, "landmarkComboBox").SelectedIndex = 1;
				Helpers.Field<NumericUpDown>(editor, "thresholdUpDown").Value = 25;
				Helpers.Draw(editor, "newCopyRegionMenuItem", new Rectangle(110, 10, 40, 20));
				Helpers.Draw(editor, "newCopyRegionMenuItem", new Rectangle(160, 10, 40, 20));
				// Both copy thumbnails start at (0, 0, 40, 20), and the later one lies on top.
				// This drag moves it by (10, 40) to (10, 40, 40, 20), as checked below.
				Helpers.Drag(Helpers.Field<Canvas>(editor, "thumbnailCanvas"), new Point(20, 10), new Point(30, 50));
				Helpers.Field<WebPageNotification>(editor, "notification").SaveAs(file);
			}
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				// Open is private, so it is reached by reflection.
				typeof(EditorForm).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { file });
				WebPageNotification n = Helpers.Field<WebPageNotification>(editor, "notification");
				Assert.Equal(url, Helpers.Field<TextBox>(editor, "urlTextBox").Text);
				Assert.Equal("Saved", editor.Text);
				Assert.Equal(new Rectangle(10, 10, 40, 20), n.LandmarkRegions[0].Source);
				Assert.Equal(new Rectangle(60, 10, 40, 20), n.ChangeRegions[0].Source);
				Assert.Equal(n.LandmarkRegions[0].Text, n.ChangeRegions[0].LandmarkName);
				Assert.Equal(25.0, n.ChangeRegions[0].Threshold);
				Assert.Equal(new Rectangle(160, 10, 40, 20), n.CopyRegions[0].Source);
				Assert.Equal(new Rectangle(10, 40, 40, 20), n.CopyRegions[0].Destination);
				Assert.Equal(new Rectangle(0, 0, 40, 20), n.CopyRegions[1].Destination);

				Canvas page = Helpers.Field<Canvas>(editor, "pageCanvas");
				Canvas thumbnails = Helpers.Field<Canvas>(editor, "thumbnailCanvas");
				Assert.Same(n.Image, page.Image);
				// One landmark, one change region and two copy regions. The newest region comes
				// first, so shape 0 is the second copy region.
				Assert.Equal(4, page.Shapes.Count);
				Assert.Same(n.CopyRegions[0], page.Shapes[0].Tag);
				Assert.Equal(n.CopyRegions[0].Source, page.Shapes[0].Rectangle);
				Assert.Same(n.CopyRegions[0].ThumbnailCanvasShape, thumbnails.Shapes[0]);
				Assert.Equal(n.CopyRegions[0].Destination, thumbnails.Shapes[0].Rectangle);
			}
			File.Delete(file);
		}
	}
}
