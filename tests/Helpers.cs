using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebTracker.Tests
{
	static class Helpers
	{
		/// <summary>
		/// A designer field of a form, such as the editor's pageCanvas.
		/// </summary>
		public static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>
		/// Writes an HTML page of the given lines to a temporary file and gives its file: URL.
		/// </summary>
		public static string Page(string title, params string[] lines)
		{
			string path = Path.Combine(Path.GetTempPath(), "webtracker-" + Guid.NewGuid().ToString("N") + ".html");
			File.WriteAllText(path, "<html><head><title>" + title + "</title></head><body>\n" + String.Join("\n", lines) + "\n</body></html>");
			return new Uri(path).AbsoluteUri;
		}

		/// <summary>
		/// Types the URL into a shown editor and clicks Grab.
		/// </summary>
		public static void Grab(EditorForm editor, string url)
		{
			Field<TextBox>(editor, "urlTextBox").Text = url;
			Field<Button>(editor, "grabButton").PerformClick();
		}

		/// <summary>
		/// Calls one of the canvas's own mouse handlers with the left button, at canvas coordinates.
		/// </summary>
		public static void Mouse(Canvas canvas, string handler, int x, int y)
		{
			Mouse(canvas, handler, MouseButtons.Left, x, y);
		}

		public static void Mouse(Canvas canvas, string handler, MouseButtons button, int x, int y)
		{
			typeof(Canvas).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(canvas, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
		}

		public static void Drag(Canvas canvas, Point from, Point to)
		{
			Mouse(canvas, "OnMouseDown", from.X, from.Y);
			Mouse(canvas, "OnMouseMove", to.X, to.Y);
			Mouse(canvas, "OnMouseUp", to.X, to.Y);
		}

		public static void Click(Canvas canvas, Point at)
		{
			Mouse(canvas, "OnMouseDown", at.X, at.Y);
			Mouse(canvas, "OnMouseUp", at.X, at.Y);
		}

		/// <summary>
		/// Picks a Regions menu item and drags the region out on the page canvas.
		/// </summary>
		public static RegionBase Draw(EditorForm editor, string menuItem, Rectangle r)
		{
			Canvas canvas = Field<Canvas>(editor, "pageCanvas");
			Field<MenuItem>(editor, menuItem).PerformClick();
			Drag(canvas, r.Location, new Point(r.Right, r.Bottom));
			return (RegionBase)canvas.Shapes[0].Tag;
		}

		/// <summary>
		/// Runs the action while a timer closes the modal window that it opens, and gives that
		/// window's title.
		/// </summary>
		public static string Modal(Form owner, MethodInvoker action)
		{
			string title = null;
			using(Timer timer = new Timer())
			{
				timer.Interval = 300;
				timer.Tick += delegate
				{
					foreach(Form f in Application.OpenForms)
						if(f != owner && f.Visible)
						{
							title = f.Text;
							f.Close();
							return;
						}
				};
				timer.Start();
				action();
			}
			return title;
		}

		public static bool HasDarkPixel(Bitmap b, Rectangle r)
		{
			for(int y = r.Top; y < r.Bottom; y++)
				for(int x = r.Left; x < r.Right; x++)
					if(b.GetPixel(x, y).GetBrightness() < 0.5)
						return true;
			return false;
		}
	}
}
