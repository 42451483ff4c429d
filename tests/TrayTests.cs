/*
 * Checks that the tray's New item opens one visible editor, listed in its childForms, and that
 * Quit disposes that editor and empties the list.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Xunit;

namespace WebTracker.Tests
{
	public class TrayTests
	{
		[Fact]
		public void NewOpensAnEditorAndQuitClosesIt()
		{
			using(MainForm tray = new MainForm())
			{
				Helpers.Field<MenuItem>(tray, "newWindowMenuItem").PerformClick();
				// Assert.Single fails unless exactly one child form was added.
				EditorForm editor = (EditorForm)Assert.Single(Helpers.Field<ArrayList>(tray, "childForms"));
				Assert.True(editor.Visible);
				Helpers.Field<MenuItem>(tray, "quitMenuItem").PerformClick();
				Assert.True(editor.IsDisposed);
				Assert.Empty(Helpers.Field<ArrayList>(tray, "childForms"));
			}
			// Takes the quit message that Quit posts, so later tests' dialogs still run.
			Application.DoEvents();
		}
	}
}
