// Stand-in for Collabrary, the COM imaging library that the program calls; no registry serves it.
// It holds only the members that the program uses, and does their work with System.Drawing.
// Photo.Grab stands in for a web-page renderer: it draws the document's text, not the page's layout.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Collabrary
{
	public enum PhotoCopyStyle
	{
		Default
	}

	public enum BufferCopyPasteStyle
	{
		Binary
	}

	public interface Photo
	{
		int Width { get; }
		int Height { get; }
		double PSNR { get; }
		IntPtr Hbitmap { get; }
		string GrabbedUrlDocumentTitle { get; }
		void SetSize(int width, int height);
		void PasteBitmapData(long scan0, int width, int height, int stride);
		void Grab(string url);
		object Copy(int x, int y, int width, int height, PhotoCopyStyle style);
		void Resize(int width, int height, bool smooth);
		void Subtract(Photo other);
		void LockMemory(ref IntPtr bits, ref int pitch);
		void UnlockMemory();
	}

	public interface PNG
	{
		Buffer Compress(Photo photo);
		object Decompress(Buffer buffer);
	}

	public interface Buffer
	{
		object Copy(BufferCopyPasteStyle style, int offset, int length);
		void Paste(object data, BufferCopyPasteStyle style, int offset);
	}

	/// <summary>
	/// 24-bit pixels, blue, green, red, in rows stored bottom-up, each row padded to 4 bytes.
	/// </summary>
	public class PhotoClass : Photo
	{
		int width;
		int height;
		byte[] bits = new byte[0];
		GCHandle locked;
		string title = String.Empty;

		public int Width
		{
			get { return width; }
		}

		public int Height
		{
			get { return height; }
		}

		int Pitch
		{
			get { return (width * 3 + 3) >> 2 << 2; }
		}

		public void SetSize(int width, int height)
		{
			this.width = Math.Max(0, width);
			this.height = Math.Max(0, height);
			bits = new byte[Pitch * this.height];
		}

		/// <summary>
		/// Takes 32-bit top-down rows, as Bitmap.LockBits gives them, and drops the alpha.
		/// </summary>
		public void PasteBitmapData(long scan0, int width, int height, int stride)
		{
			byte[] row = new byte[width * 4];
			for(int y = 0; y < height && y < this.height; y++)
			{
				Marshal.Copy(new IntPtr(scan0 + (long)y * stride), row, 0, row.Length);
				int line = (this.height - 1 - y) * Pitch;
				for(int x = 0; x < width && x < this.width; x++)
				{
					bits[line + x * 3] = row[x * 4];
					bits[line + x * 3 + 1] = row[x * 4 + 1];
					bits[line + x * 3 + 2] = row[x * 4 + 2];
				}
			}
		}

		public void LockMemory(ref IntPtr bits, ref int pitch)
		{
			locked = GCHandle.Alloc(this.bits, GCHandleType.Pinned);
			bits = locked.AddrOfPinnedObject();
			pitch = Pitch;
		}

		public void UnlockMemory()
		{
			if(locked.IsAllocated)
				locked.Free();
		}

		/// <summary>
		/// Pixels outside the photo come out black.
		/// </summary>
		public object Copy(int x, int y, int width, int height, PhotoCopyStyle style)
		{
			PhotoClass result = new PhotoClass();
			result.SetSize(width, height);
			for(int row = 0; row < result.height; row++)
			{
				int sy = y + row;
				if(sy < 0 || sy >= this.height)
					continue;
				int left = Math.Max(0, -x);
				int right = Math.Min(result.width, this.width - x);
				if(right > left)
					System.Buffer.BlockCopy(bits, (this.height - 1 - sy) * Pitch + (x + left) * 3,
						result.bits, (result.height - 1 - row) * result.Pitch + left * 3, (right - left) * 3);
			}
			return result;
		}

		public void Resize(int width, int height, bool smooth)
		{
			if(width == this.width && height == this.height)
				return;
			using(Bitmap source = ToBitmap())
			using(Bitmap scaled = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format24bppRgb))
			{
				using(Graphics g = Graphics.FromImage(scaled))
				{
					g.InterpolationMode = smooth ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
					g.PixelOffsetMode = PixelOffsetMode.Half;
					g.DrawImage(source, new Rectangle(0, 0, width, height));
				}
				FromBitmap(scaled);
			}
		}

		/// <summary>
		/// Leaves the absolute difference of each channel.
		/// </summary>
		public void Subtract(Photo other)
		{
			PhotoClass o = (PhotoClass)other;
			int rows = Math.Min(height, o.height);
			int count = Math.Min(width, o.width) * 3;
			for(int row = 0; row < rows; row++)
			{
				int a = (height - 1 - row) * Pitch;
				int b = (o.height - 1 - row) * o.Pitch;
				for(int i = 0; i < count; i++)
					bits[a + i] = (byte)Math.Abs(bits[a + i] - o.bits[b + i]);
			}
		}

		/// <summary>
		/// Reads the pixels as a difference: 10 log10(255² / mean square), infinite when all are zero.
		/// </summary>
		public double PSNR
		{
			get
			{
				double sum = 0;
				for(int row = 0; row < height; row++)
					for(int i = 0; i < width * 3; i++)
					{
						double d = bits[row * Pitch + i];
						sum += d * d;
					}
				if(sum == 0)
					return Double.PositiveInfinity;
				return 10 * Math.Log10(255.0 * 255.0 * width * height * 3 / sum);
			}
		}

		public IntPtr Hbitmap
		{
			get
			{
				using(Bitmap b = ToBitmap())
					return b.GetHbitmap();
			}
		}

		public string GrabbedUrlDocumentTitle
		{
			get { return title; }
		}

		/// <summary>
		/// Reads the document at the URL and draws its text line by line, black on white, 800 px wide.
		/// </summary>
		public void Grab(string url)
		{
			string document;
			using(WebClient client = new WebClient())
			{
				client.Encoding = Encoding.UTF8;
				document = client.DownloadString(url);
			}
			Match m = Regex.Match(document, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : String.Empty;
			string text = Regex.Replace(document, @"<(head|script|style)\b.*?</\1\s*>|<[^>]*>", String.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			string[] lines = WebUtility.HtmlDecode(text).Replace("\r", String.Empty).Split('\n');
			using(Font font = new Font("DejaVu Sans", 14, GraphicsUnit.Pixel))
			{
				int lineHeight = font.Height + 2;
				using(Bitmap page = new Bitmap(800, Math.Max(1, lines.Length) * lineHeight + 16, PixelFormat.Format24bppRgb))
				{
					using(Graphics g = Graphics.FromImage(page))
					{
						g.Clear(Color.White);
						for(int i = 0; i < lines.Length; i++)
							g.DrawString(lines[i].TrimEnd(), font, Brushes.Black, 8, 8 + i * lineHeight);
					}
					SetSize(page.Width, page.Height);
					FromBitmap(page);
				}
			}
		}

		internal Bitmap ToBitmap()
		{
			Bitmap b = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format24bppRgb);
			BitmapData d = b.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			try
			{
				for(int y = 0; y < height; y++)
					Marshal.Copy(bits, (height - 1 - y) * Pitch, new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), width * 3);
			}
			finally
			{
				b.UnlockBits(d);
			}
			return b;
		}

		internal void FromBitmap(Bitmap b)
		{
			SetSize(b.Width, b.Height);
			BitmapData d = b.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			try
			{
				for(int y = 0; y < height; y++)
					Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), bits, (height - 1 - y) * Pitch, width * 3);
			}
			finally
			{
				b.UnlockBits(d);
			}
		}
	}

	public class PNGClass : PNG
	{
		public Buffer Compress(Photo photo)
		{
			BufferClass result = new BufferClass();
			using(Bitmap b = ((PhotoClass)photo).ToBitmap())
			using(MemoryStream stream = new MemoryStream())
			{
				b.Save(stream, ImageFormat.Png);
				result.Data = stream.ToArray();
			}
			return result;
		}

		public object Decompress(Buffer buffer)
		{
			PhotoClass result = new PhotoClass();
			using(MemoryStream stream = new MemoryStream(((BufferClass)buffer).Data))
			using(Bitmap b = new Bitmap(stream))
				result.FromBitmap(b);
			return result;
		}
	}

	/// <summary>
	/// Bytes; the Binary style carries them as base64 text.
	/// </summary>
	public class BufferClass : Buffer
	{
		internal byte[] Data = new byte[0];

		/// <summary>
		/// A length of 0 copies to the end.
		/// </summary>
		public object Copy(BufferCopyPasteStyle style, int offset, int length)
		{
			if(length == 0)
				length = Data.Length - offset;
			return Convert.ToBase64String(Data, offset, length);
		}

		public void Paste(object data, BufferCopyPasteStyle style, int offset)
		{
			byte[] b = Convert.FromBase64String((string)data);
			byte[] result = new byte[Math.Max(Data.Length, offset + b.Length)];
			Data.CopyTo(result, 0);
			b.CopyTo(result, offset);
			Data = result;
		}
	}
}
