/*
 * Carries one DataRow as event data; the row is set once in the constructor and exposed read-only
 * through Row, holding null if null was passed.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace Alledor
{
    internal class DataRowEventArgs : EventArgs
    {
        #region Fields

        private readonly DataRow row;

        #endregion

        #region Properties

        public DataRow Row
        {
            get { return row; }
        }

        #endregion

        #region Constructors

        public DataRowEventArgs(DataRow row)
        {
            this.row = row;
        }

        #endregion
    }
}
