/*
 * Produces and stores a cover image for a library document as a PNG in the covers folder. There
 * are two ways to build one. One loads an existing PNG, after first copying a cloud-cached cover
 * into place when a nonzero id has one. The other asks the native layer for a renderer and either
 * takes the subclass's extracted image or renders the first view into a WriteableBitmap. During
 * that render, native code calls back into SurfaceCheckout and SurfaceCheckin, which lock the
 * bitmap, hand out its back buffer and then unlock it. SaveFile and DeleteFile write or remove the
 * PNG at the path fixed in the constructor.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeRa.Interop;
using TormeRa.Settings;
using NLog;
using TormeRa.Infractructure;

namespace TormeRa.DocumentDescription
{
    public abstract class DocumentCover : DocumentFile
    {
        /// <summary>
        /// Appended to the bare document file name to form the cover path, so "book.epub" becomes
        /// "book.epub.png"; cloud cache files use it after the numeric id instead.
        /// </summary>
        public const string c_bitmapExtension = ".png";

        /// <summary>
        /// The four callbacks are kept in fields so the delegate objects handed to native code stay
        /// referenced for as long as this object lives.
        /// </summary>
        private readonly NativeCommandExecutor.SurfaceCheckout m_surfaceCheckout;
        private readonly NativeCommandExecutor.SurfaceCheckin m_surfaceCheckin;
        private readonly NativeCommandExecutor.RequestRepaint m_requestRepaint;
        private readonly NativeCommandExecutor.ReportNavigation m_reportNavigation;

        private readonly string m_coverFilename;
        private readonly BitmapSource m_fullCover;
        /// <summary>
        /// Set only on the rendering path; SurfaceCheckout and SurfaceCheckin dereference it, so
        /// they must not run before it is assigned.
        /// </summary>
        private WriteableBitmap m_currentBitmap;
        private static readonly BitmapImage s_notFoundImage;
        Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Called from the base constructor, so an override runs before the derived class's own
        /// constructor body and cannot rely on fields that body sets; returning null selects the
        /// rendering fallback.
        /// </summary>
        protected abstract WriteableBitmap ExtractCoverImage(IntPtr document, IntPtr renderer);

        public ImageSource CoverImage
        {
            get { return m_fullCover; }
        }

        static DocumentCover()
        {
            // Loaded once for the whole type; LoadFile wraps it in a new WriteableBitmap on each
            // failure rather than handing out this shared instance.
            s_notFoundImage = AppSettings.GetBitmapFromAssets("cover_missing.png");
        }

        /// <summary>
        /// Used primarily to create a book cover graphic from a cached image.
        /// Used by cloud fulfillment
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="lanvovexId"></param>
        public DocumentCover(string filename, int lanvovexId)
        {
            // filename here is the not-qualified epub name (no cover dir and no .png)
            var coverFile = Path.Combine(AppSettings.CoversPath, Path.GetFileName(filename) + c_bitmapExtension);

            // An id of 0 skips the cloud cache, so only a PNG already in the covers folder is
            // loaded.
            if (lanvovexId != 0)
            {
                var cloudCacheFile = Path.Combine(AppSettings.CloudCachePath, lanvovexId + c_bitmapExtension);
                if (File.Exists(cloudCacheFile))
                {
                    // Overwrites any existing cover; for id 42 and "book.epub",
                    // "<CloudCachePath>\42.png" becomes "<CoversPath>\book.epub.png".
                    File.Copy(cloudCacheFile, coverFile, true);
                }
            }

            m_coverFilename = coverFile;
            // If the file is still absent or unreadable, LoadFile returns the placeholder image
            // instead of throwing.
            m_fullCover = LoadFile(m_coverFilename);
        }

        /// <summary>
        /// Creates a new (auto-generated) book cover image.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="uri"></param>
        public DocumentCover(IntPtr document, Uri uri)
        {
            m_coverFilename = Path.Combine(AppSettings.CoversPath, Path.GetFileName(uri.LocalPath) + c_bitmapExtension);
            // Method group conversions create the delegates here, before CreateRenderer receives
            // two of them and RenderSurface the other two.
            m_surfaceCheckout = SurfaceCheckout;
            m_surfaceCheckin = SurfaceCheckin;
            m_requestRepaint = RequestRepaint;
            m_reportNavigation = ReportNavigation;

            var renderer = IntPtr.Zero;

            try
            {
                renderer = NativeCommandExecutor.Instance.CreateRenderer(document, m_requestRepaint, m_reportNavigation);
                if (renderer == IntPtr.Zero)
                {
                    log.Error("Renderer was not created (zero/null pointer from CreateRenderer");
                    // The renderer is still zero at this point, so the finally block has nothing
                    // to dispose.
                    throw new InvalidOperationException("Renderer was not created.");
                }

                // if the type provides one, use it
                var cover = ExtractCoverImage(document, renderer);
                if (cover != null)
                {
                    m_fullCover = cover;
                }
                else
                {
                    // No extracted image, so the first view is rendered edge to edge, without page
                    // numbers or margins drawn into the cover.
                    NativeCommandExecutor.Instance.ShowPageNumbers(renderer, false);
                    NativeCommandExecutor.Instance.SetMargins(renderer, 0, 0, 0, 0);

                    var size = NativeCommandExecutor.Instance.GetNaturalSize(renderer);
                    var height = (int)size.Size.Height;
                    var width = (int)size.Size.Width;

                    // The natural size is truncated to whole pixels; m_fullCover points at this
                    // same bitmap, so pixels rendered into it later are what CoverImage returns.
                    m_currentBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                    m_fullCover = m_currentBitmap;

                    log.Debug("  CreateImage for cover, from naturalsize h:{0} w:{1}", height, width);
                    CreateImage(renderer, height, width);
                }
            }
            finally
            {
                // Runs whether extraction or rendering succeeded or threw, so each renderer
                // created here is disposed exactly once.
                if (renderer != IntPtr.Zero)
                {
                    NativeCommandExecutor.Instance.DisposeRenderer(renderer);
                }
            }
        }

        #region Create Image

        private void CreateImage(IntPtr renderer, int height, int width)
        {
            // Renders the page to the m_currentBitmap
            log.Info("CreateImage: Call SetViewport + RenderSurface");
            // The viewport is set before RenderSurface so the render covers the full width by
            // height area.
            NativeCommandExecutor.Instance.SetViewport(renderer, width, height);
            NativeCommandExecutor.Instance.RenderSurface(renderer, 0, 0, width, height, width, m_surfaceCheckout, m_surfaceCheckin);
        }

        /// <summary>
        /// Each call must be followed by SurfaceCheckin, because the bitmap stays locked until
        /// Unlock; the dirty rect turns the max corner into a size, so minX 0 and maxX 200 give a
        /// width of 200.
        /// </summary>
        private IntPtr SurfaceCheckout(int minX, int minY, int maxX, int maxY)
        {
            // Interop callback from C++
            // Gets called from RenderSurface with knowledge of "which part of the screen needs to be updated.
            // AddDirtyRect - flags the bitmap for repainting next frame
            m_currentBitmap.Lock();
            m_currentBitmap.AddDirtyRect(new Int32Rect(minX, minY, maxX - minX, maxY - minY));
            return m_currentBitmap.BackBuffer;
        }

        private void SurfaceCheckin()
        {
            // Releases the lock taken in SurfaceCheckout so the updated back buffer can be
            // presented.
            m_currentBitmap.Unlock();
        }

        private void ReportNavigation()
        {
            // no op, don't care.
        }

        private void RequestRepaint(int xMin, int yMin, int xMax, int yMax)
        {
            // no op
        }

        #endregion

        private BitmapSource LoadFile(string filename)
        {
            // An empty host yields a local file URI for the absolute cover path.
            var uriBuilder = new UriBuilder();
            uriBuilder.Scheme = Uri.UriSchemeFile;
            uriBuilder.Host = string.Empty;
            uriBuilder.Path = filename;

            try
            {
                var coverImage = new BitmapImage();
                coverImage.BeginInit();
                // OnLoad reads the whole file during EndInit, so a missing or corrupt file throws
                // inside this try and the file is not held open afterward.
                coverImage.CacheOption = BitmapCacheOption.OnLoad;
                coverImage.UriSource = uriBuilder.Uri;
                coverImage.EndInit();
                return coverImage;
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Image file not found. Using 'Missing Image' image instead.");
                return new WriteableBitmap(s_notFoundImage);
            }
        }

        protected override void SaveFile()
        {
            try
            {
                log.Debug("SaveFile (DocumentCover): " + m_coverFilename);
                using (var file = new FileStream(m_coverFilename, FileMode.Create))
                {
                    // Encodes whichever image m_fullCover holds, including the placeholder, and
                    // FileMode.Create overwrites an existing cover.
                    var encoder = new PngBitmapEncoder {Frames = {BitmapFrame.Create(m_fullCover)}};
                    encoder.Save(file);
                    file.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a caller's save continues past a cover
                // that could not be written.
                log.Error(ex, "Exception while writing the image file for the cover ({0})", m_coverFilename);
            }
        }

        protected override void DeleteFile()
        {
            try
            {
                // Errors other than a missing file, such as an access failure, are logged and
                // swallowed.
                File.Delete(m_coverFilename);
            }
            catch (Exception e)
            {
                log.Error(e, "Exception while trying to delete book cover file ({0})", m_coverFilename);
            }
        }
    }
}
