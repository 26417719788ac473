using System;
using System.Linq;
using System.Threading;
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

		[Fact]
		public void TheWorkersCloseEndsTheDialogEvenWhileAMessageBoxIsUp()
		{
			var closed = false;
			using (var owner = new Form())
			using (var progress = new ProgressForm(steps: 1))
			{
				progress.FormClosed += (sender, e) => closed = true;
				progress.HandleCreated += async (sender, e) =>
				{
					await Task.Run(() =>
					{
						Form box = null;
						progress.BeginInvoke((MethodInvoker)(() => MessageBox.Show("busy")));
						SpinWait.SpinUntil(() => (box = (Form)progress.Invoke((Func<Form>)(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form.Visible && form != progress)))) != null);
						progress.Close();
						// Returns once the Close posted before it has run, while the box disables the dialog.
						progress.Invoke((MethodInvoker)delegate { });
						progress.Invoke((MethodInvoker)box.Close);
						// A dialog still up after 5 s is hidden, which ends it: the test fails rather than hangs.
						if (!SpinWait.SpinUntil(() => closed, 5000))
						{
							progress.Invoke((MethodInvoker)(() => progress.Visible = false));
						}
					});
				};
				progress.ShowDialog(owner: owner, closeOnFinish: false);
			}
			Assert.True(closed);
		}
	}
}
