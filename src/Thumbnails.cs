/*
 * Builds, caches and draws strips of preview frames for a media file, storing them as numbered
 * JPEGs in a per-file folder named by the row's file_id under a "thumb" folder. Read fills that
 * folder through a native reader, or through one ffmpeg run per frame when that reader can't
 * handle the file or the traditional method is chosen. Each frame carries its time position in an
 * image-description tag. GetThumbnails reads a finished folder on a background task and caches the
 * result in the row's "images" column. CreateImages and CreateImage then draw from it. Frame count
 * and width follow live setting changes through a static event handler.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Threading.Interlocked;

namespace Alledor
{
    class Thumbnails
    {
        /// <summary>
        /// Tag id under which each saved frame keeps its position in seconds, written by
        /// SetProperty and read by GetProperty.
        /// </summary>
        const int PROPERTY_TAG_IMAGE_DESCRIPTION = 270;
        const int READER_UNSUPPORTED = -1072875836;
        const int READER_CANNOT_EXTRACT = -1072875794;
        /// <summary>
        /// These three values are read once, when the type initializes, so later setting changes
        /// don't reach them, unlike count, width and traditionalMethod below.
        /// </summary>
        static readonly int readingTimeout = Properties.Settings.Default.thumbReadingTimeout;
        static readonly double frameAspect = Properties.Settings.Default.aspectRatio;
        static readonly string thumbDirectory = Path.Combine(Environment.CurrentDirectory, "thumb");
        static int count = Properties.Settings.Default.thumbCount;
        static int width = Properties.Settings.Default.thumbWidth;
        static bool traditionalMethod = Properties.Settings.Default.thumbTraditional;
        /// <summary>
        /// Full path of the frame folder, left null when no frame was found, which is what IsEmpty
        /// tests.
        /// </summary>
        readonly string directory;
        /// <summary>
        /// Width divided by height of the first frame found, used to size placeholders and fit
        /// frames into cells.
        /// </summary>
        readonly double imageAspect;

        public static Thumbnails Empty => new Thumbnails();
        public static double FrameAspect => frameAspect;
        public static DirectoryInfo ThumbDirectoryInfo => new DirectoryInfo(thumbDirectory);
        public bool IsEmpty => directory == null;

        /// <summary>
        /// Subscribes once per process, so count, width and traditionalMethod track the settings
        /// for every later call.
        /// </summary>
        static Thumbnails()
        {
            Properties.Settings.Default.PropertyChanged += ApplyApplicationSettings;
        }

        private Thumbnails()
        {
        }

        /// <summary>
        /// Scans indices from 0 up to the current count and stops at the first existing frame,
        /// taking its aspect from the image header without validating pixel data; if none exists,
        /// directory stays null and the object is empty.
        /// </summary>
        private Thumbnails(DirectoryInfo directory)
        {
            if (directory.Exists)
            {
                // Copying count into i keeps the bound fixed if a setting change swaps count
                // during the loop.
                for (int i = count, index = 0; index < i; ++index)
                {
                    string path = Path.Combine(directory.FullName, $"{index}.jpg");
                    if (File.Exists(path))
                    {
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                        using (Image image = Image.FromStream(stream, false, false))
                        {
                            imageAspect = (double)image.Width / image.Height;
                            this.directory = directory.FullName;
                            break;
                        }
                    }
                }
            }
        }

        /// <exception cref="ObjectDisposedException"/>
        public static Thumbnails GetThumbnails(DataRow thumbnailsRow, Control owner)
        {
            // Returns the cached value, or null while a load has not yet stored one; callers are
            // expected to ask again later.
            var value = thumbnailsRow.GetDataEx<Thumbnails>("images");
            if (value == null)
            {
                // Loading runs on the thread pool, and only a faulted task reaches the error
                // display, with owner passed as its state.
                var task = new Task(Load, thumbnailsRow);
                task.ContinueWith(CustomException.ShowException, owner, TaskContinuationOptions.OnlyOnFaulted);
                task.Start();
            }
            return value;
        }

        private static void Load(object obj)
        {
            DataRow row = (DataRow)obj;
            try
            {
                int rootId = row.GetDataEx<int>("file_id");
                var thumbnails = new Thumbnails(new DirectoryInfo(Path.Combine(thumbDirectory, rootId.ToString())));
                DataColumn column = row.Table.Columns["images"];
                // Another load may have filled the column meanwhile, so the first stored value is
                // kept.
                if (row.IsNull(column))
                {
                    row.SetData(column, thumbnails);
                    row.AcceptChangesEx();
                }
            }
            catch (RowNotInTableException)
            {
            }
            catch (DeletedRowInaccessibleException)
            {
            }
            catch (TimeoutException)
            {
            }
        }

        /// <exception cref="ArgumentException"/>
        /// <exception cref="FileNotFoundException"/>
        public static Thumbnails Read(string path, int rootId, double duration, out string error)
        {
            // Settings are copied once so every frame of this read uses the same count and width.
            int count = Thumbnails.count;
            int imageWidth = width;
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(thumbDirectory, rootId.ToString()));
            if (directory.Exists)
            {
                // Old frames are removed first so frames from an earlier read can't mix with the
                // new set.
                directory.Delete(true);
            }

            // Choosing the traditional method is handled like an unsupported file, which sends the
            // read straight to ffmpeg.
            int hResult = traditionalMethod
                ? READER_UNSUPPORTED
                : NativeMethods.ThumbnailReader_Read(path, duration, count, imageWidth, readingTimeout, directory.FullName);

            if (READER_UNSUPPORTED == hResult ||
                READER_CANNOT_EXTRACT == hResult)
            {
                error = ReadWithFFmpeg(path, duration, count, imageWidth, directory);
            }
            else
            {
                // Any other nonzero result becomes the message of the matching HRESULT exception,
                // and no fallback is tried.
                error = 0 == hResult
                    ? string.Empty
                    : Marshal.GetExceptionForHR(hResult).Message;
            }
            
            // DirectoryInfo caches Exists, so it is refreshed before the constructor checks
            // whether the folder now exists.
            directory.Refresh();
            return new Thumbnails(directory);
        }

        private static string ReadWithFFmpeg(string path, double duration, int count, int imageWidth, DirectoryInfo directory)
        {
            // Each run decodes one frame scaled to imageWidth with height derived from the aspect
            // (the -2 keeps it even), drops audio and writes the image to standard output.
            string arguments = string.Join(" ",
                "-v error",
                "-hide_banner",
                $"-i \"{path}\"",
                $"-vf scale={imageWidth}:-2",
                "-vframes 1",
                "-an",
                "-vsync passthrough",
                "-f image2pipe",
                "-");

            var builder = new StringBuilder();
            // The folder is created only once the first frame arrives, so a read that yields
            // nothing leaves no folder.
            bool created = false;
            using (var process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.StandardErrorEncoding = Encoding.UTF8;
                process.StartInfo.FileName = Path.Combine("ffmpeg", "ffmpeg");

                // Positions are spread evenly from the start; duration 100 and count 10 give 0,
                // 10, 20 … 90 seconds, never the very end.
                double interval = duration / count;
                for (int i = 0; i < count; ++i)
                {
                    double position = i * interval;
                    // -ss placed before -i seeks the input. The seek uses the position to the
                    // millisecond, while the tag stores the unrounded value.
                    process.StartInfo.Arguments = $"-ss {position.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} {arguments}";

                    try
                    {
                        // The same Process object is started again for every frame with new
                        // arguments.
                        process.Start();
                    }
                    catch (Win32Exception ex) when (ex.ErrorCode == (int)COMErrorCode.E_FAIL)
                    {
                        throw new FileNotFoundException(ex.Message, process.StartInfo.FileName);
                    }

                    using (var stream = new MemoryStream())
                    {
                        // Standard output and error are drained at the same time so neither pipe
                        // fills up and stalls the process.
                        Task outputTask = process.StandardOutput.BaseStream.CopyToAsync(stream);
                        Task<string> errorTask = process.StandardError.ReadToEndAsync();
                        if (!Task.WaitAll(new Task[] { outputTask, errorTask }, readingTimeout))
                        {
                            // A timeout records a message and abandons the remaining frames; the
                            // process still running is handled after the loop.
                            builder.AppendLine(Properties.Resources.timedOut);
                            break;
                        }

                        string value = errorTask.Result;
                        if (!string.IsNullOrEmpty(value))
                        {
                            builder.AppendLine(value);
                        }
                        // No image data ends the loop, so frames after the first failure are not
                        // attempted.
                        if (0 == stream.Length)
                        {
                            break;
                        }

                        if (!created)
                        {
                            created = true;
                            directory.Create();
                        }
                        using (Image image = new Bitmap(stream))
                        {
                            // All metadata from the decoded frame is removed so the saved JPEG
                            // carries only the position tag.
                            foreach (int id in image.PropertyIdList)
                            {
                                image.RemovePropertyItem(id);
                            }
                            SetProperty(image, position);

                            string framePath = Path.Combine(directory.FullName, $"{i}.jpg");
                            image.Save(framePath, ImageFormat.Jpeg);
                            continue;
                        }
                    }
                }
                // Reached after a timeout break or after the last run; only a process still
                // running is killed. One that ends between the check and Kill makes Kill throw.
                if (!process.HasExited)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (SystemException ex) when (ex is Win32Exception || ex is InvalidOperationException)
                    {
                    }
                }
            }
            // TrimEnd drops the final line break, so a run with no messages returns an empty
            // string.
            return builder.ToString().TrimEnd();
        }

        public static void Delete(DataRow thumbnailsRow)
        {
            int rootId = thumbnailsRow.GetDataEx<int>("file_id");
            // The folder goes first: removing the row makes the list read the frames again, and
            // that read must not meet this deletion in the same folder.
            DeleteDirectory(rootId);
            thumbnailsRow.Table.RemoveRow(thumbnailsRow);
        }

        private static void DeleteDirectory(int rootId)
        {
            var directory = new DirectoryInfo(Path.Combine(thumbDirectory, rootId.ToString()));
            if (directory.Exists)
            {
                directory.Delete(true);
            }
        }

        public static void DeleteAllDirectory()
        {
            DirectoryInfo directory = ThumbDirectoryInfo;
            if (directory.Exists)
            {
                directory.Delete(true);
            }
        }

        public Bitmap CreateImages(Size size, int count, Color backColor)
        {
            // The requested count is capped at the configured count, and frames are then sampled
            // evenly from the stored set.
            int length = Thumbnails.count;
            if (length < count)
            {
                count = length;
            }

            // Each frame gets an equal share of the width; 400 pixels and 4 frames give 100-pixel
            // cells.
            Size imageSize = new Size(size.Width / count, size.Height);
            Rectangle rectangle = GetImageBounds(imageSize);

            var image = new Bitmap(size.Width, size.Height);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                // A fully transparent backColor skips the fill and leaves the bitmap transparent.
                if (0 != backColor.A)
                {
                    using (Brush brush = new SolidBrush(backColor))
                    {
                        graphics.FillRectangle(brush, 0, 0, size.Width, size.Height);
                    }
                }

                // With 10 stored frames and count 4, step is 2.5, and i of 0, 2.5, 5, 7.5 gives
                // indices 0, 2, 5, 8 (Math.Round takes 2.5 to the even 2); at i 10 the loop ends.
                double step = (double)length / count;
                for (double i = 0; ; i += step)
                {
                    int index = (int)Math.Round(i);
                    if (index >= length)
                    {
                        break;
                    }

                    // Missing frames are drawn as placeholders, so gaps keep their place in the
                    // strip.
                    using (Image thumbnail = CreateImage(index))
                    {
                        graphics.DrawImage(thumbnail, rectangle);
                    }
                    rectangle.X += imageSize.Width;
                }
            }
            return image;
        }

        public Image CreateImage(int index)
        {
            // An existing frame is opened from file; the returned image is owned by the caller,
            // which must dispose it.
            string path = Path.Combine(directory, $"{index}.jpg");
            if (File.Exists(path))
            {
                return Image.FromFile(path);
            }

            int width = Thumbnails.width;
            // The placeholder takes the configured width and the stored aspect; 160 wide at aspect
            // 1.6 gives 100 high, with a gray one-pixel outline.
            int height = (int)(width / imageAspect);
            Image image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Pen pen = new Pen(Color.Gray, 0))
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.FillRectangle(SystemBrushes.Window, 0, 0, width, height);
                graphics.DrawRectangle(pen, 0, 0, width - 1, height - 1);
            }
            return image;
        }

        /// <summary>
        /// Fits the frame's aspect into space, centred along the spare axis, with a one-pixel
        /// margin on each side.
        /// </summary>
        public Rectangle GetImageBounds(Size space)
        {
            Rectangle bounds;
            // With aspect 1.5 and space 100 by 80, this width is 120, too wide, so the height case
            // gives 66 and bounds of (1, 8, 98, 64).
            int width = (int)(space.Height * imageAspect);
            if (width < space.Width)
            {
                bounds = new Rectangle(1 + (space.Width - width) / 2, 1, width - 2, space.Height - 2);
            }
            else
            {
                int height = (int)(space.Width / imageAspect);
                bounds = new Rectangle(1, 1 + (space.Height - height) / 2, space.Width - 2, height - 2);
            }
            return bounds;
        }

        public double GetPosition(int index)
        {
            string path = Path.Combine(directory, $"{index}.jpg");
            if (File.Exists(path))
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image image = Image.FromStream(stream, false, false))
                {
                    return GetProperty(image);
                }
            }
            // NaN means either no frame file or no readable position tag.
            return double.NaN;
        }

        public static double GetProperty(Image image)
        {
            int i = Array.IndexOf(image.PropertyIdList, PROPERTY_TAG_IMAGE_DESCRIPTION);
            if (-1 != i)
            {
                PropertyItem item = image.PropertyItems[i];
                string value = Encoding.ASCII.GetString(item.Value);
                // The last character, the terminating NUL written by SetProperty, is cut before
                // parsing; an empty value gives NaN.
                if (0 < value.Length && double.TryParse(value.Remove(value.Length - 1, 1), out double position))
                {
                    return position;
                }
            }
            return double.NaN;
        }

        private static void SetProperty(Image image, double value)
        {
            // The value is written with the current culture, the same culture double.TryParse uses
            // when reading it back, and ends with NUL as the tag format expects.
            byte[] buffer = Encoding.ASCII.GetBytes($"{value}\0");
            // PropertyItem has no public constructor, so its non-public parameterless one is
            // invoked through reflection.
            PropertyItem item = (PropertyItem)typeof(PropertyItem)
                .GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                .Invoke(null);
            item.Id = PROPERTY_TAG_IMAGE_DESCRIPTION;
            // Type 2 is the ASCII string type of image tags; Len counts the terminator too.
            item.Type = 2;
            item.Value = buffer;
            item.Len = buffer.Length;
            image.SetPropertyItem(item);
        }

        private static void ApplyApplicationSettings(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "thumbCount":
                    // Exchange publishes the new value atomically to background readers.
                    Exchange(ref count, Properties.Settings.Default.thumbCount);
                    break;
                case "thumbWidth":
                    Exchange(ref width, Properties.Settings.Default.thumbWidth);
                    break;
                case "thumbTraditional":
                    traditionalMethod = Properties.Settings.Default.thumbTraditional;
                    break;
            }
        }
    }
}
