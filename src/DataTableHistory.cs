/*
 * Keeps a bounded list of snapshots of a DataGridView's table so edits can be undone and redone,
 * with currentIndex marking the state the grid now shows. Snapshot discards any redo states past
 * that index, evicts the oldest state once the list reaches the undoLimit setting, then appends.
 * Undo and Redo move the index only when the restore succeeds.
 */
using Alledor.Properties;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Alledor
{
	class DataTableHistory : IDisposable
	{
		// Constants

		static readonly int stackLimit = Settings.Default.undoLimit;


		// Variables

		bool disposed;
		readonly DataGridView target;
		readonly List<DataTableState> tableStates;
		/// <summary>
		/// -1 means no snapshot yet; otherwise it is the index of the state matching the grid.
		/// </summary>
		int currentIndex = -1;


		// Constructors

		public DataTableHistory(DataGridView target)
		{
			this.target = target;
			this.tableStates = new List<DataTableState>(stackLimit);
		}


		// Methods

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;

				if (disposing)
				{
					Refresh();
				}
			}
		}

		public void Refresh()
		{
			foreach (var tableState in tableStates)
			{
				tableState.Dispose();
			}
			tableStates.Clear();
			currentIndex = -1;
		}

		public void Snapshot()
		{
			int next = currentIndex + 1;

			// Remove states after this
			while (next < tableStates.Count)
			{
				tableStates[next].Dispose();
				tableStates.RemoveAt(next);
			}

			if (stackLimit <= tableStates.Count)
			{
				tableStates[0].Dispose();
				tableStates.RemoveAt(0);
				// Keeps the index on the same state after the shift; e.g. with limit 3, index 2
				// becomes 1, and the append makes it 2 again.
				--currentIndex;
			}

			var tableState = new DataTableState(target);
			tableStates.Add(tableState);

			++currentIndex;
		}

		public Progress Undo()
		{
			return Restore(currentIndex - 1);
		}

		public Progress Redo()
		{
			return Restore(currentIndex + 1);
		}

		Progress Restore(int newIndex)
		{
			if (0 <= newIndex && newIndex < tableStates.Count)
			{
				// A false result leaves the index unchanged and reports Partial.
				if (tableStates[newIndex].Restore(target))
				{
					currentIndex = newIndex;
					return Progress.Complete;
				}

				return Progress.Partial;
			}

			return Progress.Nothing;
		}
	}
}
