/*
 * Shows one header label above a list of the distinct values of a DataTable column, each with the
 * number of rows that hold it. The list is built in full by UpdateList, then kept current by
 * UpdateListItem, which applies each committed row change to the shared items counts. Every change
 * of counts, filter or sort order goes through UpdateDataSource. It filters and sorts on a
 * background task and hands the result to the UI thread, and any newer call cancels the older
 * task. A left click on the header cycles the sort order, a right click raises HeaderClick, and
 * activating an item raises ItemActivate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Alledor
{
	#region Коллекции
	internal class HeaderListBox : UserControl
	{
		#region Поля

		/// <summary>
		/// When true, a stored value is split on tagSeparator and each part is counted as an item
		/// of its own.
		/// </summary>
		private readonly bool separable;
		/// <summary>
		/// Header background while the pointer is over it.
		/// </summary>
		private readonly Color hotTrackColor;
		private double fillWeight;

		/// <summary>
		/// May be null, and then OnHandleCreated lists nothing.
		/// </summary>
		private readonly DataTable table;
		/// <summary>
		/// Null until a column whose name matches the part of header.Name after its last dot exists
		/// in the table.
		/// </summary>
		private DataColumn column;
		/// <summary>
		/// Maps the display key to its row count, with "EMPTY" standing for no value. It stays null
		/// until the list is first built or the column appears. Row updates write to it under
		/// itemSync, while updater tasks read it.
		/// </summary>
		private ConcurrentDictionary<string, int> items;
		/// <summary>
		/// Holds the most recently started updater, whose AsyncState is its own
		/// CancellationTokenSource.
		/// </summary>
		private Task updatingTask;

		/// <summary>
		/// Matched as a case-insensitive substring of the keys.
		/// </summary>
		private string filter;
		private SortOrder sortOrder;

		private IContainer components;
		private SingleLineLabel header;
		private ImageList sortIcons;
		private ScrollableListBox listBox;
		private Label statusLabel;

		#endregion

		#region События

		public event EventHandler<TextEventArgs> ItemActivate;
		public event EventHandler<MouseEventArgs> HeaderClick;

		#endregion

		#region Свойства

		public double FillWeight
		{
			get { return fillWeight; }
			set { fillWeight = value; }
		}

		public string HeaderName
		{
			get { return header.Name; }
		}

		public string Filter
		{
			set
			{
				// Setting the same value again does not start a redundant update.
				if (filter != value)
				{
					filter = value;
					if (items != null)
						UpdateDataSource();
				}
			}
		}

		public SortOrder SortOrder
		{
			get { return sortOrder; }
		}

		#endregion

		private static readonly char tagSeparator = Properties.Settings.Default.tagSeparator;
		private static readonly StringComparison caseSensitivity = StringComparison.OrdinalIgnoreCase;
		private readonly object itemSync = new object();

		#region Подпрограммы

		public HeaderListBox(string fullName, DataTable table, string filter, SortOrder sortOrder)
		{
			InitializeComponent();

			sortIcons.ImageSize = Properties.Resources.arrow_up.Size;
			sortIcons.Images.Add(SortOrder.Ascending.ToString(), Properties.Resources.arrow_up);
			sortIcons.Images.Add(SortOrder.Descending.ToString(), Properties.Resources.arrow_down);

			hotTrackColor = ColorMixture.Mix(SystemColors.HotTrack, BackColor, 0.25);

			Width = 100;
			fillWeight = 100.0;
			SetStyle(ControlStyles.ResizeRedraw, true);

			// The header shows the alias when one exists, but Name keeps the full name, because
			// later lookups of the column use Name.
			if (!Config.Aliases.TryGetValue(fullName, out string name))
				name = fullName;
			header.Name = fullName;
			header.Text = name;
			separable = Properties.Settings.Default.separableTags.Contains(fullName);
			// For example, "Track.Title" gives the column name "Title", and a name with no dot is
			// used whole.
			int index = fullName.LastIndexOf('.');
			string columnName = index != -1 ? fullName.Substring(index + 1) : fullName;
			column = table?.Columns[columnName];

			this.table = table;
			this.filter = filter;
			this.sortOrder = sortOrder;
			// The key is "None", "Ascending" or "Descending", and only the last two have an image
			// in sortIcons.
			header.ImageKey = sortOrder.ToString();
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);

			// Mono creates the handle again when the pane moves to another parent (Reset layout),
			// so the handlers that must not run twice are detached first.
			header.MouseClick -= Header_MouseClick;
			header.MouseClick += Header_MouseClick;
			header.MouseEnter += delegate { header.BackColor = hotTrackColor; };
			header.MouseLeave += delegate { header.ResetBackColor(); };

			listBox.ItemActivate -= ActivateItem;
			listBox.ItemActivate += ActivateItem;

			// Building the list needs the window handle, because UpdateDataSource marshals its
			// result with BeginInvoke.
			if (table != null)
			{
				if (column != null)
				{
					try
					{
						// A TimeoutException raised while the list is built is shown in a message
						// box instead of being passed on.
						UpdateList();
					}
					catch (TimeoutException ex)
					{
						MessageBoxEx.Show(this, ex);
					}
					table.RowChanging -= UpdateListItem;
					table.RowChanging += UpdateListItem;
				}
				else
				{
					// Until the column exists, only the status text is shown.
					statusLabel.Text = Properties.Resources.noMatch;
					listBox.Visible = false;

					CollectionChangeEventHandler columnsAddHandler = null;
					// Waits for the missing column to be added, matching it by the same
					// after-the-last-dot rule as the constructor.
					columnsAddHandler = (sender, _e) =>
					{
						if (_e.Action == CollectionChangeAction.Add)
						{
							string headerName = header.Name;
							int i = headerName.LastIndexOf('.');
							string name = i != -1 ? headerName.Substring(i + 1) : headerName;
							DataColumn col = (DataColumn)_e.Element;
							if (col.ColumnName == name)
							{
								// The handler removes itself, so it attaches the row updates once
								// at most.
								table.Columns.CollectionChanged -= columnsAddHandler;
								// The counts start empty, because a new column holds no values
								// yet, and later row changes then fill them.
								items = new ConcurrentDictionary<string, int>();
								column = col;
								table.RowChanging -= UpdateListItem;
								table.RowChanging += UpdateListItem;
							}
						}
					};
					table.Columns.CollectionChanged += columnsAddHandler;
				}
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);

			// UpdateListItem ignores changes while the box is hidden, so the whole list is rebuilt
			// each time it becomes visible.
			if (Visible && column != null)
				try
				{
					UpdateList();
				}
				catch (TimeoutException ex)
				{
					MessageBoxEx.Show(this, ex);
				}
		}

		protected override void OnParentFontChanged(EventArgs e)
		{
			base.OnParentFontChanged(e);
			statusLabel.Font = Font;
		}

		private void Header_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button.HasFlag(MouseButtons.Left))
			{
				// Cycles None, Ascending, Descending and back to None; anything past Descending wraps.
				if (SortOrder.Descending < ++sortOrder)
					sortOrder = SortOrder.None;
				header.ImageKey = sortOrder.ToString();
				if (items != null)
					UpdateDataSource();
			}
			else if (e.Button.HasFlag(MouseButtons.Right))
				HeaderClick(this, e);
		}

		private void ActivateItem(object sender, TextEventArgs e)
		{
			string text = e.Text;
			// Separable values get a trailing separator, presumably so another tag can follow; the
			// "EMPTY" placeholder gets none.
			if (separable && text != "EMPTY")
				text += tagSeparator;
			ItemActivate(this, new TextEventArgs(text));
		}

		private void UpdateList()
		{
			// Rows are grouped by their value in the column, and a group whose key is null is
			// listed as "EMPTY".
			Dictionary<string, int> dictionary = table.AsEnumerable()
				.GroupBy(row => ConcurrentDataRow.GetData<object>(row, column))
				.ToDictionaryEx(group => group.Key == null ? "EMPTY" : group.Key.ToString(), group => group.Count());

			// Combined values are spread over their parts. For example, "a" and "b" joined by
			// tagSeparator with count 2, plus "a" with count 1, become "a" = 3 and "b" = 2.
			if (separable)
			{
				List<string> separableKeys = new List<string>();
				Dictionary<string, int> actualItems = new Dictionary<string, int>();
				foreach (KeyValuePair<string, int> item in dictionary)
				{
					string[] keys = item.Key.Split(tagSeparator);
					if (1 < keys.Length)
					{
						separableKeys.Add(item.Key);
						foreach (string key in keys)
						{
							if (actualItems.TryGetValue(key, out int value))
								value += item.Value;
							else
								value = item.Value;
							actualItems[key] = value;
						}
					}
				}

				// Combined keys are removed only after the loop, because a dictionary can't be
				// changed while it is being enumerated.
				foreach (string separableKey in separableKeys)
					dictionary.Remove(separableKey);
				foreach (KeyValuePair<string, int> actualItem in actualItems)
				{
					if (dictionary.TryGetValue(actualItem.Key, out int value))
						value += actualItem.Value;
					else
						value = actualItem.Value;
					dictionary[actualItem.Key] = value;
				}
			}

			items = new ConcurrentDictionary<string, int>(dictionary);

			UpdateDataSource();
		}

		private void UpdateListItem(object sender, DataRowChangeEventArgs e)
		{
			if (!Visible)
				return;

			// Only committed changes are counted, so an edit still in progress does not move the
			// counts.
			if (!e.Action.HasFlag(DataRowAction.Commit))
				return;

			if (e.Row.RowState.HasFlag(DataRowState.Detached))
				return; // строка не добавлена в таблицу

			DataRow row = e.Row;
			// A newly added row has no Original version, so oldObj is null and the change only
			// adds counts.
			object oldObj = row.HasVersion(DataRowVersion.Original) ? row[column, DataRowVersion.Original] : null;
			object newObj = row.HasVersion(DataRowVersion.Default) ? row[column, DataRowVersion.Default] : null;
			if (Equals(oldObj, newObj))
				return;

			if (oldObj != null)
				foreach (string key in SplitToKeys(oldObj))
					lock (itemSync)
					{
						// A missing key reads as 0 and, like a count of 1, leads to removal, so
						// the counts never go below one.
						items.TryGetValue(key, out int value);
						if (1 < value)
							items[key] = value - 1;
						else
							items.TryRemove(key, out _);
					};

			if (newObj != null)
				foreach (string key in SplitToKeys(newObj))
					lock (itemSync)
					{
						items.TryGetValue(key, out int value);
						items[key] = value + 1;
					}

			UpdateDataSource();
		}

		private string[] SplitToKeys(object obj)
		{
			// DBNull maps to the same "EMPTY" key that UpdateList uses for empty groups.
			if (obj == DBNull.Value)
				return new[] { "EMPTY" };
			string text = obj.ToString();
			if (!separable)
				return new[] { text };
			return text.Split(tagSeparator);
		}

		private void UpdateDataSource()
		{
			// Each task gets its own source, passed both as task state and as token, so a later
			// call can cancel exactly this task.
			CancellationTokenSource tokenSource = new CancellationTokenSource();
			Task updater = new Task(_tokenSource =>
			{
				// выбрать и отсортировать
				IEnumerable<KeyValuePair<string, int>> selected;
				if (!string.IsNullOrEmpty(filter))
					selected = items.Where(item => item.Key.IndexOf(filter, caseSensitivity) != -1);
				else
					selected = items;

				KeyValuePair<string, int>[] source;
				// Ascending and Descending sort by count and break ties by key, while None sorts
				// by key alone.
				switch (sortOrder)
				{
					case SortOrder.Ascending:
						source = selected.OrderBy(item => item.Value).ThenBy(item => item.Key).ToArray();
						break;
					case SortOrder.Descending:
						source = selected.OrderByDescending(item => item.Value).ThenBy(item => item.Key).ToArray();
						break;
					default:
						source = selected.OrderBy(item => item.Key).ToArray();
						break;
				}

				// обновить параметры потока (метод обновления прерван?)
				CancellationToken token = ((CancellationTokenSource)_tokenSource).Token;
				// The token is the task's own, so this throw ends the task as Canceled rather than
				// Faulted, and no error is shown.
				token.ThrowIfCancellationRequested();

				// обновить данные
				if (!IsDisposed)
					BeginInvoke((MethodInvoker)delegate
					{
						// This is checked again on the UI thread, because a newer update may have
						// started after the BeginInvoke was queued.
						if (token.IsCancellationRequested)
							return;

						if (source.Length == 0)
						{
							statusLabel.Text = Properties.Resources.noMatch;
							listBox.Visible = false;
						}
						else
						{
							listBox.SetDataSource(source);
							listBox.Visible = true;
						}
					});
			}, tokenSource, tokenSource.Token);

			// Only faults are reported, with this control passed as the continuation state.
			updater.ContinueWith(CustomException.ShowException,
				this, TaskContinuationOptions.OnlyOnFaulted);
			updater.ContinueWith(_task => { tokenSource.Dispose(); });

			updater.Start();
			// The swap is atomic, so two concurrent calls each cancel the task they replaced and
			// the newest result wins.
			Task previousUpdater = Interlocked.Exchange(ref updatingTask, updater);
			if (previousUpdater != null && !previousUpdater.IsCompleted)
				try
				{
					((CancellationTokenSource)previousUpdater.AsyncState).Cancel();
				}
				catch (ObjectDisposedException)
				{
					// The task ended meanwhile and its source was disposed.
				}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
					components.Dispose();

				// The table outlives the box, so its handler must not keep the box alive.
				if (table != null)
					table.RowChanging -= UpdateListItem;

				// A Task can be disposed only once it has completed, so a running updater is left
				// alone.
				if (updatingTask != null && updatingTask.IsCompleted)
					updatingTask.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Разметка

		/// <summary>
		/// Docking runs from the end of Controls, so the header, added last, takes the top strip
		/// before the two fill controls, which take turns being visible.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
			sortIcons = new ImageList(components);
			statusLabel = new Label();
			listBox = new ScrollableListBox();
			header = new SingleLineLabel();
			SuspendLayout();

			// sortIcons
			sortIcons.ColorDepth = ColorDepth.Depth8Bit;
			sortIcons.ImageSize = new Size(16, 16);
			sortIcons.TransparentColor = Color.Transparent;

			// statusLabel
			statusLabel.BackColor = SystemColors.Control;
			statusLabel.Dock = DockStyle.Fill;
			statusLabel.ImeMode = ImeMode.NoControl;
			statusLabel.Location = new Point(0, 18);
			statusLabel.Name = "statusLabel";
			statusLabel.Size = new Size(150, 132);
			statusLabel.TabIndex = 2;
			statusLabel.Text = "pending";
			statusLabel.TextAlign = ContentAlignment.MiddleCenter;

			// listBox
			listBox.BorderStyle = BorderStyle.None;
			listBox.Dock = DockStyle.Fill;
			listBox.IntegralHeight = false;
			listBox.ItemHeight = 12;
			listBox.Location = new Point(0, 18);
			listBox.Name = "listBox";
			listBox.Size = new Size(150, 132);
			listBox.TabIndex = 1;

			// header
			header.AutoEllipsis = true;
			header.Dock = DockStyle.Top;
			header.ImageAlign = ContentAlignment.TopCenter;
			header.ImageList = sortIcons;
			header.Location = new Point(0, 0);
			header.Name = "header";
			header.Size = new Size(150, 18);
			header.TabIndex = 0;
			header.Text = "name";
			header.TextAlign = ContentAlignment.MiddleLeft;

			// HeaderListBox
			AutoScaleDimensions = new SizeF(6f, 12f);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = SystemColors.Window;
			Controls.Add(listBox);
			Controls.Add(statusLabel);
			Controls.Add(header);
			Name = "HeaderListBox";
			ResumeLayout(false);
		}

		#endregion
	}
	#endregion
}
