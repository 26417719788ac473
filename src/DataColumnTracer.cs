/*
 * Pairs a DataColumn with the relation chain and stream index that DataRelationTracer.Create finds
 * for the same dotted name, and exposes the column's name and type. Create is the only way to
 * build one, and it returns null when the relations or the column can't be resolved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace Alledor
{
    [DebuggerDisplay(value: "{index}.{column.ColumnName}")]
    internal class DataColumnTracer : DataRelationTracer
    {
        private readonly DataColumn column;

        private DataColumnTracer(IReadOnlyList<DataRelation> relations, int index, DataColumn column) : base(relations: relations, index: index)
        {
            this.column = column;
        }

        public DataColumn Column
        {
            get { return column; }
        }

        public Type DataType
        {
            get { return column.DataType; }
        }

        public string ColumnName
        {
            get { return column.ColumnName; }
        }

        public static DataColumnTracer Create(DataRelationCollection relations, string fullName)
        {
            var relationNames = fullName.Split('.');
            var relationTracer = DataRelationTracer.Create(relations: relations, relationNames: relationNames);
            if (relationTracer == null)
            {
                return null;
            }

            // The column is looked up in the child table of the last relation in the chain.
            var r = relationTracer.Relations;
            DataTable parent;
            if (0 < r.Count)
            {
                parent = r[r.Count - 1].ChildTable;
            }
            else
            {
                // With an empty chain the column belongs to the parent table of the collection's
                // first relation, so this needs at least one relation in the collection.
                parent = relations[0].ParentTable;
            }

            // The last dot-separated part names the column: for "a.b.c" it is "c". If the table
            // has no such column, the result is null.
            var columnName = relationNames[relationNames.Length - 1];
            var column = parent.Columns[columnName];
            if (column == null)
            {
                return null;
            }

            return new DataColumnTracer(relations: r, index: relationTracer.StreamIndex, column: column);
        }
    }
}
