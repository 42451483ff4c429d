/*
 * Tests the limits on dragging a shape, landmark tracking between two photos, and PNG and base64
 * round trips of images and photos. It works on hand-drawn bitmaps without an editor.
 */
using System;
using System.Drawing;
using Collabrary;
using Xunit;

namespace WebTracker.Tests
{
	public class RuleTests
	{
		[Fact]
		public void ShapeDragMovesAndResizesWithinItsLimits()
		{
			Shape s = new Shape();
			s.Movable = true;
			s.Resizable = true;
			s.MinimumSize = new Size(10, 10);
			s.MaximumSize = new Size(100, 0);
			s.Rectangle = new Rectangle(20, 20, 50, 50);

			s.BeginDrag(new Point(30, 30), HitTestCode.Move);
			s.Drag(new Point(35, 40));
			Assert.Equal(new Rectangle(25, 30, 50, 50), s.Rectangle);

			s.BeginDrag(new Point(75, 80), HitTestCode.SizeSE);
			s.Drag(new Point(300, 32));
			// The south-east corner moves by (225, -48). The width of 275 is held to the maximum
			// 100, and the height of 2 is raised to the minimum 10.
			Assert.Equal(new Rectangle(25, 30, 100, 10), s.Rectangle);

			s.BeginDrag(new Point(25, 35), HitTestCode.SizeW);
			s.Drag(new Point(60, 35));
			// The west edge moves right by 35, so x goes from 25 to 60 and the width shrinks from
			// 100 to 65.
			Assert.Equal(new Rectangle(60, 30, 65, 10), s.Rectangle);

			s.Movable = false;
			s.Resizable = false;
			s.BeginDrag(new Point(70, 35), HitTestCode.Move);
			s.Drag(new Point(0, 0));
			s.BeginDrag(new Point(125, 35), HitTestCode.SizeE);
			s.Drag(new Point(200, 35));
			// With moving and resizing off, neither drag changes the rectangle.
			Assert.Equal(new Rectangle(60, 30, 65, 10), s.Rectangle);
		}

		static Bitmap Page(int markTop)
		{
			Bitmap b = new Bitmap(300, 200);
			using(Graphics g = Graphics.FromImage(b))
			{
				g.Clear(Color.White);
				g.FillRectangle(Brushes.Black, 50, markTop, 30, 10);
				g.FillRectangle(Brushes.Red, 85, markTop + 5, 20, 10);
			}
			return b;
		}

		[Fact]
		public void LandmarkUpdateFindsALandmarkThatMovedDown()
		{
			LandmarkRegion landmark = new LandmarkRegion();
			// The source box, x 45 to 115 and y 35 to 60, holds both marks of Page(40).
			landmark.Source = new Rectangle(45, 35, 70, 25);
			Photo previous = WebPageNotification.GetPhoto(Page(40), new Rectangle(0, 0, 300, 200));
			Photo current = WebPageNotification.GetPhoto(Page(110), new Rectangle(0, 0, 300, 200));
			landmark.Update(previous, current);
			// The marks moved from 40 to 110, so the landmark shifts by 70 and its source top goes
			// from 35 to 105.
			Assert.Equal(new Point(0, 70), landmark.Offset);
			Assert.Equal(new Rectangle(45, 105, 70, 25), landmark.Source);

			landmark.Update(current, current);
			Assert.Equal(Point.Empty, landmark.Offset);
		}

		[Fact]
		public void ImagesAndPhotosRoundTripThroughPng()
		{
			Bitmap page = Page(40);
			// A length of 0 copies the whole buffer as base64 text.
			string png = ((Collabrary.Buffer)UrlGrabber.ToPng(page)).Copy(BufferCopyPasteStyle.Binary, 0, 0) as string;
			Bitmap back = (Bitmap)WebPageNotification.DecodeImage(png);
			foreach(Point at in new Point[] { new Point(60, 45), new Point(90, 50), new Point(250, 150) })
				Assert.Equal(page.GetPixel(at.X, at.Y).ToArgb(), back.GetPixel(at.X, at.Y).ToArgb());

			Photo p = WebPageNotification.GetPhoto(page, new Rectangle(0, 0, 300, 200));
			Photo q = WebPageNotification.DecodePhoto(WebPageNotification.EncodePhoto(p));
			Assert.Equal(p.Width, q.Width);
			Assert.Equal(p.Height, q.Height);
			q.Subtract(p);
			// Subtracting equal photos leaves every pixel at zero, which PSNR reads as infinite.
			Assert.True(Double.IsPositiveInfinity(q.PSNR));
			Assert.Null(WebPageNotification.DecodePhoto(String.Empty));
		}
	}
}
