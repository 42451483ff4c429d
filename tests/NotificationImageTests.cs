/*
 * Checks the image a notification builds from its copy regions, whose pixels must match the page
 * at each region's source. It also checks that Preview with no copy region opens a window titled
 * like the editor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace WebTracker.Tests
{
	public class NotificationImageTests
	{
		[Fact]
		public void CompositeHoldsThePagePixelsAtTheDestinations()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Helpers.Grab(editor, Helpers.Page("Two", "AAAAAAAAAAAAAAAA", "some other line", "BBBBBBBBBBBBBBBB"));
				CopyRegion a = (CopyRegion)Helpers.Draw(editor, "newCopyRegionMenuItem", new Rectangle(4, 20, 180, 22));
				CopyRegion b = (CopyRegion)Helpers.Draw(editor, "newCopyRegionMenuItem", new Rectangle(4, 56, 180, 22));
				Canvas thumbnails = Helpers.Field<Canvas>(editor, "thumbnailCanvas");
				// Both thumbnails start at (0, 0); b was drawn later, so it lies on top and this
				// drag moves it by (10, 30).
				Helpers.Drag(thumbnails, new Point(90, 10), new Point(100, 40));
				Assert.Equal(new Rectangle(0, 0, 180, 22), a.Destination);
				Assert.Equal(new Rectangle(10, 30, 180, 22), b.Destination);
				// The thumbnail shape shows the part of the page under b's source.
				Assert.Equal(b.Source, b.ThumbnailCanvasShape.ImageRectangle);

				WebPageNotification notification = Helpers.Field<WebPageNotification>(editor, "notification");
				Bitmap page = (Bitmap)notification.Image;
				Bitmap composite = (Bitmap)notification.CompositeImage;
				// This is 2 px past the farthest destination corner, (10 + 180, 30 + 22) = (190,
				// 52).
				Assert.Equal(new Size(192, 54), composite.Size);
				Assert.True(Helpers.HasDarkPixel(composite, b.Destination));
				foreach(CopyRegion r in new CopyRegion[] { a, b })
					for(int y = 0; y < r.Source.Height; y++)
						for(int x = 0; x < r.Source.Width; x++)
							Assert.Equal(page.GetPixel(r.Source.X + x, r.Source.Y + y).GetBrightness(),
								composite.GetPixel(r.Destination.X + x, r.Destination.Y + y).GetBrightness(), 1);
			}
		}

		[Fact]
		public void PreviewWithNoCopyRegionSaysSo()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Helpers.Grab(editor, "");
				string title = Helpers.Modal(editor, Helpers.Field<MenuItem>(editor, "previewMenuItem").PerformClick);
				Assert.Equal(editor.Text, title);
			}
		}
	}
}
