using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Alledor.Tests
{
	public class ProgressFormTests
	{
		[Fact]
		public void CancelKeepsTheDialogOpenUntilTheWorkerClosesIt()
		{
			var stillOpen = false;
			var progress = new ProgressForm(steps: 2);
			using (var owner = new Form())
			using (progress)
			{
				progress.HandleCreated += async (sender, e) =>
				{
					await Task.Run(() =>
					{
						progress.Invoke((MethodInvoker)(() => ((Button)progress.Controls["cancelButton"]).PerformClick()));
						progress.Increment();
						progress.Increment();
						// The user's close and the last step must not end a closeOnFinish: false dialog.
						progress.Invoke((MethodInvoker)(() => typeof(Form).GetMethod("Close").Invoke(progress, null)));
						stillOpen = (bool)progress.Invoke((System.Func<bool>)(() => progress.Visible)) && progress.Canceled;
						progress.Close();
					});
				};
				progress.ShowDialog(owner: owner, closeOnFinish: false);
			}
			Assert.True(stillOpen);
			// A worker's late calls after the dialog is gone are dropped.
			progress.Increment();
			progress.Close();
			Assert.True(progress.Canceled);
		}
	}
}
