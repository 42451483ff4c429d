/*
 * Drives a shown editor through its Grab button, then checks the page canvas image and the window
 * title, first for a local HTML page and then for an empty URL.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace WebTracker.Tests
{
	public class EditorTests
	{
		[Fact]
		public void GrabShowsThePageTextAndTitle()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Helpers.Grab(editor, Helpers.Page("Local Page", "Some words of text"));
				Bitmap image = (Bitmap)Helpers.Field<Canvas>(editor, "pageCanvas").Image;
				Assert.Equal(800, image.Width);
				// Dark pixels in the left 200 px show that the page's text was drawn.
				Assert.True(Helpers.HasDarkPixel(image, new Rectangle(0, 0, 200, image.Height)));
				Assert.Equal("Local Page", editor.Text);
				Assert.True(Helpers.Field<Canvas>(editor, "pageCanvas").Enabled);
			}
		}

		[Fact]
		public void GrabWithEmptyUrlShowsNoPageMessage()
		{
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Helpers.Grab(editor, "");
				Bitmap image = (Bitmap)Helpers.Field<Canvas>(editor, "pageCanvas").Image;
				Assert.Equal(new Size(800, 600), image.Size);
				// This 200 by 40 box is centred on the 800 by 600 image, which is where the
				// empty-URL message must appear.
				Assert.True(Helpers.HasDarkPixel(image, new Rectangle(300, 280, 200, 40)));
				Assert.Equal("", editor.Text);
			}
		}
	}
}
