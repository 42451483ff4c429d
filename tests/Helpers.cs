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
