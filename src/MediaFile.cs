/*
 * Wraps the FFmpeg command-line tools and the Windows shell property system to read, write, check,
 * play and rename media files. Read runs ffprobe and returns its XML. Parse copies that XML into a
 * DataSet of linked rows: a root file row with format, per-type stream, tags and disposition child
 * rows. Verify compares a row of dotted column names against a fresh probe. Metadata is written
 * either through shell properties or by having ffmpeg stream-copy into a sibling .tmp file.
 * Timeouts, transfer rate and the player command come from application settings read once in the
 * static constructor; only the two player settings are refreshed when settings change.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Alledor
{
    internal static class MediaFile
    {
        /// <summary>
        /// Placeholder Verify writes into a column error for whichever side, expected or actual,
        /// has no value.
        /// </summary>
        public const string NONEXISTENT = "EMPTY";

        /// <summary>
        /// Millisecond limits for the task waits; readingTimeout goes straight to Task.WaitAll,
        /// while a writingTimeout of -1 means wait without limit.
        /// </summary>
        private static readonly int readingTimeout;
        private static readonly int writingTimeout;
        /// <summary>
        /// Stored as the settings value times 1000; write limits divide the file size by it, so a
        /// larger rate gives a shorter size-based limit.
        /// </summary>
        private static readonly int transferRate;

        /// <summary>
        /// Player executable; when empty, Play falls back to the shell's default handler and cannot
        /// start at a position.
        /// </summary>
        private static string playbackApp;
        private static string playbackAppArgs;

        /// <summary>
        /// Runs once, on first use of MediaFile; the readonly values stay fixed for the process
        /// lifetime, while the subscription lets later changes to the two player settings take
        /// effect.
        /// </summary>
        static MediaFile()
        {
            readingTimeout = Properties.Settings.Default.readingTimeout;
            writingTimeout = Properties.Settings.Default.writingTimeout;
            transferRate = Properties.Settings.Default.transferRate * 1000;

            playbackApp = Properties.Settings.Default.playbackApp;
            playbackAppArgs = Properties.Settings.Default.playbackAppArgs;

            Properties.Settings.Default.PropertyChanged += ApplyApplicationSettings;
        }

        /// <summary>
        /// Runs ffprobe on one file and returns its format and stream description as XML, with
        /// stderr text in error and trailing whitespace removed. Throws FileNotFoundException when
        /// ffprobe cannot be started, TimeoutException when output does not finish within
        /// readingTimeout, CustomException when stdout is empty, and XmlException from LoadXml when
        /// stdout is not well-formed.
        /// </summary>
        public static XmlDocument Read(string path, out string error)
        {
            // Joined with single spaces into one command line; the path is wrapped in double
            // quotes so spaces in it survive.
            var arguments = new string[]
            {
                    "-v error", // Show only errors.
                    "-hide_banner", // Hide the FFmpeg copyright.
                    "-of xml", // XML output.
                    "-show_format", // Show format data.
                    "-show_streams", // Show stream data.
                    string.Format("-i \"{0}\"", path),
            };

            string stdout = null; // Standard output.

            using (var ffprobe = new Process())
            {
                ffprobe.StartInfo.UseShellExecute = false;
                ffprobe.StartInfo.CreateNoWindow = true;
                ffprobe.StartInfo.RedirectStandardOutput = true;
                ffprobe.StartInfo.RedirectStandardError = true;
                ffprobe.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                ffprobe.StartInfo.StandardErrorEncoding = Encoding.UTF8;
                // Relative path, so the executable is resolved from an ffmpeg folder under the
                // current working directory.
                ffprobe.StartInfo.FileName = Path.Combine("ffmpeg", "ffprobe");
                ffprobe.StartInfo.Arguments = string.Join(" ", arguments);

                try
                {
                    ffprobe.Start();
                }
                catch (Win32Exception e) when (e.ErrorCode == (int)COMErrorCode.E_FAIL)
                {
                    throw new FileNotFoundException(e.Message, ffprobe.StartInfo.FileName);
                }

                // Both pipes are drained at the same time; reading one to the end first could
                // stall if ffprobe filled the other pipe's buffer and blocked.
                Task<string> outputTask = ffprobe.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = ffprobe.StandardError.ReadToEndAsync();

                // On timeout the process is killed before throwing so it does not outlive the
                // using block; Kill is skipped when it has already exited.
                if (!Task.WaitAll(new Task<string>[] { outputTask, errorTask }, readingTimeout))
                {
                    if (!ffprobe.HasExited)
                    {
                        ffprobe.Kill();
                    }

                    throw new TimeoutException(Properties.Resources.timedOut);
                }

                stdout = outputTask.Result;
                error = errorTask.Result.TrimEnd();
            }

            // Checked after error is assigned, because LoadXml cannot parse an empty string.
            if (string.IsNullOrEmpty(stdout))
            {
                throw new CustomException(Properties.Resources.noResponse);
            }

            var document = new XmlDocument();
            document.LoadXml(stdout);
            return document;
        }

        /// <summary>
        /// Copies one ffprobe XML document into the child rows of rootRow, reusing existing rows
        /// and adding missing ones, so the same root row can be parsed again after the file
        /// changes. Reused rows have their errors cleared first, and ReadFromAttribute and
        /// ReadFromTag set to null any previously filled column the new XML no longer supplies.
        /// </summary>
        public static void Parse(this DataRow rootRow, XmlDocument document)
        {
            var tables = rootRow.Table.DataSet.Tables;
            // Foreign key written into each new format and stream row to link it back to this
            // file.
            int id = rootRow.Field<int>("id");

            var formatNodeList = document.GetElementsByTagName("format");

            // Only the first format element is used, and only when it has attributes; otherwise
            // the existing format and format.tags rows are left untouched.
            if (0 < formatNodeList.Count && formatNodeList[0] is XmlNode formatNode && 0 < formatNode.Attributes.Count)
            {
                // Child of the root row.
                var formatRow = rootRow.GetChildRow("format");

                if (formatRow != null)
                {
                    formatRow.ClearAllErrors();
                    ReadFromAttribute(formatRow, formatNode.Attributes);
                }
                else
                {
                    var table = tables["format"];
                    formatRow = table.NewRowEx();
                    formatRow.SetField("file_id", id);
                    ReadFromAttribute(formatRow, formatNode.Attributes);
                    table.AddRow(formatRow);
                }

                // Child of the format row.
                var tagsRow = formatRow.GetChildRow("format.tags");

                if (tagsRow != null)
                {
                    tagsRow.ClearAllErrors();
                    ReadFromTag(tagsRow, formatNode.ChildNodes);
                }
                else
                {
                    var table = tables["format.tags"];
                    tagsRow = table.NewRowEx();

                    // A new tags row is added only when ReadFromTag reports something stored, so a
                    // format element without tag children creates no empty row.
                    if (ReadFromTag(tagsRow, formatNode.ChildNodes))
                    {
                        // The format row is in its table at this point, reused or added above, so
                        // its id serves as the tags row's parent key.
                        int parentId = formatRow.Field<int>("id");
                        tagsRow.SetField("parent_id", parentId);
                        table.AddRow(tagsRow);
                    }
                }
            }

            // Separate counters give each stream its position among streams of its type: for
            // streams video, audio, video the indexes are video 0, audio 0, video 1, and the nth
            // video stream updates the nth existing video row.
            int videoStreamIndex = 0;
            int audioStreamIndex = 0;

            foreach (XmlNode streamNode in document.GetElementsByTagName("stream"))
            {
                string streamName;
                int streamIndex;

                // Each stream element needs a codec_type attribute; types other than video and
                // audio are skipped without advancing either counter.
                switch (streamNode.Attributes["codec_type"].Value)
                {
                    case "video":
                        streamName = "video";
                        streamIndex = videoStreamIndex++;
                        break;
                    case "audio":
                        streamName = "audio";
                        streamIndex = audioStreamIndex++;
                        break;
                    default:
                        continue;
                }

                if (0 < streamNode.Attributes.Count)
                {
                    // Child of the root row.
                    var streamRows = rootRow.GetChildRowsEx(streamName);
                    DataRow streamRow;

                    // When the file now has more streams of this type than rows exist, a new row
                    // is created; surplus rows from an earlier parse are not removed here.
                    if (streamIndex < streamRows.Length)
                    {
                        streamRow = streamRows[streamIndex];
                        streamRow.ClearAllErrors();
                        ReadFromAttribute(streamRow, streamNode.Attributes);
                    }
                    else
                    {
                        var streamTable = tables[streamName];
                        streamRow = streamTable.NewRowEx();
                        streamRow.SetField("file_id", id);
                        ReadFromAttribute(streamRow, streamNode.Attributes);
                        streamTable.AddRow(streamRow);
                    }

                    var streamTags = tables[$"{streamName}.tags"];
                    // Read after the stream row is in its table, because new tags and disposition
                    // rows take it as parent_id.
                    int streamId = streamRow.Field<int>("id");
                    // Child of the stream row.
                    var tagsRow = streamRow.GetChildRow(streamTags.TableName);

                    if (tagsRow != null)
                    {
                        tagsRow.ClearAllErrors();
                        ReadFromTag(tagsRow, streamNode.ChildNodes);
                    }
                    else
                    {
                        tagsRow = streamTags.NewRowEx();

                        if (ReadFromTag(tagsRow, streamNode.ChildNodes))
                        {
                            tagsRow.SetField("parent_id", streamId);
                            streamTags.AddRow(tagsRow);
                        }
                    }

                    // Disposition rows are touched only when the stream has a disposition element;
                    // unlike tags, a new one is added even when that element has no attributes.
                    var streamDispo = tables[$"{streamName}.disposition"];
                    var dispoElem = streamNode["disposition"];

                    if (dispoElem != null)
                    {
                        // Child of the stream row.
                        var dispoRow = streamRow.GetChildRow(streamDispo.TableName);

                        if (dispoRow != null)
                        {
                            dispoRow.ClearAllErrors();
                            ReadFromAttribute(dispoRow, dispoElem.Attributes);
                        }
                        else
                        {
                            dispoRow = streamDispo.NewRowEx();
                            ReadFromAttribute(dispoRow, dispoElem.Attributes);
                            dispoRow.SetField("parent_id", streamId);
                            streamDispo.AddRow(dispoRow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets one column per XML attribute, lower-casing the name and creating the column on
        /// demand through GetColumn, then sets to null every writable column that held a value but
        /// got no attribute this time. Example: a row holding bit_rate from an earlier probe gets
        /// bit_rate set to null when the new element lacks it. Conversion failures become column
        /// errors and do not stop the loop.
        /// </summary>
        private static void ReadFromAttribute(this DataRow row, XmlAttributeCollection attributes)
        {
            var table = row.Table;
            // Writable columns that currently hold a value; each one matched by an attribute is
            // removed, and whatever remains is stale.
            var lefts = new System.Collections.Generic.HashSet<DataColumn>(table.Columns.Count);

            for (int i = 0; i < table.Columns.Count; i++)
            {
                var column = table.Columns[i];

                if (!column.ReadOnly && !row.IsNull(column))
                {
                    lefts.Add(column);
                }
            }

            foreach (XmlAttribute attribute in attributes)
            {
                var column = table.GetColumn(attribute.Name.ToLowerInvariant());
                row.SetText(column, attribute.Value);
                lefts.Remove(column);
            }

            foreach (var left in lefts)
            {
                row.SetData<object>(left, null);
            }
        }

        /// <summary>
        /// Tag counterpart of ReadFromAttribute: only child elements named tag that carry both key
        /// and value are used, storing value under the lower-cased key. Returns true when at least
        /// one tag was stored or a stale column was cleared, which Parse uses to decide whether a
        /// new tags row is added.
        /// </summary>
        private static bool ReadFromTag(this DataRow row, XmlNodeList nodes)
        {
            bool result = false;
            var table = row.Table;
            var lefts = new System.Collections.Generic.HashSet<DataColumn>(table.Columns.Count);

            for (int i = 0; i < table.Columns.Count; i++)
            {
                var column = table.Columns[i];

                if (!column.ReadOnly && !row.IsNull(column))
                {
                    lefts.Add(column);
                }
            }

            foreach (XmlNode node in nodes)
            {
                // Skips other children such as disposition, which Parse handles separately.
                if (node.Name != "tag") continue;
                var keyAttr = node.Attributes["key"];
                var valueAttr = node.Attributes["value"];

                if (keyAttr != null && valueAttr != null)
                {
                    var column = table.GetColumn(keyAttr.Value.ToLowerInvariant());
                    row.SetText(column, valueAttr.Value);
                    lefts.Remove(column);
                    result = true;
                }
            }

            // Clearing stale values counts as a change too, so a reused row whose tags were all
            // removed still reports true.
            if (0 < lefts.Count)
            {
                foreach (var left in lefts)
                {
                    row.SetData<object>(left, null);
                }

                result = true;
            }

            return result;
        }

        /// <summary>
        /// Maps an XML name to a column of table, adding one when none exists. A name that collides
        /// with a unique column is redirected to that name plus an underscore, so an attribute
        /// matching a unique column x is stored in x_. New columns take their type from
        /// Config.TypeMap under the key table.column, default to string, store TimeSpan entries as
        /// double, and are mapped as XML attributes.
        /// </summary>
        private static DataColumn GetColumn(this DataTable table, string columnName)
        {
            var column = table.Columns[columnName];

            // Adds a trailing underscore if the column is a metadata.
            if (column != null && column.Unique)
            {
                columnName += '_';
                column = table.Columns[columnName];
            }

            if (column == null)
            {
                if (!Config.TypeMap.TryGetValue(string.Format("{0}.{1}", table.TableName, columnName), out var type))
                {
                    type = typeof(string);
                }
                else if (type == typeof(TimeSpan))
                {
                    type = typeof(double);
                }

                // If AddColumn reports the name as already taken, the existing column of that name
                // is returned instead.
                try
                {
                    column = table.AddColumn(columnName, type);
                    column.ColumnMapping = MappingType.Attribute;
                }
                catch (DuplicateNameException)
                {
                    column = table.Columns[columnName];
                }
            }

            return column;
        }

        /// <summary>
        /// Converts text to the column's type and writes it only when it differs from the stored
        /// value, so an unchanged value is not rewritten. Empty or whitespace strings become null
        /// and CRLF becomes LF. Other types go through the TypeDescriptor converter; an overflow,
        /// such as 99999999999 for an int column, or a format mismatch becomes a column error and
        /// returns false, keeping the old value. Other conversion exceptions propagate.
        /// </summary>
        private static bool SetText(this DataRow row, DataColumn column, string value)
        {
            var type = column.DataType;

            if (type == typeof(string))
            {
                string result = null;

                if (!string.IsNullOrWhiteSpace(value))
                {
                    result = value.Replace("\r\n", "\n");
                }

                if (!string.Equals(row.GetData<string>(column), result))
                {
                    row.SetData(column, result);
                }
            }
            else
            {
                var converter = TypeDescriptor.GetConverter(type);

                try
                {
                    object result = converter.ConvertFromString(value);

                    if (!object.Equals(row.GetData<object>(column), result))
                    {
                        row.SetData(column, result);
                    }
                }
                catch (Exception e) when (e.InnerException is OverflowException)
                {
                    row.SetColumnErrorEx(column, e.Message);
                    return false;
                }
                catch (Exception e) when ((e.InnerException != null && e.InnerException.HResult == unchecked((int)0x80131537)) || e is FormatException)
                {
                    row.SetColumnErrorEx(column, string.Format(Properties.Resources.typeMismatched, value));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the mapped metadata through Windows shell properties on a worker task, bounded by
        /// a size-scaled limit. Returns false with a message in error for most write failures;
        /// throws IOException for a sharing violation and TimeoutException when the wait expires.
        /// On success error is empty.
        /// </summary>
        public static bool WriteWithShell(string path, long size, Metadata data, out string error)
        {
            try
            {
                // -1 passes through as an unlimited wait; otherwise the limit is the larger of
                // writingTimeout and size / transferRate. Example: writingTimeout 5000 and a
                // transferRate setting of 10 (stored as 10000) give 5000 for a 20,000,000-byte
                // file but 30000 for 300,000,000 bytes.
                int ms = (writingTimeout == -1) ? -1 : Math.Max(writingTimeout, (int)(size / transferRate));

                // Path and metadata travel as one tuple because StartNew takes a single state
                // object.
                if (!Task.Factory.StartNew(WritePropertySafely, Tuple.Create(path, data)).Wait(ms))
                {
                    throw new TimeoutException(Properties.Resources.timedOut);
                }

                error = string.Empty;
            }
            // Checks the inner exception, because this is a thirdparty library and have no access to the filename nor the direction.
            catch (AggregateException e) when (e.InnerException.InnerException == null)
            {
                error = e.InnerException.Message;
                return false;
            }
            // PropertySystemException.ErrorCode seems to always return COR_E_UNAUTHORIZEDACCESS, so checks the inner exception instead.
            catch (AggregateException e) when (e.InnerException is PropertySystemException && (e.InnerException.InnerException.HResult & 0xFFFF) == (int)Win32ErrorCode.ERROR_SHARING_VIOLATION)
            {
                // The original HResult is kept on the IOException so callers can test it the same
                // way.
                throw new IOException(Win32ErrorCode.ERROR_SHARING_VIOLATION.ToString(), e.InnerException.InnerException.HResult);
            }
            catch (AggregateException e)
            {
                error = e.InnerException.InnerException.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Task body for WriteWithShell. Only keys found in Config.ShellkeyMap are written, and
        /// other keys are skipped without notice. The using blocks dispose the writer, the property
        /// store and the shell file in that order, even if a write throws.
        /// </summary>
        private static void WritePropertySafely(object obj)
        {
            var tuple = (Tuple<string, Metadata>)obj;

            using (var file = ShellFile.FromFilePath(tuple.Item1))
            using (var props = file.Properties)
            using (var w = props.GetPropertyWriter())
            {
                foreach (var pair in tuple.Item2)
                {
                    string key = pair.Key;
                    string value = pair.Value;

                    if (Config.ShellkeyMap.TryGetValue(key, out var shellKey))
                    {
                        w.WriteProperty(shellKey, value);
                    }
                }
            }
        }

        /// <summary>
        /// Has ffmpeg copy every stream of path unchanged into path + ".tmp" while applying
        /// data.Opts, returning that path in outPath and ffmpeg's trimmed stderr in error. The
        /// method neither checks the exit code nor moves or deletes either file; the caller must
        /// inspect error and deal with the temporary file. Throws FileNotFoundException when ffmpeg
        /// cannot be started, and TimeoutException after killing it when the size-based limit
        /// expires.
        /// </summary>
        public static void WriteWithFFmpeg(string path, long size, string format, Metadata data, out string outPath, out string error)
        {
            outPath = path + ".tmp";

            // -f is needed because the .tmp extension gives ffmpeg no container to infer; format
            // is inserted unquoted, so it must be a single token.
            var arguments = new string[]
            {
                    "-v error", // Show only errors such that the progress indicators are not displayed.
                    "-hide_banner", // Hide the FFmpeg copyright.
                    string.Format("-i \"{0}\"", path), // Set the input file.
                    data.Opts, // Transfer metadata.
                    "-map 0", // Include all streams.
                    "-c copy", // Perform a streamcopy.
                    "-y", // Overwrite already existing files without asking.
                    string.Format("-f {0}", format), // Set the format explicitly.
                    string.Format("\"{0}\"", outPath) // Set the output file.
            };

            using (var ffmpeg = new Process())
            {
                ffmpeg.StartInfo.UseShellExecute = false;
                ffmpeg.StartInfo.CreateNoWindow = true;
                ffmpeg.StartInfo.RedirectStandardError = true;
                ffmpeg.StartInfo.StandardErrorEncoding = Encoding.UTF8;
                ffmpeg.StartInfo.FileName = Path.Combine("ffmpeg", "ffmpeg");
                ffmpeg.StartInfo.Arguments = string.Join(" ", arguments);

                try
                {
                    ffmpeg.Start();
                }
                catch (Win32Exception e) when (e.ErrorCode == (int)COMErrorCode.E_FAIL)
                {
                    throw new FileNotFoundException(e.Message, ffmpeg.StartInfo.FileName);
                }

                // Only stderr is redirected, so reading it to the end also waits for ffmpeg to
                // close it.
                var task = ffmpeg.StandardError.ReadToEndAsync();
                // Same size-scaled limit as WriteWithShell.
                int ms = (writingTimeout == -1) ? -1 : Math.Max(writingTimeout, (int)(size / transferRate));

                if (!task.Wait(ms))
                {
                    if (!ffmpeg.HasExited)
                    {
                        ffmpeg.Kill();
                    }

                    throw new TimeoutException(Properties.Resources.timedOut);
                }

                error = task.Result.TrimEnd();
            }
        }

        /// <summary>
        /// Checks a row of expected metadata against a fresh ffprobe document, setting one column
        /// error per mismatch, and returns true only when none remains. Returns false without
        /// setting errors when the document has no format or no stream element. Comparison is by
        /// text with null and empty treated alike; values parsing to the same double also match,
        /// such as "1" and "1.0".
        /// </summary>
        public static bool Verify(this DataRow row, XmlDocument document)
        {
            // Clears errors from an earlier check so HasErrors reflects only this run.
            row.ClearErrors();
            var formatNodeList = document.GetElementsByTagName("format");
            var streamNodeList = document.GetElementsByTagName("stream");

            if (formatNodeList.Count == 0 || streamNodeList.Count == 0)
            {
                return false;
            }

            var formatNode = formatNodeList[0];
            // Streams are grouped by codec_type in document order, so index n in a column name
            // means the nth stream of that type, the same numbering Parse uses.
            var videoNodes = new System.Collections.Generic.List<XmlNode>(streamNodeList.Count);
            var audioNodes = new System.Collections.Generic.List<XmlNode>(streamNodeList.Count);

            foreach (XmlNode node in streamNodeList)
            {
                switch (node.Attributes["codec_type"].Value)
                {
                    case "video":
                        videoNodes.Add(node);
                        break;
                    case "audio":
                        audioNodes.Add(node);
                        break;
                }
            }

            foreach (DataColumn column in row.Table.Columns)
            {
                // Read-only and unique columns are not compared; GetColumn never stores metadata
                // in a unique column.
                if (column.ReadOnly || column.Unique) continue;
                string columnName = column.ColumnName;

                // Ignores the following columns due to following reasons;
                //  - filename; M4V uses abnormally amount of bytes for UTF-8 encoding (#26, #101).
                //  - format.tags.encoder; Tagged by the transcoder.
                //  - format.tags.creation_time; Tagged by the MKV2MP4 Converter (#69, #117).
                if (columnName == "filename" || columnName == "format.tags.encoder" || columnName == "format.tags.creation_time" || columnName.EndsWith("tags.duration", StringComparison.Ordinal))
                {
                    continue;
                }

                string left = row.IsNull(column) ? null : row[column].ToString();
                string right = GetValue(columnName, formatNode, videoNodes, audioNodes);

                if (string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.Ordinal))
                {
                    continue;
                }

                // Checks whether the value has changed due to the normalization.
                if (double.TryParse(left, out var leftVal) && double.TryParse(right, out var rightVal) && leftVal == rightVal)
                {
                    continue;
                }

                // "-metadata track=0" is automatically added by FFmpeg.
                if (columnName == "format.tags.track" && leftVal == 0)
                {
                    continue;
                }

                // The row's value is shown as expected and the probe's as actual, each quoted, or
                // NONEXISTENT when null.
                row.SetColumnError(column, string.Format(Properties.Resources.expectedAndActual, left == null ? NONEXISTENT : $"\"{left}\"", right == null ? NONEXISTENT : $"\"{right}\""));
            }

            return !row.HasErrors;
        }

        /// <summary>
        /// Finds a column's value in the probe XML from its dotted name: three segments address a
        /// format tag, such as format.tags.title, and four a stream tag, such as
        /// video.1.tags.language for the second video stream. The middle tags segment is not
        /// checked. Returns null for other shapes, an unknown stream type, an index past the stream
        /// count, or a missing tag or value attribute.
        /// </summary>
        private static string GetValue(string columnName, XmlNode formatNode, System.Collections.Generic.IReadOnlyList<XmlNode> videoNodes, System.Collections.Generic.IReadOnlyList<XmlNode> audioNodes)
        {
            var split = columnName.Split('.');
            XmlNode node;

            if (split.Length == 3)
            {
                node = formatNode;
            }
            else if (split.Length == 4)
            {
                System.Collections.Generic.IReadOnlyList<XmlNode> streamNodes = null;

                switch (split[0])
                {
                    case "video":
                        streamNodes = videoNodes;
                        break;
                    case "audio":
                        streamNodes = audioNodes;
                        break;
                }

                // The second segment must be an unsigned number or uint.Parse throws; this runs
                // before streamNodes is tested for null.
                uint index = uint.Parse(split[1]);

                if (streamNodes != null && index < streamNodes.Count)
                {
                    node = streamNodes[(int)index];
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            string key = split[split.Length - 1];
            // Keys match only in all-lowercase or all-uppercase form: title matches title or TITLE
            // but not Title.
            string lowerKey = key.ToLowerInvariant();
            string upperKey = key.ToUpperInvariant();
            XmlNode tagNode = null;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name != "tag") continue;
                var keyAttr = child.Attributes["key"];

                if (keyAttr != null && (keyAttr.Value == lowerKey || keyAttr.Value == upperKey))
                {
                    tagNode = child;
                    break;
                }
            }

            if (tagNode != null)
            {
                var valueAttr = tagNode.Attributes["value"];

                if (valueAttr != null)
                {
                    // CRLF becomes LF as in SetText, so stored and probed text compare equal.
                    return valueAttr.Value.Replace("\r\n", "\n");
                }
            }

            return null;
        }

        /// <summary>
        /// The result can be ignored: at position 0 the other overload either starts a process or
        /// throws.
        /// </summary>
        public static void Play(string path)
        {
            Play(path, 0d);
        }

        /// <summary>
        /// Starts playback of an existing file, returning false only when a non-zero position is
        /// requested and no player is configured, because the shell fallback has no way to pass a
        /// position. Throws FileNotFoundException naming only the file's name when it is missing.
        /// </summary>
        public static bool Play(string path, double position)
        {
            var file = new FileInfo(path);

            if (!file.Exists)
            {
                throw new FileNotFoundException(string.Format(Properties.Resources.notFound, file.Name));
            }

            ProcessStartInfo psi;

            if (!string.IsNullOrEmpty(playbackApp))
            {
                // At position 0 the template is ignored and only the quoted path is passed;
                // otherwise the template is filled in, with position formatted in the current
                // culture.
                psi = new ProcessStartInfo(playbackApp)
                {
                    UseShellExecute = false,
                    Arguments = (position == 0)
                        ? $"\"{file.FullName}\""
                        : playbackAppArgs.Replace("<file>", file.FullName).Replace("<time>", position.ToString()),
                };
            }
            else if (position == 0)
            {
                psi = NativeMethods.ShellOpen(file.FullName);
            }
            else
            {
                return false;
            }

            // Disposing the Process only releases its handle; the player keeps running.
            // Process.Start can return null when no new process is started, which using accepts.
            using (Process.Start(psi))
            {
            }

            return true;
        }

        /// <summary>
        /// Renames a file within its directory, keeping its extension; filename excludes the
        /// extension, so renaming movie.mp4 to clip gives clip.mp4 in the same folder. Returns
        /// false with a message for an invalid character, an existing target or the listed move
        /// failures; other exceptions propagate. On success error is null and MoveTo has updated
        /// file to the new path.
        /// </summary>
        public static bool Rename(FileInfo file, string filename, out string error)
        {
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                if (filename.IndexOf(invalidChar) != -1)
                {
                    error = string.Format(Properties.Resources.followingCharacterIsNotValid, invalidChar);
                    return false;
                }
            }

            string newPath = Path.Combine(file.DirectoryName, filename + file.Extension);

            // Checked before moving so a name clash gets its own message.
            if (File.Exists(newPath))
            {
                error = string.Format(Properties.Resources.fileWithTheSameName, filename);
                return false;
            }

            try
            {
                file.MoveTo(newPath);
            }
            catch (IOException e) when (e is FileNotFoundException || e is PathTooLongException || (e.HResult & 0xFFFF) == (int)Win32ErrorCode.ERROR_SHARING_VIOLATION)
            {
                error = e.Message;
                return false;
            }
            catch (SystemException e) when (e is ArgumentException || e is NotSupportedException || e is UnauthorizedAccessException)
            {
                error = e.Message;
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Lists presentation times of intra frames by running ffprobe with -skip_frame nointra,
        /// returning stdout split into lines such as pkt_pts_time=&lt;seconds&gt;. Uses a fixed
        /// 100000 ms wait instead of readingTimeout and throws TimeoutException without a message
        /// when it expires; error receives stderr untrimmed.
        /// </summary>
        public static string[] GetIFramePtsTime(string path, out string error)
        {
            var arguments = new string[]
            {
                    "-v error", // Show only the equal level or the higher level of the specified message.
                    "-hide_banner", // Hide the FFmpeg copyright.
                    "-of default=noprint_wrappers=1:nokey=0", // Output format I want.
                    "-show_frames", // Show information about each frame.
                    "-show_entries frame=pkt_pts_time", // Show only timestamps.
                    "-skip_frame nointra", // Show only I-Frame. This also makes reading faster.
                    string.Format("-i \"{0}\"", path),
            };

            string stdout = null; // Standard output.

            using (var ffprobe = new Process())
            {
                ffprobe.StartInfo.UseShellExecute = false;
                ffprobe.StartInfo.CreateNoWindow = true;
                ffprobe.StartInfo.RedirectStandardOutput = true;
                ffprobe.StartInfo.RedirectStandardError = true;
                ffprobe.StartInfo.FileName = Path.Combine("ffmpeg", "ffprobe");
                ffprobe.StartInfo.Arguments = string.Join(" ", arguments);

                try
                {
                    ffprobe.Start();
                }
                catch (Win32Exception e) when (e.ErrorCode == (int)COMErrorCode.E_FAIL)
                {
                    throw new FileNotFoundException(e.Message, ffprobe.StartInfo.FileName);
                }

                Task<string> outputTask = ffprobe.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = ffprobe.StandardError.ReadToEndAsync();

                if (!Task.WaitAll(new Task<string>[] { outputTask, errorTask }, 100000))
                {
                    if (!ffprobe.HasExited)
                    {
                        ffprobe.Kill();
                    }

                    throw new TimeoutException();
                }

                stdout = outputTask.Result;
                error = errorTask.Result;
            }

            // Only CRLF separates entries; output ending in a line break leaves an empty last
            // element, and empty output yields a single empty element.
            return stdout.Split(new string[] { "\r\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Settings handler registered in the static constructor; only the two player settings are
        /// copied, and other property names are ignored.
        /// </summary>
        private static void ApplyApplicationSettings(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "playbackApp":
                    playbackApp = Properties.Settings.Default.playbackApp;
                    break;
                case "playbackAppArgs":
                    playbackAppArgs = Properties.Settings.Default.playbackAppArgs;
                    break;
            }
        }
    }
}
