/*
 * Base for project components backed by an image file. It loads a thumbnail on a BackgroundWorker,
 * watches the file's folder so it can reload when the file changes or is renamed, and publishes
 * loading state through change notifications. BeginLoad starts a worker whose DoWork decodes the
 * file and encodes a PNG thumbnail into bytes; RunWorkerCompleted turns those bytes into an
 * ImageSource and sets Thumbnail, IsLoaded, IsLoading and LoadException. Watcher events arrive on
 * other threads and are posted back through an AsyncOperation created on the constructing thread.
 * A file name read from XML stays as text until a parent project with a project file is set, and
 * is then resolved against that file's folder.
 */
using System;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Media;
using System.Xml;
using System.Drawing.Imaging;

namespace Bellarix.WaterMarker.ProjectComponents
{
    public abstract class ThumbnailedProjectComponent : ProjectComponent
    {
        private FileSystemWatcher fsWatcher;
        /// <summary>
        /// Captures the synchronization context of the thread that builds the component; watcher
        /// callbacks post through it, so reloads start on that thread.
        /// </summary>
        private AsyncOperation asyncOperation;
        /// <summary>
        /// The current worker: each BeginLoad replaces it and completion clears it, so AbortLoad
        /// does nothing between loads.
        /// </summary>
        private BackgroundWorker loadWorker;

        protected ThumbnailedProjectComponent()
            : base()
        {
            this.asyncOperation = AsyncOperationManager.CreateOperation(null);
        }        

        public ThumbnailedProjectComponent(string fileName)
            : this()
        {
            this.FileInfo = new FileInfo(fileName);
        }

        /// <summary>
        /// Unhooks and disposes any earlier watcher, then watches the file's whole folder. With no
        /// filter set, each handler compares the event's path to this file. A file that does not
        /// exist at this moment gets no watcher.
        /// </summary>
        private void CreateFileSystemWatcher()
        {
            if (fsWatcher != null)
            {
                fsWatcher.Changed -= fileSystemWatcher_Changed;
                fsWatcher.Deleted -= fileSystemWatcher_Deleted;
                fsWatcher.Renamed -= fsWatcher_Renamed;
                fsWatcher.Dispose();
                fsWatcher = null;
            }
            if (fileInfo != null && fileInfo.Exists)
            {
                fsWatcher = new FileSystemWatcher(Path.GetDirectoryName(this.FileInfo.FullName));

                // Add event handlers.
                fsWatcher.Changed += new FileSystemEventHandler(fileSystemWatcher_Changed);
                fsWatcher.Deleted += new FileSystemEventHandler(fileSystemWatcher_Deleted);
                fsWatcher.Renamed += new RenamedEventHandler(fsWatcher_Renamed);
                // Begin watching.
                fsWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// A rename of this file is followed: OnFileRenamed assigns the new FileInfo, which
        /// rebuilds the watcher, and reloads.
        /// </summary>
        private void fsWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (e.OldFullPath == fileInfo.FullName)
            {
                asyncOperation.Post(
                    (data) => OnFileRenamed((string)data),
                    e.FullPath);
            }
        }

        private void OnFileRenamed(string newFileName)
        {
            FileInfo = new FileInfo(newFileName);
            BeginLoad();
        }


        private void fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (e.FullPath == fileInfo.FullName)
            {
                asyncOperation.Post(
                    (data) => OnFileDeleted(),
                    null);
            }
        }

        /// <summary>
        /// Hook for subclasses; the base keeps the old FileInfo and thumbnail.
        /// </summary>
        protected virtual void OnFileDeleted()
        {
        }


        /// <summary>
        /// Each Changed event for the file posts a reload; a save can raise several, and each new
        /// load replaces the one before it.
        /// </summary>
        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.FullPath == fileInfo.FullName)
            {
                asyncOperation.Post(
                    (data) => this.OnFileChanged(),
                    null);
            }
        }

        protected void OnFileChanged()
        {
            this.BeginLoad();
        }

        public event EventHandler Loaded;

        protected virtual void OnLoaded(EventArgs e)
        {
            if (Loaded != null)
            {
                Loaded(this, e);
            }
        }

        /// <summary>
        /// Does nothing until a file is known. Each call creates a new worker and overwrites the
        /// field; an earlier worker keeps running, but its completion is ignored.
        /// RunWorkerCompleted runs on the synchronization context that is current when
        /// RunWorkerAsync is called.
        /// </summary>
        public void BeginLoad()
        {
            if (fileInfo == null) { return; }
            IsLoading = true;
            loadWorker = new BackgroundWorker();
            loadWorker.DoWork += new DoWorkEventHandler(loadWorker_DoWork);
            loadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(loadWorker_RunWorkerCompleted);
            loadWorker.WorkerSupportsCancellation = true;
            loadWorker.RunWorkerAsync();
        }

        void loadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker that a newer load has replaced reports nothing; the newer one does.
            if (sender != loadWorker)
            {
                return;
            }
            // A cancelled run resets to the not-loaded state, so a later BeginLoad starts cleanly,
            // and raises Aborted instead of Loaded. e.Result is not read here because it throws
            // for a cancelled run.
            if (e.Cancelled)
            {
                this.Thumbnail = null;
                this.IsLoaded = false;
                this.IsLoading = false;
                this.LoadException = null;
                OnAborted(EventArgs.Empty);
            }
            else
            {
                ImageLoadingCompletedEventArgs result = e.Result as ImageLoadingCompletedEventArgs;
                // A failed load still counts as loaded: IsLoaded becomes true and LoadException is
                // set, and with it IsFailed.
                if (result.Exception != null)
                {
                    this.Thumbnail = null;
                    this.IsLoaded = true;
                    this.IsLoading = false;
                    this.LoadException = result.Exception;
                }
                else
                {
                    // ImageSourceConverter decodes the PNG byte array into a WPF image source.
                    ImageSourceConverter converter = new ImageSourceConverter();
                    this.Thumbnail = converter.ConvertFrom(result.Thumbnail) as ImageSource;
                    this.IsLoaded = true;
                    this.IsLoading = false;
                    this.LoadException = null;
                }
                // Loaded is raised for both success and failure; listeners tell them apart by
                // LoadException.
                this.OnLoaded(EventArgs.Empty);
            }
            loadWorker = null;
        }

        private void OnAborted(EventArgs e)
        {
            if (Aborted != null)
            {
                Aborted(this, e);
            }            
        }

        public event EventHandler Aborted;

        protected abstract int DefaultThumbnailSize { get; }

        /// <summary>
        /// Runs on a pool thread. Cancellation is checked before the thumbnail is made, between
        /// copy chunks and at the end. e.Cancel takes the final check, so a cancelled run's result
        /// is discarded whatever path it took.
        /// </summary>
        void loadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            Thread.Sleep(100);
            ImageLoadingCompletedEventArgs result = null;
            try
            {
                using (Stream imageStream = new FileStream(FileInfo.FullName, FileMode.Open, FileAccess.Read))
                {
                    MemoryStream thumbnailStream = null;
                    Image image = Image.FromStream(imageStream);
                    var bitmap = image as Bitmap;
                    Image thumbnail = null;
                    if (bitmap != null && !worker.CancellationPending)
                    {
                        this.imageSize = new Size(bitmap.Width, bitmap.Height);
                        // The thumbnail fits a DefaultThumbnailSize square with its aspect kept.
                        // With a size of 100, a 400 x 300 image gives a ratio of 1.33 and 100 x
                        // 75; a 300 x 400 image gives 0.75 and 75 x 100. A square image keeps both
                        // sides.
                        double ratio = (double)imageSize.Width / imageSize.Height;
                        Size newSize =  new Size(DefaultThumbnailSize, DefaultThumbnailSize);
                        if (ratio > 1)
                        {
                            newSize.Height = (int)Math.Round(newSize.Height / ratio);
                        }
                        else
                        {
                            newSize.Width = (int)Math.Round(newSize.Width * ratio);
                        }
                        // The abort callback always returns false, so GetThumbnailImage never
                        // stops early; cancellation is checked only around it.
                        thumbnail = bitmap.GetThumbnailImage(newSize.Width, newSize.Height, new Image.GetThumbnailImageAbort(() => { return false; }), IntPtr.Zero);
                        thumbnailStream = new MemoryStream();
                        // Always PNG, whatever the source format; the stream is rewound so the
                        // copy below reads from the start.
                        thumbnail.Save(thumbnailStream, ImageFormat.Png);
                        thumbnailStream.Flush();
                        thumbnailStream.Position = 0;
                    }
                    if (thumbnailStream != null && !worker.CancellationPending)
                    {
                        // A MemoryStream over an existing array has a fixed size, so the 32 KB
                        // chunk copy fills that array in place.
                        Byte[] bytes = new Byte[thumbnailStream.Length];
                        MemoryStream bytesStream = new MemoryStream(bytes);

                        const int bytesCount = 32768;
                        byte[] buffer = new byte[bytesCount];
                        int count = 0;
                        while ((count = thumbnailStream.Read(buffer, 0, bytesCount)) > 0 && !worker.CancellationPending)
                        {
                            bytesStream.Write(buffer, 0, count);
                        }
                        bytesStream.Flush();
                        thumbnailStream.Dispose();
                        bytesStream.Dispose();
                        // A cancel during the copy leaves the array partly filled, so an exception
                        // result is made instead; the Cancel flag set below still sends the run to
                        // the cancelled path.
                        if (!worker.CancellationPending)
                        {
                            // The result carries the source image's size and format, not the
                            // thumbnail's.
                            result = new ImageLoadingCompletedEventArgs(bytes, new Size(bitmap.Width, bitmap.Height), bitmap.RawFormat);
                        }
                        else
                        {
                            result = new ImageLoadingCompletedEventArgs(new Exception("User aborted"));
                        }                       
                    }
                    // The decoded image is disposed whether or not it is a bitmap.
                    image.Dispose();
                    if (thumbnail != null)
                    {
                        thumbnail.Dispose();
                    }                    
                }
            }
            catch (Exception ex)
            {
                // Any error, from opening the file to encoding the thumbnail, becomes the result's
                // exception rather than failing the worker.
                result = new ImageLoadingCompletedEventArgs(ex);
            }
            // An image that is not a bitmap, such as a metafile, makes no thumbnail and fails too.
            if (result == null && !worker.CancellationPending)
            {
                result = new ImageLoadingCompletedEventArgs(new NotSupportedException());
            }
            e.Result = result;
            e.Cancel = worker.CancellationPending;
        }

        /// <summary>
        /// Only requests cancellation; DoWork notices at its next check, and completion then resets
        /// the state and raises Aborted.
        /// </summary>
        public void AbortLoad()
        {
            if (loadWorker != null)
            {
                loadWorker.CancelAsync();
            }
        }

        private bool isLoading;
        public bool IsLoading
        {
            get
            {
                return isLoading;
            }
            set
            {
                if (this.isLoading != value)
                {
                    this.isLoading = value;
                    this.RaisePropertyChanged("IsLoading");
                }
            }
        }

        private bool isFailed;
        /// <summary>
        /// Follows LoadException, whose setter updates it on every change.
        /// </summary>
        public bool IsFailed
        {
            get
            {
                return isFailed;
            }
            protected set
            {
                if (this.isFailed != value)
                {
                    this.isFailed = value;
                    this.RaisePropertyChanged("IsFailed");
                }
            }
        }

        private Exception loadException;
        public Exception LoadException
        {
            get
            {
                return this.loadException;
            }
            protected set
            {
                if (this.loadException != value)
                {
                    this.loadException = value;
                    // IsFailed changes, and raises its notification, before LoadException's own
                    // notification.
                    this.IsFailed = this.LoadException != null;
                    this.RaisePropertyChanged("LoadException");
                }
            }
        }

        private FileInfo fileInfo;
        public FileInfo FileInfo
        {
            get
            {
                return this.fileInfo;
            }
            private set
            {
                // Reference comparison: every new FileInfo instance differs, so each assignment
                // rebuilds the watcher.
                if (this.fileInfo != value)
                {
                    this.fileInfo = value;
                    CreateFileSystemWatcher();
                }
            }
        }

        private ImageSource thumbnail = null;
        public ImageSource Thumbnail
        {
            get
            {
                return this.thumbnail;
            }
            private set
            {
                if (this.thumbnail != value)
                {
                    this.thumbnail = value;
                    this.RaisePropertyChanged("Thumbnail");
                }
            }
        }

        /// <summary>
        /// Stays Size.Empty until a bitmap has been decoded; the worker sets it, not the completion
        /// handler.
        /// </summary>
        private Size imageSize = Size.Empty;
        public Size ImageSize
        {
            get
            {
                return this.imageSize;
            }
        }


        private bool isLoaded;
        public bool IsLoaded
        {
            get
            {
                return this.isLoaded;
            }
            private set
            {
                if (this.isLoaded != value)
                {
                    this.isLoaded = value;
                    this.RaisePropertyChanged("IsLoaded");
                }
            }
        }

        private Project parentProject;
        public Project ParentProject
        {
            get
            {
                return parentProject;
            }
            set
            {
                if (parentProject != value)
                {
                    if (parentProject != null)
                    {
                        parentProject.PropertyChanged -= new PropertyChangedEventHandler(parentProject_PropertyChanged);
                    }
                    parentProject = value;
                    // A newly set project resolves a name still waiting from ReadXml; the old
                    // project's notifications were detached above.
                    if (parentProject != null)
                    {
                        parentProject.PropertyChanged += new PropertyChangedEventHandler(parentProject_PropertyChanged);
                        this.CreateFileInfo();
                    }
                    this.RaisePropertyChanged("ParentProject");
                }
            }
        }

        private string relativeFileName;

        /// <summary>
        /// Resolves the name read from XML once a project with a project file exists. Names
        /// starting with \\ or containing a colon are kept as given; others are joined to the
        /// project file's folder, so images\a.jpg next to C:\work\demo.proj becomes
        /// C:\work\images\a.jpg. The pending name is then cleared, so later calls return false and
        /// change nothing.
        /// </summary>
        private bool CreateFileInfo()
        {
            if (!string.IsNullOrEmpty(relativeFileName) && ParentProject != null && ParentProject.ProjectFile != null)
            {
                string fileName = relativeFileName;
                if (!fileName.StartsWith(@"\\") && !fileName.Contains(":"))
                {
                    string baseDir = Path.GetDirectoryName(parentProject.ProjectFile.FullName);
                    fileName = Path.Combine(baseDir, fileName);
                }
                this.FileInfo = new FileInfo(fileName);
                this.relativeFileName = null;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Passes every project change on to this component's listeners with the project as the
        /// sender argument, and retries name resolution when the project's file changes.
        /// </summary>
        void parentProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.RaisePropertyChanged(sender, e.PropertyName);
            if (e.PropertyName == "ProjectFile")
            {
                this.CreateFileInfo();
            }
        }

        /// <summary>
        /// Without a project the full path is written; with one, MakePathRelative receives the
        /// project file's path.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            string fileName = this.FileInfo.FullName;
            string baseDir = string.Empty;
            if (this.ParentProject != null)
            {
                baseDir = this.ParentProject.ProjectFile.FullName;
                fileName = MakePathRelative(baseDir, fileName, false);
            }
            writer.WriteElementString("FileName", fileName);
        }

        public override void ReadXml(XmlReader reader)
        {
            // Only stores the name; CreateFileInfo resolves it when ParentProject is assigned or
            // its ProjectFile changes.
            if (reader.ReadToDescendant("FileName"))
            {                
                this.relativeFileName = reader.ReadElementContentAsString();
            }
            base.ReadXml(reader);
        }
    }


    /// <summary>
    /// Carries one worker result: either the PNG thumbnail bytes with the source size and format,
    /// or an exception with Thumbnail left null.
    /// </summary>
    public class ImageLoadingCompletedEventArgs : EventArgs
    {
        private Byte[] thumbnail = null;
        private Size imageSize;
        private ImageFormat imageFormat;
        private Exception exception;

        public ImageLoadingCompletedEventArgs(Exception exception)
        {
            this.exception = exception;
        }

        public ImageLoadingCompletedEventArgs(byte[] arrayOfBytes, Size imageSize, ImageFormat format)
        {
            this.thumbnail = arrayOfBytes;
            this.imageSize = imageSize;
            this.imageFormat = format;
            this.exception = null;
        }

        public byte[] Thumbnail
        {
            get { return thumbnail; }
        }


        public Size ImageSize
        {
            get { return imageSize; }
        }

        public ImageFormat ImageFormat
        {
            get { return imageFormat; }
        }

        public Exception Exception
        {
            get
            {
                return this.exception;
            }
        }
    }

}
