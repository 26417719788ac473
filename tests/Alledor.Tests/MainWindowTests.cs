/*
 * Opens the main window twice to check that the dock layout is saved when the window closes and
 * restored when it starts again. It also checks that resetting the layout puts every pane back in
 * place without emptying its contents. Private fields of MainForm are read through reflection.
 * Start waits for the library pane to be docked before a test looks at any pane.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Alledor.Properties;
using WeifenLuo.WinFormsUI.Docking;
using Xunit;

namespace Alledor.Tests
{
	public class MainWindowTests
	{
		private static T Field<T>(MainForm form, string name)
		{
			// If no field has that name, GetField returns null and the GetValue call throws. A
			// misspelt name therefore fails the test at once.
			return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
		}

		/// <summary>Shows a main window and waits until its panes are laid out.</summary>
		private static MainForm Start()
		{
			var form = new MainForm();
			form.Show();
			// The null-conditional operator keeps the wait going while the field has not been
			// assigned yet.
			SummaryTests.WaitFor(() => Field<LibraryForm>(form, "libraryForm")?.DockPanel != null);
			return form;
		}

		[Fact]
		public void DefaultLayoutIsSavedOnCloseAndRestoredAtTheNextStart()
		{
			var layout = Path.Combine(TestWorkspace.Enter(), "layout.config");
			// Deleting a missing file does not throw. Removing any earlier layout makes the first
			// start use the default arrangement.
			File.Delete(layout);
			Settings.Default.systemSupported = true;

			var form = Start();
			Assert.Equal(DockState.Document, Field<MediaForm>(form, "mediaForm").DockState);
			Assert.Equal(DockState.DockLeft, Field<LibraryForm>(form, "libraryForm").DockState);
			Assert.Equal(DockState.DockRight, Field<ThumbnailsForm>(form, "thumbnailsForm").DockState);
			Assert.Equal(DockAlignment.Top, Field<DirectoryFiltersForm>(form, "directoryFiltersForm").Pane.NestedDockingStatus.Alignment);
			Assert.True(Field<TagsForm>(form, "tagsForm").IsHidden);
			// Hiding the properties pane gives the saved layout a state that differs from the
			// default. Finding that state after the restart shows the file was read back.
			Field<PropertiesForm>(form, "propertiesForm").Hide();
			form.Close();
			Assert.True(File.Exists(layout));

			form = Start();
			try
			{
				Assert.Equal(DockState.Hidden, Field<PropertiesForm>(form, "propertiesForm").DockState);
				Assert.Equal(DockState.DockRight, Field<ThumbnailsForm>(form, "thumbnailsForm").DockState);

				// Reset layout moves every pane to a new parent; their lists are not filled again.
				Field<ToolStripMenuItem>(form, "resetLayoutMenuItem").PerformClick();
				Assert.Equal(DockState.DockRight, Field<PropertiesForm>(form, "propertiesForm").DockState);
				var filters = Field<SearchFiltersForm>(form, "searchFiltersForm").Controls.OfType<TreeView>().Single();
				Assert.Equal(Settings.Default.searchFilters.Count, filters.Nodes.Count);
			}
			finally
			{
				// The first window was already closed above. Only the second one needs closing
				// here, even when an assertion fails.
				form.Close();
			}
		}
	}
}
