/*
 * Holds a media data set of ten tables: a "file" root table, plus format, video, audio and
 * thumbnail tables with their tag and disposition tables. Create either builds an empty schema,
 * when the db folder under the current directory is missing, or loads each table from its own XSD,
 * XML and optional errors file. Bind then links the tables by relations. Each table carries a
 * modified flag: MonitorChanges clears it and sets it again at the first change that alters the
 * table's XML. Save writes only the flagged tables, working from copies taken under
 * ConcurrentDataSet's read lock. Loading, saving and thumbnail deletion run on a worker task while
 * a modal ProgressForm is shown.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Alledor.Properties;

namespace Alledor
{
    internal class Database : IDisposable
    {
        /// <summary>
        /// The folder path is combined with the current directory once, when the class is first
        /// used, so later changes to the current directory don't move it.
        /// </summary>
        private static readonly DirectoryInfo dbDirectory = new DirectoryInfo(Path.Combine(Environment.CurrentDirectory, @"db"));
        private bool disposed;
        private DataSet dataSet;
        /// <summary>
        /// Keyed by table name. True means Save must write that table. Every table starts out true,
        /// and only MonitorChanges clears the flag.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, bool> modified;

        private Database(DataSet dataSet)
        {
            this.dataSet = dataSet;

            // When the root table has no rows, no table is watched. Every flag then stays true, so
            // the first Save writes all ten tables.
            var isEmpty = RootTable.Rows.Count == 0;
            modified = new System.Collections.Generic.Dictionary<string, bool>(capacity: dataSet.Tables.Count);
            foreach (DataTable table in dataSet.Tables)
            {
                modified.Add(key: table.TableName, value: true);
                if (!isEmpty)
                {
                    MonitorChanges(table);
                }
            }
        }

        public DataTable RootTable
        {
            // Index 0 is the "file" table, because CreateRootTable adds it first.
            get { return dataSet.Tables[index: 0]; }
        }

        public bool Exists
        {
            get { return dbDirectory.Exists; }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The class has no finalizer, and the shown code only calls this with disposing set to
        /// true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;

                if (disposing)
                {
                    dataSet.Dispose();
                }
            }
        }

        public static Database Create(IWin32Window caller)
        {
            var rootTable = CreateRootTable();
            var dataSet = rootTable.DataSet;
            if (!dbDirectory.Exists)
            {
                // A new database gets the empty schema, and no files are read.
                InitTables(tables: dataSet.Tables);
                Bind(dataSet: dataSet);
            }
            else
            {
                using (var progress = new ProgressForm(steps: dataSet.Tables.Count))
                {
                    progress.Text = Resources.loadingDatabase;
                    // The work starts once the dialog's handle exists, so the dialog can own the
                    // message box. ShowDialog returns after progress.Close.
                    progress.HandleCreated += async (sender, e) =>
                    {
                        await Task.Run(action: () =>
                        {
                            try
                            {
                                LoadFromFile(tables: dataSet.Tables, progress: progress);
                                Bind(dataSet: dataSet);
                            }
                            catch (SystemException ex) when (ex is CustomException || ex is ArgumentException || ex is IOException)
                            {
                                MessageBoxEx.Show(progress, ex, caption: Resources.failedToLoadDatabase);
                                dataSet.Dispose();
                                // The captured locals are replaced, so the constructor below
                                // receives the fresh, empty data set instead of the disposed one.
                                rootTable = CreateRootTable();
                                dataSet = rootTable.DataSet;
                                InitTables(tables: dataSet.Tables);
                                Bind(dataSet: dataSet);
                            }
                            progress.Close();
                        });
                    };
                    progress.ShowDialog(owner: caller, closeOnFinish: false);
                }
            }

            return new Database(dataSet: dataSet);
        }

        private static DataTable CreateRootTable()
        {
            var rootTable = new DataTable(tableName: "file");
            using (var dataSet = new DataSet(dataSetName: "media"))
            {
                dataSet.CaseSensitive = true;
                dataSet.Locale = CultureInfo.InvariantCulture;
                // The order matters: RootTable takes index 0, and LoadFromFile and Save walk the
                // tables in this order.
                dataSet.Tables.AddRange(new[]
                {
                    rootTable,
                    new DataTable(tableName: "format"),
                    new DataTable(tableName: "format.tags"),
                    new DataTable(tableName: "video"),
                    new DataTable(tableName: "video.tags"),
                    new DataTable(tableName: "video.disposition"),
                    new DataTable(tableName: "audio"),
                    new DataTable(tableName: "audio.tags"),
                    new DataTable(tableName: "audio.disposition"),
                    new DataTable(tableName: "thumbnails")
                });
            }

            // Callers reach the data set through the returned table's DataSet property.
            return rootTable;
        }

        private static void InitTables(DataTableCollection tables)
        {
            // Auto-increment ids give each file row a key, which Bind uses as the parent column
            // for the format, video, audio and thumbnail rows.
            var rootId = new DataColumn(columnName: "id", dataType: typeof(int), expr: string.Empty, type: MappingType.Attribute)
            {
                ReadOnly = true,
                AutoIncrement = true
            };
            var rootResource = new DataColumn(columnName: "path", dataType: typeof(string), expr: string.Empty, type: MappingType.Attribute)
            {
                ReadOnly = false
            };
            var rootTable = tables["file"];
            rootTable.Columns.AddRange(new[]
            {
                rootId,
                rootResource,
                new DataColumn(columnName: "size", dataType: typeof(long), expr: string.Empty, type: MappingType.Attribute),
                new DataColumn(columnName: "created", dataType: typeof(DateTime), expr: string.Empty, type: MappingType.Attribute),
                new DataColumn(columnName: "modified", dataType: typeof(DateTime), expr: string.Empty, type: MappingType.Attribute),
                new DataColumn(columnName: "filename", dataType: typeof(string), expr: string.Empty, type: MappingType.Hidden)
            });
            // The id column is only unique. The path column is the primary key, so two file rows
            // can't share a path.
            rootTable.Constraints.Add(name: "id", column: rootId, primaryKey: false);
            rootTable.Constraints.Add(name: "resource", column: rootResource, primaryKey: true);

            // Format, video and audio each get their own auto-incrementing id, which their tag and
            // disposition tables point to, plus a file_id that points back to the file row.
            foreach (var table in new[] { tables["format"], tables["video"], tables["audio"] })
            {
                var id = new DataColumn(columnName: "id", dataType: typeof(int), expr: string.Empty, type: MappingType.Attribute)
                {
                    ReadOnly = true,
                    AutoIncrement = true
                };
                var parentId = new DataColumn(columnName: "file_id", dataType: typeof(int), expr: string.Empty, type: MappingType.Attribute)
                {
                    ReadOnly = true
                };

                table.Columns.AddRange(new[] { id, parentId });
                table.Constraints.Add(name: "id", column: id, primaryKey: false);
                // Only format makes file_id unique, which allows one format row per file. Video
                // and audio may hold several rows for the same file.
                if (table.TableName == "format")
                {
                    table.Constraints.Add(name: "parent_id", column: parentId, primaryKey: false);
                }
            }

            foreach (var table in new[]
            {
                tables["format.tags"],
                tables["video.tags"],
                tables["video.disposition"],
                tables["audio.tags"],
                tables["audio.disposition"]
            })
            {
                // The unique constraint on parent_id allows at most one tag or disposition row per
                // parent row.
                var parentId = new DataColumn(columnName: "parent_id", dataType: typeof(int), expr: string.Empty, type: MappingType.Attribute)
                {
                    ReadOnly = true
                };

                table.Columns.Add(column: parentId);
                table.Constraints.Add(name: "parent_id", column: parentId, primaryKey: false);
            }

            // The file_id is unique, so each file has at most one thumbnails row. The images
            // column is Hidden, so WriteXml leaves it out, and MonitorChanges ignores edits to it.
            var thumbnailsParentId = new DataColumn(columnName: "file_id", dataType: typeof(int), expr: string.Empty, type: MappingType.Attribute)
            {
                ReadOnly = true
            };
            var thumbnailsTable = tables["thumbnails"];
            thumbnailsTable.Columns.AddRange(new[]
            {
                thumbnailsParentId,
                new DataColumn(columnName: "images", dataType: typeof(Thumbnails), expr: string.Empty, type: MappingType.Hidden)
            });
            thumbnailsTable.Constraints.Add(name: "parent_id", column: thumbnailsParentId, primaryKey: false);
        }

        /// <summary>
        /// Bind runs after the columns exist, whether InitTables built them or the loaded schemas
        /// did.
        /// </summary>
        private static void Bind(DataSet dataSet)
        {
            var tables = dataSet.Tables;
            var rootId = tables["file"].Columns["id"];
            AddRelations(
                rootColumn: rootId,
                parent: tables["format"],
                children: new[] { tables["format.tags"] },
                constraint: true);
            AddRelations(
                rootColumn: rootId,
                parent: tables["video"],
                children: new[] { tables["video.tags"], tables["video.disposition"] },
                constraint: true);
            AddRelations(
                rootColumn: rootId,
                parent: tables["audio"],
                children: new[] { tables["audio.tags"], tables["audio.disposition"] },
                constraint: true);
            AddRelations(
                rootColumn: rootId,
                parent: tables["thumbnails"],
                children: new DataTable[0],
                constraint: false);
        }

        /// <summary>
        /// Each relation is named after its child table. The three-argument Add also creates the
        /// usual unique and foreign-key constraints, so the constraint argument only decides
        /// whether AcceptChanges and RejectChanges on a parent row cascade to its child rows.
        /// </summary>
        private static void AddRelations(DataColumn rootColumn, DataTable parent, System.Collections.Generic.IEnumerable<DataTable> children, bool constraint)
        {
            var pr = parent.ParentRelations.Add(name: parent.TableName, parentColumn: rootColumn, childColumn: parent.Columns["file_id"]);
            if (constraint)
            {
                pr.ChildKeyConstraint.AcceptRejectRule = AcceptRejectRule.Cascade;
            }
            // Child tables hang off the middle table's own id, not off the file id.
            var parentColumn = parent.Columns["id"];
            foreach (var child in children)
            {
                var r = child.ParentRelations.Add(name: child.TableName, parentColumn: parentColumn, childColumn: child.Columns["parent_id"]);
                if (constraint)
                {
                    r.ChildKeyConstraint.AcceptRejectRule = AcceptRejectRule.Cascade;
                }
            }
        }

        public void DeleteThumbnails(IWin32Window caller)
        {
            var rows = dataSet.Tables["thumbnails"].Rows;
            using (var progress = new ProgressForm(steps: rows.Count))
            {
                progress.Text = Resources.deleting;
                progress.HandleCreated += async (sender, e) =>
                {
                    await Task.Run(action: () =>
                    {
                        // The rows are walked from last to first, so if Thumbnails.Delete removes
                        // a row, the rows not yet visited keep their indexes. A cancel stops the
                        // loop, and rows already handled stay handled.
                        for (var i = rows.Count - 1; 0 <= i; i--)
                        {
                            if (progress.Canceled)
                            {
                                break;
                            }

                            Thumbnails.Delete(thumbnailsRow: rows[i]);
                            progress.Increment();
                        }

                        progress.Close();
                    });
                };
                progress.ShowDialog(owner: caller);
            }
        }

        /// <summary>
        /// Clears the table's flag and watches for the first change that would alter its XML: an
        /// added or deleted row, or an edit to a non-hidden column. That change sets the flag and
        /// removes all three handlers. The method is only called while the table is flagged; after a
        /// failed save a table is flagged while still watched, and both sets of handlers then
        /// remove themselves at the first change.
        /// </summary>
        private void MonitorChanges(DataTable table)
        {
            modified[key: table.TableName] = false;
            // Both handlers start as null, so the unsubscribe closure can refer to the variables
            // before the delegates are assigned.
            DataRowChangeEventHandler rowChanged = null;
            DataColumnChangeEventHandler columnChanged = null;
            var unsubscribe = new System.Action<DataTable>(delegate (DataTable sender)
            {
                table.RowChanged -= rowChanged;
                table.RowDeleted -= rowChanged;
                table.ColumnChanged -= columnChanged;
                modified[key: sender.TableName] = true;
            });
            rowChanged = delegate (object sender, DataRowChangeEventArgs e)
            {
                // RowChanged also fires for commits, rollbacks and plain edits. Only adds and
                // deletes count here, because field edits are caught by ColumnChanged and
                // RowDeleted arrives with the Delete action.
                if ((e.Action & (DataRowAction.Delete | DataRowAction.Add)) == 0)
                {
                    return;
                }

                unsubscribe(obj: (DataTable)sender);
            };
            columnChanged = delegate (object sender, DataColumnChangeEventArgs e)
            {
                // Hidden columns aren't written to the XML, so editing one leaves the saved files
                // unchanged.
                if (e.Column.ColumnMapping == MappingType.Hidden)
                {
                    return;
                }

                unsubscribe(obj: (DataTable)sender);
            };
            table.RowChanged += rowChanged;
            table.RowDeleted += rowChanged;
            table.ColumnChanged += columnChanged;
        }

        public void Save(IWin32Window caller)
        {
            var tables = dataSet.Tables;
            ExceptionDispatchInfo error = null;
            // The total is two steps per table: one per table in the copy loop below, and one per
            // entry in SaveToFile, which counts the null entries of unflagged tables as well. With
            // ten tables, that makes twenty.
            using (var progress = new ProgressForm(steps: tables.Count * 2))
            {
                progress.Text = Resources.savingDatabase;
                progress.HandleCreated += async (sender, e) =>
                {
                    await Task.Run(action: () =>
                    {
                        // Entries stay null for unflagged tables, and both SaveToFile and the
                        // cleanup skip them.
                        var backup = new DataTable[tables.Count];
                        try
                        {
                            ConcurrentDataSet.EnterRead(dataSet);
                            for (var i = 0; i < tables.Count; i++)
                            {
                                var table = tables[i];
                                if (modified[key: table.TableName])
                                {
                                    // Watching restarts before the copy is taken, so any change
                                    // made after the copy flags the table again for the next save.
                                    MonitorChanges(table);
                                    // Each copy sits in its own data set with the live set's name,
                                    // case sensitivity and locale, so the written files use the
                                    // same settings.
                                    var s = new DataSet(dataSetName: dataSet.DataSetName);
                                    s.CaseSensitive = dataSet.CaseSensitive;
                                    s.Locale = dataSet.Locale;
                                    var t = table.Copy();
                                    s.Tables.Add(t);
                                    var rows = t.Rows;
                                    // Rows still in the Added state are deleted from the copy.
                                    // Deleting an added row removes it outright, so rows added
                                    // since the last AcceptChanges are left out of the files.
                                    for (var j = rows.Count - 1; 0 <= j; j--)
                                    {
                                        if (rows[j].RowState.HasFlag(DataRowState.Added))
                                        {
                                            rows[j].Delete();
                                        }
                                    }

                                    backup[i] = t;
                                }

                                progress.Increment();
                            }

                            SaveToFile(tables: backup, progress: progress);
                        }
                        catch (Exception ex) when (IsSaveFailure(ex))
                        {
                            // The copied tables are flagged again, so the next save writes them,
                            // and the error is thrown to the caller once the dialog is closed.
                            foreach (var table in backup)
                            {
                                if (table != null)
                                {
                                    modified[key: table.TableName] = true;
                                }
                            }
                            // Capturing the exception keeps its original stack trace for when it
                            // is rethrown on the caller's thread after ShowDialog returns.
                            error = ExceptionDispatchInfo.Capture(ex);
                        }
                        finally
                        {
                            // The copies are disposed whether or not the write succeeded, because
                            // only SaveToFile reads them.
                            ConcurrentDataSet.ExitRead(dataSet);
                            foreach (var table in backup)
                            {
                                if (table != null)
                                {
                                    table.Dispose();
                                }
                            }
                        }

                        progress.Close();
                    });
                };
                progress.ShowDialog(owner: caller, closeOnFinish: false);
            }
            error?.Throw();
        }

        /// <summary>
        /// What Save throws when it fails: a lock timeout, or an error writing the files.
        /// </summary>
        public static bool IsSaveFailure(Exception e) =>
            e is TimeoutException || e is IOException || e is UnauthorizedAccessException || e is XmlException;

        /// <summary>
        /// Each table needs &lt;name&gt;.xsd and &lt;name&gt;.xml in the db folder;
        /// &lt;name&gt;_errors.xml is optional. Schema and XML errors are rethrown as
        /// CustomException naming the file and line, damaged values as one naming the table.
        /// </summary>
        private static void LoadFromFile(DataTableCollection tables, ProgressForm progress)
        {
            // A missing .xsd or .xml file raises FileNotFoundException. That is an IOException, so
            // Create catches it and falls back to an empty database.
            var directory = dbDirectory.FullName;
            for (var i = 0; i < tables.Count; i++)
            {
                var table = tables[i];
                var xsdFile = Path.Combine(directory, $"{table.TableName}.xsd");
                var xmlFile = Path.Combine(directory, $"{table.TableName}.xml");
                var errorsFile = Path.Combine(directory, $"{table.TableName}_errors.xml");
                try
                {
                    // BeginLoadData suspends constraint checks during the read, and EndLoadData
                    // checks them again, which is where a duplicate key raises
                    // ConstraintException.
                    table.BeginLoadData();
                    table.ReadXmlSchema(fileName: xsdFile);
                    table.ReadXml(fileName: xmlFile);
                    ReadXmlErrors(table: table, fileName: errorsFile);
                    // Accepting the rows marks them Unchanged, so Save's removal of Added rows
                    // doesn't drop loaded data.
                    table.AcceptChanges();
                    table.EndLoadData();
                }
                catch (XmlSchemaException ex)
                {
                    throw new CustomException($"{ex.Message}\n\nfile: {xsdFile}\nline: {ex.LineNumber}");
                }
                catch (XmlException ex)
                {
                    // SourceUri is a file URI, and LocalPath turns it back into a plain path for
                    // the message.
                    throw new CustomException($"{ex.Message}\n\nfile: {new Uri(ex.SourceUri).LocalPath}\nline: {ex.LineNumber}");
                }
                catch (SystemException ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ConstraintException)
                {
                    // A bad value or duplicate key in the XML, or a bad row index in the errors file.
                    throw new CustomException($"{ex.Message}\n\ntable: {table.TableName}");
                }

                progress.Increment();
            }
        }

        /// <summary>
        /// Tables are taken in the order given, one entry per table.
        /// </summary>
        private void SaveToFile(System.Collections.Generic.IEnumerable<DataTable> tables, ProgressForm progress)
        {
            if (dbDirectory.Exists == false)
            {
                dbDirectory.Create();
                // Refresh clears the cached Exists value of the shared DirectoryInfo. Without it,
                // Exists would keep reporting false after the folder is created.
                dbDirectory.Refresh();
            }

            var directory = dbDirectory.FullName;
            foreach (var table in tables)
            {
                if (table != null)
                {
                    table.WriteXmlSchema(fileName: Path.Combine(directory, $"{table.TableName}.xsd"));
                    table.WriteXml(fileName: Path.Combine(directory, $"{table.TableName}.xml"));
                    WriteXmlErrors(table: table, fileName: Path.Combine(directory, $"{table.TableName}_errors.xml"));
                }

                progress.Increment();
            }
        }

        /// <summary>
        /// The file has the layout WriteXmlErrors produces. The root "errors" element holds one
        /// element per row, carrying the row's index and an optional Error attribute, and each
        /// column error is a child element named after its column.
        /// </summary>
        private static void ReadXmlErrors(DataTable table, string fileName)
        {
            if (File.Exists(fileName) == false)
            {
                return;
            }

            var settings = new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true };
            using (var reader = XmlReader.Create(inputUri: fileName, settings: settings))
            {
                // MoveToContent stops on the root element, and each Read in the loop then moves to
                // the next row element until the root's end tag.
                reader.MoveToContent();
                while (reader.Read() && reader.NodeType != XmlNodeType.EndElement)
                {
                    using (var errors = reader.ReadSubtree())
                    {
                        // On a fresh subtree reader, Skip only moves onto the row element, where
                        // the attributes are read.
                        errors.Skip();
                        // A non-numeric index raises FormatException and an out-of-range index
                        // raises IndexOutOfRangeException. LoadFromFile turns both into a
                        // CustomException naming the table.
                        var row = table.Rows[int.Parse(errors.GetAttribute(name: "index"))];
                        row.RowError = errors.GetAttribute(name: "Error");
                        // Column elements are empty, so each Read moves to the next one until the
                        // row's end tag.
                        while (errors.Read() && errors.NodeType != XmlNodeType.EndElement)
                        {
                            row.SetColumnError(columnName: errors.Name, error: errors.GetAttribute(name: "Error"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An errors file exists only while the table has errors.
        /// </summary>
        private static void WriteXmlErrors(DataTable table, string fileName)
        {
            var fileInfo = new FileInfo(fileName: fileName);
            if (table.HasErrors)
            {
                // Output is UTF-8 without a byte order mark.
                var settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false) };
                using (var writer = XmlWriter.Create(outputFileName: fileInfo.FullName, settings: settings))
                {
                    writer.WriteStartDocument(standalone: true);
                    writer.WriteStartElement("errors");
                    var rows = table.Rows;
                    for (var i = 0; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        if (row.HasErrors == false)
                        {
                            continue;
                        }

                        writer.WriteStartElement(table.TableName);
                        // The index is the row's position in the table's Rows collection, which
                        // ReadXmlErrors uses to find the row again.
                        writer.WriteAttributeString(localName: "index", value: i.ToString());
                        var rowError = row.RowError;
                        if (string.IsNullOrEmpty(rowError) == false)
                        {
                            writer.WriteAttributeString(localName: "Error", value: rowError);
                        }

                        foreach (var column in row.GetColumnsInError())
                        {
                            var error = row.GetColumnError(column: column);
                            writer.WriteStartElement(column.ColumnName);
                            writer.WriteAttributeString(localName: "Error", value: error);
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            else if (fileInfo.Exists)
            {
                // A leftover file from an earlier save is deleted, so reloading doesn't bring back
                // errors that have since been cleared.
                fileInfo.Delete();
            }
        }
    }
}
