/*
 * Models a tracked web page and follows its regions from one capture to the next. A notification
 * holds the URL, the last two full-page images and three region arrays, and is saved to XML with
 * the current image embedded as base64 PNG. Each time FullPageImage is set, every landmark first
 * finds where its old pixels went. Then each change region compares its old area with its moved
 * area by PSNR, and each copy region shifts by its landmark's offset. Index 0 of each array is the
 * front.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using Collabrary;

namespace WebTracker
{
	[Serializable]
	public class RegionBase
	{
        /// <summary>
        /// Source is the region's rectangle in page-image pixels. Text is its name, and landmarks
        /// are looked up by it.
        /// </summary>
        public Rectangle Source;
		public string Text;
        public RegionBase()
		{
		}
	}

	[Serializable]
    public class LandmarkRelativeRegionBase : RegionBase
	{
		public string LandmarkName;
        public LandmarkRelativeRegionBase() {}
		[XmlIgnore]
		public string SafeLandmarkName
		{
			get
			{
				if(LandmarkName == null || LandmarkName.Length == 0)
					return "(none)";
				return LandmarkName;
			}
		}
		/// <summary>
		/// Moves Source by the landmark's last offset. A null landmark, as GetLandmark returns for
		/// an unknown name, or an empty offset leaves Source where it is.
		/// </summary>
		public virtual void Update(LandmarkRegion lr)
		{
			if(lr != null && !lr.Offset.IsEmpty)
				Source.Offset(lr.Offset);
		}
	}
	[Serializable]
    public class CopyRegion : LandmarkRelativeRegionBase
	{
		/// <summary>
		/// This is the target rectangle in CompositeImage. It may differ in size from Source, in
		/// which case the copy is scaled.
		/// </summary>
		public Rectangle Destination;
		[XmlIgnore]
		public Shape ThumbnailCanvasShape;
		public CopyRegion() {}
	}
	[Serializable]
	public class ChangeRegion : LandmarkRelativeRegionBase
	{
		public double Threshold;
		[XmlIgnore]
		public double PSNR;
		[XmlIgnore]
		public bool Changed;
		[XmlIgnore]
		public Image DifferenceImage;
		[XmlIgnore]
		public Rectangle PrevSource;
		public ChangeRegion() {}
		/// <summary>
		/// Must run after this capture's landmarks are updated, because base.Update reads
		/// lr.Offset. PrevSource keeps the old rectangle, so the previous capture is sampled where
		/// the region was and the current one where it is now.
		/// </summary>
		public void Update(Photo first, Photo second, LandmarkRegion lr)
		{
			PrevSource = this.Source;
			base.Update(lr);
			Photo p1 = (Photo)first.Copy(PrevSource.X,PrevSource.Y,PrevSource.Width,PrevSource.Height,PhotoCopyStyle.Default);			
			try
			{
				Photo p2 = (Photo)second.Copy(this.Source.X,this.Source.Y,this.Source.Width,this.Source.Height,PhotoCopyStyle.Default);
				try
				{
					// The resize makes p2 match p1's size before Subtract. After Subtract, p2
					// holds the difference, and its PSNR decides Changed.
					p2.Resize(p1.Width,p1.Height,true);
					p2.Subtract(p1);

					PSNR = p2.PSNR; 
					// Infinite PSNR never counts as a change, whatever Threshold is.
					if(Double.IsInfinity(PSNR))		// same images
						Changed = false;
					else 
						Changed = PSNR < Threshold;
					if(DifferenceImage != null)
					{
						DifferenceImage.Dispose();
						DifferenceImage = null;							
					}
					DifferenceImage = Image.FromHbitmap(p2.Hbitmap);
				}
				finally
				{
					Marshal.ReleaseComObject(p2);
				}					
			}
			finally
			{
				Marshal.ReleaseComObject(p1);
			}
		}
	}
	[Serializable]	
    public class LandmarkRegion : RegionBase
	{		
		/// <summary>
		/// Offset is the last move found by Update; empty means the landmark did not move. It is
		/// not saved, so it is empty after Open.
		/// </summary>
		[XmlIgnore]
		public Point Offset;
        public LandmarkRegion() {}
		/// <summary>
		/// Finds where the landmark's pixels in the previous capture stand in the current one, at
		/// every vertical position and up to 32 px sideways. The exact match nearest to no move
		/// wins, else the best PSNR; Offset is that move and Source follows it.
		/// </summary>
		public void Update(Photo previous, Photo current)
		{
			Photo landmark = (Photo)previous.Copy(Source.X,Source.Y,Source.Width,Source.Height,PhotoCopyStyle.Default);
			try
			{
				Point best = Point.Empty;
				// The unmoved position is scored first. If it is exact, bestDistance starts at 0
				// and the search loop never runs. Otherwise Int64.MaxValue marks that no exact
				// match has been seen yet.
				double bestPSNR = Match(landmark,current,Source.Location);
				long bestDistance = Double.IsInfinity(bestPSNR) ? 0 : Int64.MaxValue;
				for(int y = 0; bestDistance > 0 && y <= current.Height - Source.Height;y++)
				{
					// x stays within 32 px of the old left edge and inside the image. For Source.X
					// = 10 in a 1000-px capture with a 100-px-wide landmark, x runs from 0 to 42.
					for(int x = Math.Max(0,Source.X - 32); x <= Math.Min(current.Width - Source.Width,Source.X + 32);x++)
					{
						Point move = new Point(x - Source.X,y - Source.Y);
						double psnr = Match(landmark,current,new Point(x,y));
						// This is the squared length of the move, held in 64 bits; a move of (3,
						// -4) gives 25.
						long distance = (long)move.X * move.X + (long)move.Y * move.Y;
						// An exact match wins when it is closer than the best exact match so far.
						// A finite PSNR can win only while no exact match has been found, and only
						// by beating the best score.
						if(Double.IsInfinity(psnr) ? distance < bestDistance : (bestDistance == Int64.MaxValue && psnr > bestPSNR))
						{
							best = move;
							bestPSNR = psnr;
							if(Double.IsInfinity(psnr))
								bestDistance = distance;
						}
					}
				}
				Offset = best;
				Source.Offset(Offset);
			}
			finally
			{
				Marshal.ReleaseComObject(landmark);
			}
		}
		static double Match(Photo landmark, Photo current, Point at)
		{
			// Crops current at the given point to the landmark's size and scores the difference by
			// PSNR. Higher means closer, and Update reads infinity as an exact match.
			Photo p = (Photo)current.Copy(at.X,at.Y,landmark.Width,landmark.Height,PhotoCopyStyle.Default);
			try
			{
				p.Subtract(landmark);
				return p.PSNR;
			}
			finally
			{
				Marshal.ReleaseComObject(p);
			}
		}
	}

	[Serializable()]
    public class WebPageNotification
	{
		public string Url;
		public string Title;
		public int UpdateInterval;
		public CopyRegion[] CopyRegions;
		public ChangeRegion[] ChangeRegions;
		public LandmarkRegion[] LandmarkRegions;	
		/// <summary>
		/// Holds the base64 PNG of Image. It is filled only while SaveAs serializes and is read
		/// once by Open; otherwise it is empty.
		/// </summary>
		public string PngImageData;
		/// <summary>
		/// This counter gives NewRegion its default names. It is saved, so numbering continues
		/// after Open.
		/// </summary>
		public int NextRegionId;
		public bool ShowFullPageThumbnail;

		[DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
		private static extern void MoveMemory(IntPtr dest, IntPtr src, int len);

		[XmlIgnore]
		private static XmlSerializer Serializer;

		/// <summary>
		/// Touched is set once any landmark moves in FullPageImage; nothing here clears it.
		/// </summary>
		[XmlIgnore]
		public bool Touched;

		[XmlIgnore]
		public Image Image;

		[XmlIgnore]
		public Image PreviousImage;

		/// <summary>
		/// regionType must be a RegionBase type with a public parameterless constructor. The
		/// counter is raised first, so a NextRegionId of 0 names the region "region1". Add then
		/// puts it at the front.
		/// </summary>
		public RegionBase NewRegion(Type regionType)
		{
			RegionBase result = regionType.GetConstructor(Type.EmptyTypes).Invoke(null) as RegionBase;
			result.Text = String.Format("region{0}",++NextRegionId);
			Add(result);
			return result;
		}
		public static WebPageNotification Open(string fileName)
		{
			if(Serializer == null)
				Serializer = new XmlSerializer(typeof(WebPageNotification));
			FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				// DTD processing is prohibited and no resolver is set, so the reader fetches
				// nothing outside the file.
				XmlTextReader reader = new XmlTextReader(stream);
				reader.DtdProcessing = DtdProcessing.Prohibit;
				reader.XmlResolver = null;
				WebPageNotification n = (WebPageNotification)Serializer.Deserialize(reader);
				// The embedded PNG becomes Image and the string is cleared. PreviousImage stays
				// null, so the first capture after Open is compared with this saved image.
				n.Image = DecodeImage(n.PngImageData);
				n.PngImageData = String.Empty;
				return n;
			}
			finally
			{
				stream.Close();
			}				
		}
		
		/// <summary>
		/// Appends one UTF-8 block per call to webtracker.log on the desktop. The block holds each
		/// landmark's move and each change region's verdict, as left by the last FullPageImage
		/// update.
		/// </summary>
		public void Log()
		{
			StringBuilder b = new StringBuilder();
			b.Append(String.Format("Time: {0:s}\r\n",DateTime.Now));
			b.Append(String.Format("Url: {0}\r\n", Url));
			for(int i = 0; i < LandmarkRegions.Length;i++)
				if(LandmarkRegions[i].Offset.IsEmpty)
					b.Append(String.Format(" Landmark: {0} at {1} did not move\r\n",LandmarkRegions[i].Text,LandmarkRegions[i].Source));
				else
					b.Append(String.Format(" Landmark: {0} moved {1} px to {2}\r\n",LandmarkRegions[i].Text,LandmarkRegions[i].Offset, LandmarkRegions[i].Source));
			for(int i = 0; i < ChangeRegions.Length;i++)
				if(ChangeRegions[i].Changed)
					b.Append(String.Format(" ChangeRegion: {0} at {1} changed (PSNR = {2})\r\n",ChangeRegions[i].Text,ChangeRegions[i].Source, ChangeRegions[i].PSNR));
				else
					b.Append(String.Format(" ChangeRegion: {0} at {1} did not change (PSNR = {2})\r\n",ChangeRegions[i].Text,ChangeRegions[i].Source, ChangeRegions[i].PSNR));
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "webtracker.log");
			StreamWriter writer = new StreamWriter(path,true,Encoding.UTF8);
			writer.WriteLine(b.ToString());
			writer.Close();
		}
		public void SaveAs(string fileName)
		{
			if(Serializer == null)
				Serializer = new XmlSerializer(typeof(WebPageNotification));
			// FileMode.Create overwrites any existing file. PngImageData is filled only for the
			// Serialize call.
			FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			try
			{
				XmlWriter writer = new XmlTextWriter(stream,Encoding.UTF8);
				PngImageData = EncodeImage(this.Image);
				Serializer.Serialize(writer, this);
				PngImageData = String.Empty;
			}
			finally
			{
				stream.Close();
			}			
		}
		public WebPageNotification() 
		{
			// Empty arrays, not null, let every loop here use Length without checks.
			CopyRegions = new CopyRegion[0];
			ChangeRegions = new ChangeRegion[0];
			LandmarkRegions = new LandmarkRegion[0];
		}
		public void Add(RegionBase region)
		{
			// The region's runtime type picks its array. The new region goes to index 0 and the
			// others shift back one. Any other RegionBase type is ignored.
			if(region is CopyRegion)
			{
				CopyRegion[] regions = new CopyRegion[CopyRegions.Length+1];
				regions[0] = region as CopyRegion;
				for(int i = 0; i < CopyRegions.Length;i++)
					regions[i+1] = CopyRegions[i];
				CopyRegions = regions;
			}
			else if(region is ChangeRegion)
			{
				ChangeRegion[] regions = new ChangeRegion[ChangeRegions.Length+1];
				regions[0] = region as ChangeRegion;
				for(int i = 0; i < ChangeRegions.Length;i++)
					regions[i+1] = ChangeRegions[i];
				ChangeRegions = regions;
			}
			else if(region is LandmarkRegion)
			{
				LandmarkRegion[] regions = new LandmarkRegion[LandmarkRegions.Length+1];
				regions[0] = region as LandmarkRegion;
				for(int i = 0; i < LandmarkRegions.Length;i++)
					regions[i+1] = LandmarkRegions[i];
				LandmarkRegions = regions;
			}
		}

		public void Remove(RegionBase region)
		{
			// Removal is by reference. A region that is not in its array changes nothing.
			if(region is CopyRegion)
			{
				for(int k = 0; k < CopyRegions.Length;k++)
				{
					if(region == CopyRegions[k])
					{
						CopyRegion[] regions = new CopyRegion[CopyRegions.Length-1];
						for(int i = 0; i < k;i++)
							regions[i] = CopyRegions[i];
						for(int i = k+1; i < CopyRegions.Length;i++)
							regions[i-1] = CopyRegions[i];
						CopyRegions = regions;
					}
				}
			}
			else if(region is ChangeRegion)
			{
				for(int k = 0; k < ChangeRegions.Length;k++)
				{
					if(region == ChangeRegions[k])
					{
						ChangeRegion[] regions = new ChangeRegion[ChangeRegions.Length-1];
						for(int i = 0; i < k;i++)
							regions[i] = ChangeRegions[i];
						for(int i = k+1; i < ChangeRegions.Length;i++)
							regions[i-1] = ChangeRegions[i];
						ChangeRegions = regions;
					}
				}
			}
			else if(region is LandmarkRegion)
			{
				for(int k = 0; k < LandmarkRegions.Length;k++)
				{
					if(region == LandmarkRegions[k])
					{
						LandmarkRegion[] regions = new LandmarkRegion[LandmarkRegions.Length-1];
						for(int i = 0; i < k;i++)
							regions[i] = LandmarkRegions[i];
						for(int i = k+1; i < LandmarkRegions.Length;i++)
							regions[i-1] = LandmarkRegions[i];
						LandmarkRegions = regions;
					}
				}
			}
		}

		/// <summary>
		/// The edits are made in place on the field's own array. Elements before the region move
		/// back one and the region takes index 0, so [a, b, c] with c becomes [c, a, b].
		/// </summary>
		public void BringToFront(RegionBase region)
		{
			Array a;
			if(region is ChangeRegion)
				a = ChangeRegions;
			else if(region is CopyRegion)
				a = CopyRegions;
			else if(region is LandmarkRegion)
				a = LandmarkRegions;
			else
				return;

			for(int i = 0; i < a.Length;i++)
			{
				if(ReferenceEquals(a.GetValue(i),region))
				{
					if(i > 0)
					{
						for(int k = i; k > 0;k--)
							a.SetValue(a.GetValue(k-1),k);
					}
					a.SetValue(region,0);
					break;
				}
			}
		}

		/// <summary>
		/// Elements after the region move forward one and the region takes the last index, so [a,
		/// b, c] with a becomes [b, c, a].
		/// </summary>
		public void SendToBack(RegionBase region)
		{
			Array a;
			if(region is ChangeRegion)
				a = ChangeRegions;
			else if(region is CopyRegion)
				a = CopyRegions;
			else if(region is LandmarkRegion)
				a = LandmarkRegions;
			else
				return;

			for(int i = 0; i < a.Length;i++)
			{
				if(ReferenceEquals(a.GetValue(i),region))
				{
					if(i < a.Length-1)
					{
						for(int k = i; k < a.Length-1;k++)
							a.SetValue(a.GetValue(k+1),k);
					}
					a.SetValue(region,a.Length-1);
					break;
				}
			}
		}

		public static string EncodeImage(Image i)
		{
			MemoryStream writer = new MemoryStream();
			i.Save(writer,ImageFormat.Png);
			// GetBuffer returns the whole internal array, which can be longer than the data, so
			// only writer.Length bytes are encoded.
			byte[] b = writer.GetBuffer();
			return Convert.ToBase64String(b,0,(int)writer.Length);
		}
		public static string EncodePhoto(Photo p)
		{
			Collabrary.PNG png = new PNGClass();
			Collabrary.Buffer b = png.Compress(p);
			string s = b.Copy(BufferCopyPasteStyle.Binary,0,0) as string;
			Marshal.ReleaseComObject(b);
			Marshal.ReleaseComObject(png);
			return s;
		}
		public static Image DecodeImage(string base64)
		{
			byte[] b = Convert.FromBase64String(base64);
			MemoryStream reader = new MemoryStream(b,0,b.Length,false,false);
			return Image.FromStream(reader);			
		}
		public static Photo DecodePhoto(string base64)
		{
			if(String.Empty != base64)
			{
				Collabrary.Buffer buffer = new BufferClass();
				Collabrary.PNG png = new PNGClass();
				buffer.Paste(base64,BufferCopyPasteStyle.Binary,0);
				Photo p = png.Decompress(buffer) as Photo;
				Marshal.ReleaseComObject(buffer);
				Marshal.ReleaseComObject(png);
				return p;
			}
			return null;
		}

		public static Photo GetPhoto(Image image, Rectangle r)
		{
			Bitmap bitmap = image as Bitmap;		
			// Clamps r inside the bitmap and keeps it at least 1x1. For a 100x80 bitmap and r =
			// (-5, 90, 50, 20), the corner becomes (0, 78), the right edge 45 and the bottom 80: a
			// 45x2 area. The image must be a Bitmap.
			Point ul = new Point(Math.Max(0,Math.Min(bitmap.Width-2,r.Left)),Math.Max(0,Math.Min(bitmap.Height-2,r.Top)));
			r = Rectangle.FromLTRB(ul.X,ul.Y,Math.Max(ul.X+1,Math.Min(bitmap.Width,r.Right)),Math.Max(ul.Y+1,Math.Min(bitmap.Height,r.Bottom)));
			Photo p = new PhotoClass();
			BitmapData d = bitmap.LockBits(r,ImageLockMode.ReadOnly,PixelFormat.Format24bppRgb);
			IntPtr dp = IntPtr.Zero;
			int  pitch = 0;
			try
			{
				p.SetSize(d.Width,d.Height);
				p.LockMemory(ref dp,ref pitch);
				try
				{
					// Each row is width * 3 bytes rounded up to a multiple of 4, so 45 px gives
					// 136. Bitmap row i goes to photo row Height-1-i, which fills the photo
					// bottom-up.
					int line = (p.Width * 3 + 3) >> 2 << 2;
					for(int i = 0; i < d.Height;i++)
						MoveMemory(new IntPtr((long)dp + (p.Height-1-i) * line),new IntPtr((long)d.Scan0 + (i * d.Stride)), line);
				}
				finally
				{
					p.UnlockMemory();
				}							
			}
			finally
			{
				bitmap.UnlockBits(d);
			}
			return p;

		}
		[XmlIgnore]
		public Image CompositeImage
		{
			get
			{
				// Returns null when there are no copy regions. Otherwise each get builds a new
				// bitmap, and the caller must dispose it.
				if(CopyRegions.Length == 0)
					return null;

				int left = Int32.MaxValue;
				int top = Int32.MaxValue;
				int right = Int32.MinValue;
				int bottom = Int32.MinValue;

				for(int m = 0; m < CopyRegions.Length;m++)
				{
					Rectangle r = CopyRegions[m].Destination;
					left = Math.Min(left,r.Left);
					top = Math.Min(top,r.Top);
					right = Math.Max(right,r.Right);
					bottom = Math.Max(bottom,r.Bottom);
				}
				// The canvas is the bounding box of all destinations plus 2 px, shifted to start
				// at 0,0. Destinations (10,20,100,50) and (150,30,40,40) give a 182x52 canvas and
				// an offset of (-10,-20).
				Size s = new Size(2+right-left,2+bottom-top);
				Point o = new Point(-left,-top);
				Bitmap b = new Bitmap(s.Width, s.Height,PixelFormat.Format32bppArgb);
				Graphics g = Graphics.FromImage(b);
				try
				{
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
					g.Clear(Color.Black);
					// Drawing runs from the last index down to 0, so the front region ends on top.
					for(int m = CopyRegions.Length-1; m >=  0;m--)
					{
						Rectangle d = CopyRegions[m].Destination;
						d.Offset(o);
						g.DrawImage(Image,d,CopyRegions[m].Source,GraphicsUnit.Pixel);
					}
				}
				finally
				{
					g.Dispose();
				}
				return b;
			}
		}
		public LandmarkRegion GetLandmark(string name)
		{
			// Matches by Text, and the first match wins.
			for(int i = 0; i < LandmarkRegions.Length;i++)
				if(name == LandmarkRegions[i].Text)
					return LandmarkRegions[i];
			return null;
		}

		[XmlIgnore]
		public System.Drawing.Image FullPageImage
		{
			get
			{
				return Image;
			}
			set
			{
				// The old previous image is disposed and the current one becomes previous.
				// Tracking runs only when both images exist. Landmarks go first because change and
				// copy regions read the offsets they set.
				if(PreviousImage != null)
					PreviousImage.Dispose();
				PreviousImage = this.Image;
				Image = value;
                if (Image != null)
				{
					Photo p = GetPhoto(Image,new Rectangle(Point.Empty,Image.Size));
                    if (PreviousImage != null)
					{
						Photo v = GetPhoto(PreviousImage,new Rectangle(Point.Empty,PreviousImage.Size));
						for(int i = 0; i < LandmarkRegions.Length;i++)
						{
							LandmarkRegions[i].Update(v,p);
							Touched = Touched || !LandmarkRegions[i].Offset.IsEmpty;
						}
						for(int i = 0; i < ChangeRegions.Length;i++)
							ChangeRegions[i].Update(v,p,GetLandmark(ChangeRegions[i].LandmarkName));
						for(int i = 0; i < CopyRegions.Length;i++)
							CopyRegions[i].Update(GetLandmark(CopyRegions[i].LandmarkName));						
						Marshal.ReleaseComObject(v);			
					}			
					Marshal.ReleaseComObject(p);
				}
			}
		}
		[XmlIgnore]
		public Image FullPageThumbnail
		{
			get
			{
				// The height used is capped at 1.29411765 times the width, then the image is
				// scaled to 400 px wide. An 800x3000 page gives height 1036 and a 400x518
				// thumbnail.
				int height = Math.Min(this.Image.Height,(int)Math.Ceiling(this.Image.Width * 1.29411765));
				int newHeight = (int)Math.Ceiling((double)(height * 400)/this.Image.Width);
				Bitmap destinationBitmap = new Bitmap(400,newHeight,PixelFormat.Format32bppArgb);
				using(Graphics g = Graphics.FromImage(destinationBitmap))
				{
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;					
					g.DrawImage(Image,new Rectangle(0,0,destinationBitmap.Width,destinationBitmap.Height),new Rectangle(0,0,Image.Width,height),GraphicsUnit.Pixel);
					g.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);
				}
				return destinationBitmap;
				
			}
		}

		/// <summary>
		/// Assigning through FullPageImage runs the region tracking. A grabbed title fills Title
		/// only when Title is still empty.
		/// </summary>
		public void Update()
		{
			string title;
			this.FullPageImage = UrlGrabber.Grab(Url, out title);
			if(this.Title == null || this.Title == String.Empty)
				this.Title = title;
		}
	}
}
