/*
 * Runs the timed update on a local page that is rewritten after the regions are set. Three new
 * lines push the content down, a number changes, one line stays the same and the end of a wide
 * line changes. The test then checks the landmark's offset and moved source, each region's Changed
 * flag and the new lines of the log on the desktop.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WebTracker.Tests
{
	public class TrackingTests
	{
		static void Write(string url, params string[] lines)
		{
			File.WriteAllText(new Uri(url).LocalPath, "<html><head><title>Tracked</title></head><body>\n" + String.Join("\n", lines) + "\n</body></html>");
		}

		/// <summary>
		/// The top and bottom rows of each band of rows that hold text.
		/// </summary>
		static ArrayList TextBands(Bitmap b)
		{
			ArrayList bands = new ArrayList();
			int top = -1;
			// y runs one past the last row so that a band reaching the bottom still gets closed.
			// Each band is stored as (top, first row below).
			for(int y = 0; y <= b.Height; y++)
			{
				bool dark = y < b.Height && Helpers.HasDarkPixel(b, new Rectangle(0, y, b.Width, 1));
				if(dark && top < 0)
					top = y;
				else if(!dark && top >= 0)
				{
					bands.Add(new Point(top, y));
					top = -1;
				}
			}
			return bands;
		}

		static Rectangle Band(ArrayList bands, int i, int left, int width)
		{
			Point band = (Point)bands[i];
			// Pads the band by 3 px above and below.
			return new Rectangle(left, band.X - 3, width, band.Y - band.X + 6);
		}

		[Fact]
		public void TimedUpdateFollowsTheLandmarkFindsChangesAndLogs()
		{
			// The 55 wide letters push the trailing run far right, where the fourth region,
			// starting at x 600, covers the end of that line.
			string wide = new string('M', 55);
			string url = Helpers.Page("Tracked");
			Write(url, "LANDMARK LANDMARK", "value: 100", "steady line", wide + "AAAAAAAAAA");
			string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "webtracker.log");
			Directory.CreateDirectory(Path.GetDirectoryName(log));
			// Only log text written after this length is read below.
			long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
			using(EditorForm editor = new EditorForm())
			{
				editor.Show();
				Helpers.Grab(editor, url);
				WebPageNotification n = Helpers.Field<WebPageNotification>(editor, "notification");
				ArrayList bands = TextBands((Bitmap)n.Image);
				// The title sits in the head, so only the four body lines make bands.
				Assert.Equal(4, bands.Count);
				ComboBox landmarks = Helpers.Field<ComboBox>(editor, "landmarkComboBox");
				NumericUpDown threshold = Helpers.Field<NumericUpDown>(editor, "thresholdUpDown");
				LandmarkRegion landmark = (LandmarkRegion)Helpers.Draw(editor, "newLandmarkRegionMenuItem", Band(bands, 0, 4, 150));
				Rectangle before = landmark.Source;
				ChangeRegion[] regions = new ChangeRegion[3];
				Rectangle[] places = new Rectangle[] { Band(bands, 1, 4, 150), Band(bands, 2, 4, 150), Band(bands, 3, 600, 195) };
				for(int i = 0; i < 3; i++)
				{
					regions[i] = (ChangeRegion)Helpers.Draw(editor, "newChangeRegionMenuItem", places[i]);
					// Each pass links the region just drawn to the landmark and sets its threshold
					// to 40.
					landmarks.SelectedItem = landmark.Text;
					threshold.Value = 40;
				}

				Write(url, "new one", "new two", "new three", "LANDMARK LANDMARK", "value: 999", "steady line", wide + "BBBBBBBBBB");
				Helpers.Field<NumericUpDown>(editor, "intervalUpDown").Value = 1;
				DateTime end = DateTime.Now.AddSeconds(30);
				// Interval 1 starts timed updates. The loop pumps window messages until
				// PreviousImage is set or 30 seconds pass.
				while(n.PreviousImage == null && DateTime.Now < end)
				{
					Application.DoEvents();
					Thread.Sleep(20);
				}
				Helpers.Field<NumericUpDown>(editor, "intervalUpDown").Value = 0;

				Assert.Equal(0, landmark.Offset.X);
				Assert.True(landmark.Offset.Y > 30);
				before.Offset(landmark.Offset);
				Assert.Equal(before, landmark.Source);
				// The landmark was drawn first of the four regions, and the newest come first, so
				// its shape is last.
				Assert.Equal(landmark.Source, Helpers.Field<Canvas>(editor, "pageCanvas").Shapes[3].Rectangle);
				Assert.True(regions[0].Changed && regions[0].PSNR < 40);
				Assert.False(regions[1].Changed);
				Assert.True(regions[2].Changed);

				string text;
				using(FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read))
				{
					stream.Seek(logged, SeekOrigin.Begin);
					text = new StreamReader(stream).ReadToEnd();
				}
				Assert.Contains(" Landmark: " + landmark.Text + " moved", text);
				Assert.Contains(" ChangeRegion: " + regions[0].Text + " at " + regions[0].Source + " changed", text);
				Assert.Contains(" ChangeRegion: " + regions[1].Text + " at " + regions[1].Source + " did not change", text);
			}
		}
	}
}
