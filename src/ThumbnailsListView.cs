using Alledor.Properties;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace Alledor
{
	/// <summary>
	/// Preview grid of one tile per thumbnail slot. Images load on a background task into a shared
	/// array guarded by its SyncRoot, and each image's Tag holds its frame position as a double.
	/// </summary>
	class ThumbnailsListView : ListView
	{
		// Constants

		const int TIMEOUT = -1;
		const int WM_KEYDOWN = 0x0100;


		// Variables

		readonly Color hotTrackColor;

		Thumbnails thumbnails;
		Task updatingTask;
		Image[] images;
		ListViewItem hotItem;

		bool inWmPaint;


		// Events

		public event EventHandler<PositionEventArgs> ItemActivate;


		// Constructors

		public ThumbnailsListView()
		{
			DoubleBuffered = true;

			// Hover background is a quarter-weight blend of the hot-track colour into the
			// control's back colour.
			hotTrackColor = ColorMixture.Mix(SystemColors.HotTrack, BackColor, 0.25);

			// Setting control

			OwnerDraw = true;
			View = View.Tile;
			Scrollable = false;
			MultiSelect = false;

			// Mono repaints a tile only within its item bounds, which leave out the tile size there,
			// so what restyles a tile repaints the whole grid.
			if (NativeMethods.IsMono)
			{
				GotFocus += (sender, e) => Invalidate();
				LostFocus += (sender, e) => Invalidate();
				ItemSelectionChanged += (sender, e) => Invalidate();
			}
		}


		// Methods: overridden events

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// Mono creates the handle again when the pane moves to another parent (Reset layout):
			// the tiles loaded and the handlers attached the first time are kept.
			if (NativeMethods.IsMono && images != null) return;

			// As the thumbnail count is stored in a persistent stroge which may be changed afterwards, 
			// we cache the count value here
			images = new Image[Settings.Default.thumbCount];
			// Tiles are laid out only once a handle exists, so the array and the item count match
			// from the start.
			UpdateTile(images.Length, ClientSize);

			Settings.Default.PropertyChanged += ApplyApplicationSettings;

			// Remove a handler when the form was closed
			((Form)TopLevelControl).FormClosing += (object sender, FormClosingEventArgs _e) =>
			{
				if (!_e.Cancel)
				{
					Settings.Default.PropertyChanged -= ApplyApplicationSettings;
				}
			};
		}

		protected override void Dispose(bool disposing)
		{
			// Discard managed resources
			if (disposing)
			{
				// Only a completed task is disposed, since disposing one that is still running
				// throws.
				if (updatingTask != null && updatingTask.IsCompleted)
				{
					updatingTask.Dispose();
				}

				ReleaseImages(images);

				// A pane closed while the main window stays open is no longer kept by the settings.
				Settings.Default.PropertyChanged -= ApplyApplicationSettings;
			}

			base.Dispose(disposing);
		}

		private static void ReleaseImages(Image[] images)
		{
			if (images == null) return;

			for (int i = 0; i < images.Length; i++)
			{
				if (images[i] != null)
				{
					// The null check before locking skips empty slots cheaply, and the check after
					// locking sees a slot emptied meanwhile.
					bool locked = false;
					try
					{
						Monitor.TryEnter(images.SyncRoot, TIMEOUT, ref locked);
						if (!locked)
						{
							throw new TimeoutException();
						}

						if (images[i] != null)
						{
							images[i].Dispose();
							images[i] = null;
						}
					}
					finally
					{
						if (locked)
						{
							Monitor.Exit(images.SyncRoot);
						}
					}
				}
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			// Mono hit-tests by the item bounds, which leave out the tile size there, so the tiles
			// are searched instead.
			var info = NativeMethods.IsMono
				? new ListViewHitTestInfo(Items.Cast<ListViewItem>().FirstOrDefault(item => new Rectangle(item.Position, TileSize).Contains(e.Location)), null, ListViewHitTestLocations.None)
				: HitTest(e.Location);

			// Only the tiles losing and gaining hover are repainted, not the whole grid.
			if (info.Item != hotItem)
			{
				if (hotItem != null) Invalidate(hotItem.Bounds);

				hotItem = info.Item;

				if (info.Item != null) Invalidate(info.Item.Bounds);
			}
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);

			if (hotItem != null)
			{
				var bounds = hotItem.Bounds;
				hotItem = null;
				Invalidate(bounds);
			}
		}

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				case NativeMethods.WM.PAINT:
					{
						// Marks real paint passes so OnDrawItem can tell them from other draw
						// requests.
						inWmPaint = true;
						base.WndProc(ref m);
						inWmPaint = false;
					}
					break;

				default:
					{
						base.WndProc(ref m);
					}
					break;
			}
		}

		protected override void OnDrawItem(DrawListViewItemEventArgs e)
		{
			// Ignore default drawing. Never call the base method, which calls Graphics.Dispose()
			// Under Mono an inner child of the list draws the items in its own paint, which never
			// passes this WndProc, with bounds that leave out the tile size and a focus state that
			// ignores whether the list has the focus, and from the time the tiles exist, before the
			// list has thumbnails.
			if (NativeMethods.IsMono ? thumbnails == null : !inWmPaint) return;
			if (NativeMethods.IsMono) e = new DrawListViewItemEventArgs(e.Graphics, e.Item, new Rectangle(e.Item.Position, TileSize), e.ItemIndex, Focused ? e.State : e.State & ~ListViewItemStates.Focused);

			base.OnDrawItem(e);

			var imageBounds = thumbnails.GetImageBounds(e.Bounds.Size);
			imageBounds.Offset(e.Bounds.Location);

			Color foreColor, backColor;

			if (e.Item.Focused && Focused)
			{
				foreColor = SystemColors.HighlightText;
				backColor = SystemColors.Highlight;
				using (Brush backBrush = new SolidBrush(backColor))
				{
					e.Graphics.FillRectangle(backBrush, e.Bounds);
				}
			}
			else if (e.Item == hotItem)
			{
				foreColor = e.Item.ForeColor;
				backColor = hotTrackColor;
				using (Brush backBrush = new SolidBrush(backColor))
				{
					e.Graphics.FillRectangle(backBrush, e.Bounds);
				}
			}
			else
			{
				foreColor = e.Item.ForeColor;
				backColor = e.Item.BackColor;
			}

			// A local copy keeps this draw on one array even if a settings change swaps the field.
			var localImages = images;

			double position = double.NaN;
			var currentImage = localImages[e.ItemIndex];

			if (currentImage != null)
			{
				position = (double)currentImage.Tag;

				// When the same image is in use by two controls, drawing images have to be 
				// synchronized even if the read and write operations are not performed concurrently
				bool locked = false;
				try
				{
					Monitor.TryEnter(localImages.SyncRoot, TIMEOUT, ref locked);
					if (!locked)
					{
						throw new TimeoutException();
					}

					e.Graphics.DrawImage(currentImage, imageBounds);
				}
				finally
				{
					if (locked)
					{
						Monitor.Exit(localImages.SyncRoot);
					}
				}
			}

			// Draw time label
			const double LABEL_VISIBILITY = 0.25;

			if (!double.IsNaN(position))
			{
				int labelHeight = FontHeight;
				// Puts the label just below the image when it fits; otherwise it is pulled up to
				// sit inside the tile bottom.
				int labelY = (imageBounds.Bottom + 2 + labelHeight <= e.Bounds.Bottom)
							 ? imageBounds.Bottom + 2
							 : e.Bounds.Bottom - labelHeight;

				// The label is drawn only if it starts within the lower quarter of the image. For
				// a 100px-high image ending at 200, labelY must be above 175.
				if (imageBounds.Bottom - imageBounds.Height * LABEL_VISIBILITY < labelY)
				{
					String text = String.Format(Units.Default, "{0:time}", position);
					var labelLocation = new Point(imageBounds.X, labelY);
					var labelSize = TextRenderer.MeasureText(text, e.Item.Font);

					// Draw background
					using (Brush backBrush = new SolidBrush(Color.FromArgb(192, backColor)))
					{
						e.Graphics.FillRectangle(backBrush, new Rectangle(labelLocation, labelSize));
					}

					// Draw text. DrawText() gives better clarity than DrawString() when small text
					TextRenderer.DrawText(e.Graphics, text, e.Item.Font, labelLocation, foreColor);
				}
			}

			e.DrawFocusRectangle();
		}

		protected override void OnClientSizeChanged(EventArgs e)
		{
			base.OnClientSizeChanged(e);

			if (images != null)
			{
				UpdateTile(images.Length, ClientSize);
			}
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			var keyCode = keyData & Keys.KeyCode;

			if (FocusedItem != null)
			{
				if (keyCode == Keys.Left || keyCode == Keys.Right)
				{
					// Left and Right step focus by one item and stop at either end. The key is
					// consumed even at an end, so focus never leaves the grid this way.
					int index = FocusedItem.Index + ((keyCode == Keys.Left) ? -1 : 1);

					if (0 <= index && index < Items.Count)
					{
						var item = Items[index];
						item.Focused = item.Selected = true;
					}

					return true;
				}
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		public override bool PreProcessMessage(ref Message msg)
		{
			// Mono's list moves the focus on the arrow keys in here, before ProcessCmdKey steps it
			// once more, so there Left and Right go to ProcessCmdKey alone.
			if (NativeMethods.IsMono && msg.Msg == WM_KEYDOWN)
			{
				var keyCode = (Keys)(int)msg.WParam & Keys.KeyCode;
				if (keyCode == Keys.Left || keyCode == Keys.Right) return ProcessCmdKey(ref msg, keyCode | ModifierKeys);
			}

			return base.PreProcessMessage(ref msg);
		}

		protected override void OnItemActivate(EventArgs e)
		{
			base.OnItemActivate(e);

			// Mono raises this for a double-click outside the tiles too, with no item selected.
			if (ItemActivate != null && SelectedItems.Count > 0)
			{
				var image = images[SelectedItems[0].Index];
				// A slot not loaded yet reports NaN as its position.
				double position = image == null ? double.NaN : (double)image.Tag;

				ItemActivate(this, new PositionEventArgs(position));
			}
		}


		// Methods

		public void Update(Thumbnails newThumbnails)
		{
			if (thumbnails == newThumbnails) return;
			thumbnails = newThumbnails;

			// The task keeps this array even if a setting change swaps the field later, so a
			// resized grid does not receive writes meant for the old size.
			var currentImages = images; // Reduce field access

			if (newThumbnails == null || newThumbnails.IsEmpty)
			{
				ReleaseImages(currentImages);
			}
			else
			{
				var tokenSource = new CancellationTokenSource();

				var task = new Task(_tokenSource =>
				{
					var cancellationToken = ((CancellationTokenSource)_tokenSource).Token;

					for (int i = 0; i < currentImages.Length; i++)
					{
						var image = newThumbnails.CreateImage(i);
						// Cancellation is checked after each slow step, so a replaced load stops
						// before it writes its slot, and frees the image it made.
						if (cancellationToken.IsCancellationRequested) image.Dispose();
						cancellationToken.ThrowIfCancellationRequested();

						image.Tag = Thumbnails.GetProperty(image);
						if (cancellationToken.IsCancellationRequested) image.Dispose();
						cancellationToken.ThrowIfCancellationRequested();

						// The swap publishes the new image before the old one is freed, so a draw
						// sees either the old or the new image.
						var old = Interlocked.Exchange(ref currentImages[i], image);

						// When the same image is in use by two controls, drawing images have to be 
						// synchronized even if the read and write operations are not performed concurrently
						if (old != null)
						{
							bool locked = false;
							try
							{
								Monitor.TryEnter(currentImages.SyncRoot, TIMEOUT, ref locked);
								if (!locked)
								{
									throw new TimeoutException();
								}

								// A thumbnail count change may have copied the image into the array
								// shown now, which keeps it.
								if (Array.IndexOf(images, old) == -1) old.Dispose();
							}
							finally
							{
								if (locked)
								{
									Monitor.Exit(currentImages.SyncRoot);
								}
							}
						}
					}

					cancellationToken.ThrowIfCancellationRequested();

					// The task may finish after the form is closed, and Invalidate on a disposed
					// control throws. Mono's Invalidate is not thread-safe, so it runs on the UI thread.
					if (!IsDisposed) BeginInvoke((MethodInvoker)(() => Invalidate()));

				}, tokenSource, tokenSource.Token);  // (taskAction, state, cancellationToken)

				// Faults are shown to the user. The second continuation runs whatever the outcome,
				// so the token source is always disposed.
				task.ContinueWith(CustomException.ShowException, this, TaskContinuationOptions.OnlyOnFaulted);
				task.ContinueWith(_task =>
				{
					tokenSource.Dispose();
				});
				task.Start();

				// If the task is not accidentally completed, cancel and discard it
				var beforeTask = Interlocked.Exchange(ref updatingTask, task);
				if (beforeTask != null && !beforeTask.IsCompleted)
				{
					try
					{
						((CancellationTokenSource)beforeTask.AsyncState).Cancel();
					}
					catch (ObjectDisposedException)
					{
						// The task ended meanwhile and its source was disposed.
					}
				}
			}
		}

		void UpdateTile(int count, Size containerSize)
		{
			if (containerSize.Width <= 0 || containerSize.Height <= 0)
			{
				return;
			}

			int width = 0, height = 0;

			// Tries 1, 2, … columns and takes the first where the tile is wider than the frame
			// aspect allows for its height. For example, 6 images in 600x300 with 2 columns give
			// rows 3 and tiles 300x100.
			for (int i = 1; i <= count; i++)
			{
				int rows = (int)Math.Ceiling((double)count / i);

				width = containerSize.Width / i;
				height = containerSize.Height / rows;

				if (width / Thumbnails.FrameAspect < height) break;
			}

			// A container too small for one pixel per tile keeps the old layout.
			if (width == 0 || height == 0) return;

			// Under Mono the list keeps a vertical scroll bar's width free and leaves 4 px across and
			// 22 px down between tiles, so the tiles shrink by that to keep their columns and rows.
			if (NativeMethods.IsMono)
			{
				width = (containerSize.Width - SystemInformation.VerticalScrollBarWidth + 4) / (containerSize.Width / width) - 4;
				height = (containerSize.Height + 22) / (containerSize.Height / height) - 22;
				if (width <= 0 || height <= 0) return;
			}

			TileSize = new Size(width, height);

			var items = new ListViewItem[count];
			for (int i = 0; i < items.Length; i++)
			{
				items[i] = new ListViewItem();
			}

			BeginUpdate();
			Items.Clear();
			Items.AddRange(items);
			EndUpdate();
		}

		void ApplyApplicationSettings(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Settings.thumbCount))
			{
				// Resize the array
				var newImages = new Image[Settings.Default.thumbCount];
				var oldImages = images;
				// Keeps images already loaded for slots that still exist after the count changes.
				// A load still filling the old array frees what it replaces only under this lock.
				lock (oldImages.SyncRoot)
				{
					Array.Copy(oldImages, 0, newImages, 0, Math.Min(oldImages.Length, newImages.Length));
					Interlocked.Exchange(ref images, newImages);
				}

				UpdateTile(images.Length, ClientSize);

				// Remove old thumbnails
				for (int i = newImages.Length; i < oldImages.Length; i++)
				{
					if (oldImages[i] != null) oldImages[i].Dispose();
				}
			}
		}
	}
}
