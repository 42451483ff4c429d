/*
 * Renders a URL into a bitmap through the Collabrary Photo object and converts captures to gray or
 * to PNG. When the URL is empty or rendering throws, Grab instead returns an 800x600 white bitmap
 * with the reason centered on it and an empty title. Every COM object made here is released in a
 * finally block, and every bitmap lock and GDI+ object is undone or disposed the same way.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing.Imaging;
using Collabrary;

namespace WebTracker
{
	public class UrlGrabber
	{
		public static Color ToGray(Color c )
		{
			if(c == Color.Transparent)
				return Color.Transparent;
			// The gray level is (127 + R + G + B) shifted right by two. For R=200, G=100, B=50
			// that is 477 >> 2 = 119, and white gives 892 >> 2 = 223.
			int n = (127 + c.B + c.G + c.R)>>2;
			return Color.FromArgb(c.A,n,n,n);
		}
		public static object ToPng(Bitmap b)
		{
			Collabrary.PNG png = new Collabrary.PNGClass();
			Collabrary.Photo photo = new Collabrary.PhotoClass();
			try
			{
				// The lock asks for 32bpp ARGB whatever the bitmap's own format is, and the bits
				// are unlocked before compression. Any failure is logged and yields null.
				BitmapData bitmapData = b.LockBits(new Rectangle(0,0,b.Width,b.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
				try
				{
					photo.SetSize(bitmapData.Width,bitmapData.Height);
					photo.PasteBitmapData((long)bitmapData.Scan0,bitmapData.Width,bitmapData.Height,bitmapData.Stride);
				}
				finally
				{
					b.UnlockBits(bitmapData);
				}
				return png.Compress(photo);
			}
			catch(Exception exception)
			{
				Debug.WriteLine("WARNING: " + exception);
				return null;
			}
			finally
			{
				Marshal.ReleaseComObject(png);
				Marshal.ReleaseComObject(photo);
			}						
		}
		public static unsafe void DrawImageGrayscale(Graphics g, Bitmap image, Rectangle dst, Rectangle src, GraphicsUnit gp)
		{
			if(image == null)
				return;
			// The source is first drawn, scaled, into a scratch bitmap of the destination's size,
			// so the pixel pass edits only that copy.
			Bitmap b = new Bitmap(dst.Width,dst.Height,PixelFormat.Format32bppArgb);
			try
			{
				Graphics t = Graphics.FromImage(b);
				try
				{
					t.DrawImage(image,new Rectangle(0,0,dst.Width,dst.Height),src,gp);
					t.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);
				}
				finally
				{
					if(t != null)
						t.Dispose();
				}
				BitmapData d = b.LockBits(new Rectangle(0,0,b.Width,b.Height),ImageLockMode.ReadWrite,PixelFormat.Format32bppArgb);
				try
				{
					for(int y = b.Height - 1;y >= 0;y--)
					{
						// In 32bpp ARGB memory each pixel is stored as B, G, R, A. The pass
						// overwrites the first three with the ToGray level and leaves alpha alone.
						// The level is at most 223, so the byte cast cannot wrap. The reversed
						// counters only count pixels; p still walks each row forward from its
						// start.
						byte *p = (byte*)d.Scan0 + y * d.Stride;
						for(int x = b.Width - 1;x >= 0;x--)
						{
							byte n = (byte)((127 + p[0] + p[1] + p[2]) >> 2);							
							p[0] = n;
							p[1] = n;
							p[2] = n;
							p += 4;
						}
					}
				}
				finally
				{
					b.UnlockBits(d);		
				}
				g.DrawImage(b,dst);
			}
			catch(Exception exception)
			{
				Debug.WriteLine("WARNING: " + exception);
			}
			finally
			{
				b.Dispose();
			}
		}
		public static Bitmap Grab(string url, out string title)
		{
			 // With an empty URL this message is kept. A grab that throws replaces it with the
			 // exception text. Both cases fall through to the placeholder below.
			 string message = "No web page specified.";
			 if(url != String.Empty)
			 {
				try
				{
					return GrabOnline(url,out title);
				}
				catch(Exception exception)
				{
					message = String.Format("The page you requested could not be rendered. Exception details: {0}",exception);
				}
			}
			Bitmap result = new Bitmap(800,600, PixelFormat.Format32bppArgb);

			Graphics g = Graphics.FromImage(result);
			try
			{
				g.Clear(Color.White);
				Brush b = new SolidBrush(Color.Black);
				try
				{
					StringFormat f = new StringFormat(StringFormat.GenericTypographic);
					try
					{
						f.Alignment = StringAlignment.Center;
						f.LineAlignment = StringAlignment.Center;
						Font c = new Font("Times New Roman",22,GraphicsUnit.Pixel);
						try
						{
							g.DrawString(message,c,b,new RectangleF(0,0,result.Width,result.Height),f);
						}
						finally
						{
							if(c != null)
								c.Dispose();
						}
					}
					finally
					{
						if(f != null)
							f.Dispose();
					}
				}
				finally
				{
					if(b != null)
						b.Dispose();
				}
			}
			finally
			{
				if(g != null)
					g.Dispose();
			}
			title = String.Empty;
			return result;
		}

		static Bitmap GrabOnline(string url, out string title)
		{
			Collabrary.Photo photo = new Collabrary.PhotoClass();
			try
			{
				photo.Grab(url);
				title = photo.GrabbedUrlDocumentTitle;
				return Image.FromHbitmap(photo.Hbitmap);		
			}
			finally
			{
				Marshal.ReleaseComObject(photo);
			}
		}

		
	}
}
