/*
 * Wraps one native document and its renderer behind a WPF DrawingImage, and sends loading,
 * rendering, navigation, search, highlighting and location conversions through
 * NativeCommandExecutor.Instance. Create loads the document with a DocumentLoader, releases the
 * previous handles through Unload, and creates the renderer with the repaint and navigation
 * callbacks. It then walks the table of contents into a tree plus a flat list and builds a
 * DocumentPageManager. RecreateImage puts a fresh WriteableBitmap inside the DrawingImage and
 * calls RenderImage. Later native repaint requests grow m_drawRect and queue RenderImage on the
 * dispatcher, which hands the bitmap's back buffer to the renderer through SurfaceCheckout and
 * SurfaceCheckin and then applies the night or sepia filter.
 */
using TormeRa.Infractructure;
using TormeRa.Interop;
using TormeRa.Reader;
using TormeRa.Settings;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static TormeRa.Interop.NativeCommandExecutor;

namespace TormeRa.DocumentDescription
{
    /// <summary>
    /// Only Unload, RecreateImage and ShowPageNumbers test the native handles for zero before using
    /// them. The other wrappers pass m_doc or m_renderer to the native layer as they stand, so they
    /// expect Create to have succeeded first.
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Signature for UpdateImage, which RecreateImage raises with null event args after the new
        /// bitmap has been rendered.
        /// </summary>
        public delegate void UpdateImageHandler(object sender, EventArgs e);

        /// <summary>
        /// This event that potentially allows the updating of the reading settings
        /// This has the potential to cause changes on the background thread that holds
        /// the image and native document refereneces. Ensure that multi-threading
        /// is handled correctly when subscribing to this event
        /// </summary>
        public event Document.UpdateImageHandler UpdateImage = delegate { };

        /// <summary>
        /// Handlers must register to this event if they need to affect when changes are made to the native reader
        /// It allows the update of the contituent image to be skipped if the size and scale are not set to anything 
        /// different
        /// </summary>
        public event EventHandler BeforeRenderImage;

        /// <summary>
        /// Handlers can register if they have their own DPs that they need to synchronise on document unload.
        /// </summary>
        public event EventHandler Unloading;

        /// <summary>
        /// Prefixes of error messages that ErrorCallback shows to the user. A message reaches the
        /// error dialog only if it is not classed as a warning and starts with one of these
        /// entries.
        /// </summary>
        static readonly string[] s_nonIgnorableRmsdkErrorCodes =
        {            
        };

        /// <summary>
        /// Per-class NLog logger, used for the creation, TOC, search and annotation steps.
        /// </summary>
        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set only in the constructor to a DrawingImage. RecreateImage swaps its Drawing, and
        /// RenderImage, SurfaceCheckout, SurfaceCheckin and the filters cast back through it to
        /// reach the WriteableBitmap.
        /// </summary>
        public ImageSource Image { get; private set; }

        /// <summary>
        /// Rebuilt on every successful Create. On a recreate, the previous manager is passed to the
        /// new one's constructor.
        /// </summary>
        public DocumentPageManager PageManager { get; private set; }

        /// <summary>
        /// Size, in the renderer's units, that the viewport is set to on each render. RecreateImage
        /// sets it from the requested or natural size, multiplied by any scale.
        /// </summary>
        public Size RenderedSize { get; set; }
        /// <summary>
        /// Per-axis factor from RenderedSize to bitmap pixels, also applied to the bitmap's 96 DPI.
        /// With the default (0,0), RecreateImage computes a zero-sized bitmap and returns without
        /// creating one.
        /// </summary>
        public Point ScaleFactor { get; set; }

        /// <summary>
        /// These delegates are created once in the constructor and kept in fields. The same
        /// instances are therefore handed to every CreateRenderer call and stay referenced by this
        /// object.
        /// </summary>
        NativeCommandExecutor.ReportNavigation m_reportNavigation;
        NativeCommandExecutor.RequestRepaint m_requestRepaint;
        
        /// <summary>
        /// Native document and renderer handles, zero while nothing is loaded. Create replaces
        /// them, and Unload disposes and zeroes them.
        /// </summary>
        IntPtr m_doc = new IntPtr();
        IntPtr m_renderer = new IntPtr();
        /// <summary>
        /// Nested tree of top-level TOC entries, built by GetTOCItemChildren.
        /// </summary>
        List<TOCItem> m_tocItems;
        /// <summary>
        /// The same TOCItem objects as the tree, in depth-first visit order with parents before
        /// their children. The chapter binary searches index this list and expect its PagePosition
        /// values to be ascending.
        /// </summary>
        List<TOCItem> m_flatListOfTocItems;
        /// <summary>
        /// Pending dirty area in bitmap pixel coordinates. RequestRepaint unions into it, and
        /// RenderImage clips it, renders it and resets it to empty. An empty value therefore means
        /// no render is waiting.
        /// </summary>
        Rect m_drawRect = new Rect();
        /// <summary>
        /// Set by the renderer's navigation callback. Callers read it with CheckNavigationFlag and
        /// clear it with ResetNavigationFlag, and Create clears it for each new document.
        /// </summary>
        bool m_didNavigationHappen = false;
        /// <summary>
        /// Loader that produced m_doc. It is kept alongside the document and dropped by Unload.
        /// </summary>
        DocumentLoader m_loader;
        /// <summary>
        /// Range highlighted by the previous HighlightAndNavigateToRange call, so that its
        /// highlight can be removed before the next one is applied.
        /// </summary>
        Range lastFoundRange = null;

        /// <summary>
        /// Top-level TOC entries with their children nested inside them. Null until the first
        /// successful Create.
        /// </summary>
        public List<TOCItem> TOCItems
        {
            get { return m_tocItems; }             
        }

        /// <summary>
        /// Expand the tree node
        /// </summary>
        /// <param name="tocRoot">document toc tree root</param>
        /// <param name="tocCollection"> Root TOCCollection for the TOCItems</param>
        private void GetTOCItemChildren(IntPtr tocRoot, List<TOCItem> tocCollection, List<TOCItem> flatListOfTocs)
        {
            // Visits each child of the given node in order. Each kept child is added to its
            // parent's list and to the flat list before its own children are walked, which puts
            // parents ahead of their descendants in the flat list.
            int siblingCount = NativeCommandExecutor.Instance.GetTOCItemChildrenCount(tocRoot);
            for (int idx = 0; idx < siblingCount; ++idx)
            {
                IntPtr depthChild = NativeCommandExecutor.Instance.GetTOCChildAtIndex(tocRoot, idx);
                // The buffer is sized from the reported title length plus two characters, and the
                // same capacity is passed to GetTOCTitle as the buffer limit.
                StringBuilder sb = new StringBuilder(NativeCommandExecutor.Instance.GetTOCTitleSize(depthChild) + 2);
                NativeCommandExecutor.Instance.GetTOCTitle(depthChild, sb, sb.Capacity);                
                Location location = new Location(NativeCommandExecutor.Instance.GetTOCLocation(depthChild));               
                // An entry without a location is dropped together with its whole subtree, because
                // recursion happens only in the else branch. The native child is still disposed.
                if (location == IntPtr.Zero)
                {
                    log.Info("Is IntPtr.Zero - skip add, skip recurse");
                    NativeCommandExecutor.Instance.DisposeTOCItem(depthChild);
                }
                else
                {
                    List<TOCItem> localChildren = new List<TOCItem>();
                    // The page position is read once here and stored on the item.
                    // FindEnclosingChapter and FindEnclosingChapterIndex compare against these
                    // stored values.
                    double pagePosition = NativeCommandExecutor.Instance.GetPagePositionFromLocation(location);
                    TOCItem item = new TOCItem(sb.ToString(), location, pagePosition, localChildren);
                    tocCollection.Add(item);
                    flatListOfTocs.Add(item);
                    // The item already holds localChildren, so this recursion fills the item's
                    // child list before the loop moves on to the next sibling.
                    GetTOCItemChildren(depthChild, localChildren, flatListOfTocs);
                    // The native child node is disposed only after its whole subtree has been
                    // read.
                    NativeCommandExecutor.Instance.DisposeTOCItem(depthChild);
                }
            }
        }

        /// <summary>
        /// Creates only the empty DrawingImage and the two callback delegates. No native objects
        /// exist until Create.
        /// </summary>
        public Document()
        {
            Image = new DrawingImage();
            m_requestRepaint = new NativeCommandExecutor.RequestRepaint(RequestRepaint);
            m_reportNavigation = new NativeCommandExecutor.ReportNavigation(ReportNavigation);
        }

        /// <summary>
        /// Create the document
        /// </summary>        
        /// <param name="isRecreate">Whether a recreate has happened - meaning that the existing settings and observers should be retained</param>
        /// <returns>success flag</returns>
        public bool Create(DocumentLibraryItem libraryItem, bool isRecreate = false)
        {
            log.Info("Document.Create() - isRecreate:" + isRecreate);
            // Loads from the library item's URI, MIME type and password, and load errors are
            // reported through ErrorCallback.
            DocumentLoader loader = new DocumentLoader(libraryItem.Uri.ToString(), libraryItem.TypeCharacteristics.GetMimeType(), false, libraryItem.Password, ErrorCallback);
            IntPtr loaderDocument = loader.Load();

            // On a failed load the method returns before calling Unload, so a document that is
            // already open stays loaded.
            if (loaderDocument == IntPtr.Zero)
            {
                return false;
            }

            // The previous native objects are disposed only after the new document has loaded. On
            // a recreate, the Unloading event is not raised.
            Unload(isRecreate);
                       
            m_doc = loaderDocument;
            m_loader = loader;                                    

            // The renderer receives the repaint and navigation delegates, which is how
            // RequestRepaint and ReportNavigation get called later.
            m_renderer = NativeCommandExecutor.Instance.CreateRenderer(m_doc, m_requestRepaint, m_reportNavigation);
            // A missing renderer throws instead of returning false. At that point m_doc and
            // m_loader already refer to the new document, and m_renderer is zero.
            if (m_renderer == IntPtr.Zero)
            {
                log.Info("Renderer was not created.");
                throw new InvalidOperationException("Renderer was not created.");
            }

            log.Info("Getting TOC...");
            // The root node is disposed after the walk, which has already disposed each child node
            // it visited.
            IntPtr tocRoot = NativeCommandExecutor.Instance.GetTOCRoot(m_doc);
            m_tocItems = new List<TOCItem>();
            m_flatListOfTocItems = new List<TOCItem>();            
            GetTOCItemChildren(tocRoot, m_tocItems, m_flatListOfTocItems);
            NativeCommandExecutor.Instance.DisposeTOCItem(tocRoot);
            log.Info("Done getting TOC, create DocumentPageManager and return");

            // On a recreate the old PageManager is passed into the new one; otherwise null is
            // passed.
            PageManager = new DocumentPageManager(m_doc, m_renderer, this, libraryItem, isRecreate ? PageManager : null);

            // Each newly created document starts with the navigation flag cleared.
            m_didNavigationHappen = false;
            
            return true;
        }

        /// <summary>
        /// Raises Unloading first, while the old handles are still valid, unless this is a
        /// recreate.
        /// </summary>
        public void Unload(bool isRecreate = false)
        {
            if (!isRecreate)
            {
                Unloading?.Invoke(this, EventArgs.Empty);
            }

            log.Debug("Unload(): Disposing of native renderer + document objects");
            // The renderer is disposed before the document it was created from. Each handle is
            // zeroed, so a second Unload makes no native calls.
            if (m_renderer != IntPtr.Zero)
            {
                NativeCommandExecutor.Instance.DisposeRenderer(m_renderer);
                m_renderer = IntPtr.Zero;
            }

            if (m_doc != IntPtr.Zero)
            {
                NativeCommandExecutor.Instance.DisposeDocument(m_doc);
                m_doc = IntPtr.Zero;
            }
            m_loader = null;
        }

        /// <summary>
        /// Reads the reading direction from the loaded document handle.
        /// </summary>
        public bool IsSpineRightToLeft()
        {
            return NativeCommandExecutor.Instance.IsSpineRightToLeft(m_doc);
        }

        public Size VisibleSize { get; set; }

        /// <summary>
        /// Natural size reported by the renderer. RecreateImage uses it when no size is given.
        /// </summary>
        public Size GetCurrentNaturalSize()
        {
            return NativeCommandExecutor.Instance.GetNaturalSize(m_renderer).Size;
        }

        /// <summary>
        /// Same as RecreateImage with no scale change.
        /// </summary>
        public void RecreateImage(Size? size)
        {
            RecreateImage(size, null);
        }

        public void RecreateImage(Size? size, double? scale)
        {
            // Does nothing until Create has made a renderer.
            if (m_renderer == IntPtr.Zero) return;

            if (size.HasValue)
            {
                RenderedSize = size.Value;
            }
            else
            {
                RenderedSize = GetCurrentNaturalSize();
            }

            ((DrawingImage)(Image)).Drawing = null;

            // Example: a size of 600x800 with scale 1.5 gives a RenderedSize of 900x1200 and sets
            // the renderer scale to 1.5. With a ScaleFactor of (1.25,1.25) the bitmap below is
            // then 1125x1500 pixels at 120 DPI.
            if (scale.HasValue)
            {
                RenderedSize = new Size(RenderedSize.Width * scale.Value, RenderedSize.Height * scale.Value);
                NativeCommandExecutor.Instance.SetScale(m_renderer, scale.Value);
            }

            // Raised after RenderedSize and the renderer scale are final and before the bitmap is
            // built, so handlers see the size that will be rendered.
            if (BeforeRenderImage != null)
            {
                // Calling anything other than scale/size on the native reader will cause untold instability
                BeforeRenderImage(this, EventArgs.Empty);
            }

            // Pixel sizes are truncated toward zero. A zero or negative result returns early,
            // leaving Image with no Drawing and UpdateImage not raised.
            int writeableBitmapWidth = (int)(RenderedSize.Width * ScaleFactor.X);
            int writeableBitmapHeight = (int)(RenderedSize.Height * ScaleFactor.Y);

            if (writeableBitmapWidth <= 0 || writeableBitmapHeight <= 0)
            {
                return;
            }

            // We are making an ImageDrawing here to utilise the ImageDrawing clipping that allows
            // only part of the parent VisualBrush to be drawn so we can handle SD pages properly
            // This code belongs here rather than in the render thread to make the code in the render thread
            // less reliant on the UI thread independent of needing to Freeze() the ImageSource
            ImageDrawing drawing = new ImageDrawing();
            // The drawing rectangle takes the pixel dimensions, not RenderedSize.
            drawing.Rect = new Rect(new Size(writeableBitmapWidth, writeableBitmapHeight));
            // DPI is 96 times the scale factor. Bgr32 gives four bytes per pixel in blue, green,
            // red order, which is the layout InvertRectangle and SepiaRectangle step through.
            WriteableBitmap wb = new WriteableBitmap(writeableBitmapWidth, writeableBitmapHeight, 96 * ScaleFactor.X, 96 * ScaleFactor.Y, PixelFormats.Bgr32, null);
            drawing.ImageSource = wb;

            ((DrawingImage)(Image)).Drawing = drawing;
            // Marks the whole bitmap as dirty, so the following RenderImage draws every pixel.
            m_drawRect = drawing.Rect;

            // Renders synchronously on the calling thread before UpdateImage is raised.
            RenderImage();

            UpdateImage.Invoke(this, null);
        }

        public void ResetNavigationFlag()
        {
            m_didNavigationHappen = false;
        }

        public bool CheckNavigationFlag(){
            return m_didNavigationHappen;
        }        

        /// <summary>
        /// Called by the renderer through m_reportNavigation; it only sets the flag.
        /// </summary>
        private void ReportNavigation()
        {
            m_didNavigationHappen = true;
        }

        /// <summary>
        /// Called by the renderer through m_requestRepaint with a dirty box given as min and max
        /// corners.
        /// </summary>
        private void RequestRepaint(int xMin, int yMin, int xMax, int yMax)
        {
            // Read before the union. An empty pending rect means no RenderImage is queued yet,
            // because RenderImage resets the rect to empty when it runs.
            bool needsDraw = m_drawRect.IsEmpty;
            // Example: corners (10,20) and (110,70) add a 100x50 rect at (10,20).
            uint width = (uint)((double)xMax - (double)xMin);
            uint height = (uint)((double)yMax - (double)yMin);

            m_drawRect.Union(new Rect(xMin, yMin, width, height));

            // Only queue up a new validate/render if there's not already one queued to go
            if (needsDraw)
            {
                // Queued at Normal priority on the dispatcher of the thread running this callback.
                // Further requests arriving before it runs only enlarge m_drawRect.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new renderImage(RenderImage));
            }
        }

        /// <summary>
        /// Parameterless delegate type used to queue RenderImage through BeginInvoke.
        /// </summary>
        private delegate void renderImage();

        /// <summary>
        /// Receives the loader's error text. Warnings are dropped, and other messages are shown
        /// only when they start with an entry of s_nonIgnorableRmsdkErrorCodes.
        /// </summary>
        private void ErrorCallback(string fullErrorMsg)
        {
            if (TormeRa.Reader.ErrorHandler.IsRmsdkWarningMessage(fullErrorMsg))
            {
                return;
            }

            if (s_nonIgnorableRmsdkErrorCodes.Any(e => fullErrorMsg.StartsWith(e)))
            {
                TormeRa.Reader.ErrorHandler.Instance.ShowRmsdkErrorMessage(fullErrorMsg);
            }
        }

        private void RenderImage()
        {
            // Exceptions from any step are caught here and not rethrown, so a render queued on the
            // dispatcher never raises an error to it.
            try
            {
                DrawingImage drawingImage = Image as DrawingImage;
                ImageDrawing imageDrawing = drawingImage.Drawing as ImageDrawing;

                // Returns early when the drawing has no bitmap attached.
                if (imageDrawing.ImageSource == null) return;

                // Clips the pending rect to the bitmap area, which is RenderedSize scaled by
                // ScaleFactor; for example, 900x1200 at 1.25 gives 1125x1500.
                Rect screen = new Rect(new Size(RenderedSize.Width, RenderedSize.Height));
                screen.Scale(ScaleFactor.X, ScaleFactor.Y);
                m_drawRect.Intersect(screen);
                Int32Rect screenRect = new Int32Rect((int)m_drawRect.X, (int)m_drawRect.Y, (int)m_drawRect.Width, (int)m_drawRect.Height);
                // Any negative origin or extent clears the pending rect and skips this pass, so
                // the renderer is never given that rect.
                if (screenRect.X < 0 || screenRect.Y < 0 || screenRect.Width < 0 || screenRect.Height < 0)
                {
                    m_drawRect = Rect.Empty;
                    return;  // return instead of rendering a bad rect
                }

                // A copy is kept for the colour filter. m_drawRect is cleared next, so new repaint
                // requests start a fresh area and queue a new render.
                Rect bitmapSizedDrawRect = new Rect(m_drawRect.X, m_drawRect.Y, m_drawRect.Width, m_drawRect.Height);
                m_drawRect = Rect.Empty;

                // The viewport is set in RenderedSize units on each pass, while the region and
                // width passed below are in bitmap pixels.
                NativeCommandExecutor.Instance.SetViewport(m_renderer, RenderedSize.Width, RenderedSize.Height);

                // Renders the dirty region given as min and max corners, with the bitmap pixel
                // width as the last size argument. The renderer writes into the bitmap through
                // SurfaceCheckout and SurfaceCheckin.
                NativeCommandExecutor.Instance.RenderSurface(m_renderer, screenRect.X, screenRect.Y, screenRect.X + screenRect.Width, screenRect.Y + screenRect.Height, (int)imageDrawing.Rect.Width, SurfaceCheckout, SurfaceCheckin);

                // Execute appropriate color filter if one is applied
                if (UserSettings.Instance.NightModeSetting.Setting)
                {
                    // Night mode takes precedence over sepia when both settings are on. Only the
                    // region just rendered is filtered.
                    InvertRectangle(bitmapSizedDrawRect);
                }
                else if (UserSettings.Instance.SepiaModeSetting.Setting)
                {
                    SepiaRectangle(bitmapSizedDrawRect);
                }
            }
            catch (Exception)
            {
            }            
        }

        /// <summary>
        /// Locks the bitmap, marks the requested region dirty and returns the back buffer for the
        /// renderer to write into. The lock is held until SurfaceCheckin releases it.
        /// </summary>
        private IntPtr SurfaceCheckout(int minX, int minY, int maxX, int maxY)
        {
            ImageDrawing drawing = (Image as DrawingImage).Drawing as ImageDrawing;
            WriteableBitmap wb = drawing.ImageSource as WriteableBitmap;
            wb.Lock();
            // Example: the corners (10,20) and (110,70) mark a 100x50 dirty rect at (10,20).
            wb.AddDirtyRect(new Int32Rect(minX, minY, (maxX - minX), (maxY - minY)));
            return wb.BackBuffer;
        }

        /// <summary>
        /// Unlocking lets WPF redraw the region marked dirty in SurfaceCheckout.
        /// </summary>
        private void SurfaceCheckin()
        {
            ImageDrawing drawing = (Image as DrawingImage).Drawing as ImageDrawing;
            WriteableBitmap wb = drawing.ImageSource as WriteableBitmap;
            wb.Unlock();
        }

        public void InvertRectangle(Rect rect)
        {
            // Copies the whole bitmap into a managed array, inverts the colour bytes inside the
            // rect, then writes the rect back.
            try
            {
                DrawingImage drawingImage = (Image as DrawingImage);
                ImageDrawing imageDrawing = drawingImage.Drawing as ImageDrawing;
                WriteableBitmap wb = imageDrawing.ImageSource as WriteableBitmap;
                wb.Lock();
                // With Bgr32 this is 4 bytes per pixel, so a row 1125 pixels wide takes 4500
                // bytes.
                int bytesPerPixel = wb.Format.BitsPerPixel / 8;
                int bytesPerLine = wb.PixelWidth * bytesPerPixel;
                byte[] pixels = new byte[bytesPerLine * wb.PixelHeight];
                Int32Rect int32Rect = new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
                // The lock is released before CopyPixels and taken again for the write-back.
                wb.Unlock();
                wb.CopyPixels(pixels, bytesPerLine, 0);
                wb.Lock();

                for (int y = int32Rect.Y; y < int32Rect.Y + int32Rect.Height; y++)
                {
                    for (int x = int32Rect.X; x < int32Rect.X + int32Rect.Width; x++)
                    {
                        // Byte offset of pixel (x,y) in the array; for x=2 and y=1 on a bitmap
                        // 1125 pixels wide it is (2+1125)*4 = 4508.
                        int pixelIndex = (x + (y * wb.PixelWidth)) * bytesPerPixel;

                        // Only the blue, green and red bytes are inverted, and the fourth byte of
                        // each pixel is left as it is. A byte of 200 becomes 55.
                        for (int byteIndex = 0; byteIndex < 3; byteIndex++)
                        {
                            int index = pixelIndex + byteIndex;
                            pixels[index] = (byte)~pixels[index];
                        }
                    }
                }

                wb.AddDirtyRect(int32Rect);
                // WritePixels reads the source starting at the same x,y offset in the full array,
                // so only that rectangle of the bitmap changes.
                wb.WritePixels(int32Rect, pixels, bytesPerLine, int32Rect.X, int32Rect.Y);
                wb.Unlock();
            }
            catch (Exception)
            {
            }            
        }

        /// <summary>
        /// Uses the same copy, edit and write-back steps as InvertRectangle, with a different
        /// per-pixel change.
        /// </summary>
        public void SepiaRectangle(Rect rect)
        {
            DrawingImage drawingImage = (Image as DrawingImage);
            ImageDrawing imageDrawing = drawingImage.Drawing as ImageDrawing;
            WriteableBitmap wb = imageDrawing.ImageSource as WriteableBitmap;
            wb.Lock();
            int bytesPerPixel = wb.Format.BitsPerPixel / 8;
            int bytesPerLine = wb.PixelWidth * bytesPerPixel;
            byte[] pixels = new byte[bytesPerLine * wb.PixelHeight];
            Int32Rect int32Rect = new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
            wb.Unlock();
            wb.CopyPixels(pixels, bytesPerLine, 0);

            wb.Lock();

            for (int y = int32Rect.Y; y < int32Rect.Y + int32Rect.Height; y++)
            {
                for (int x = int32Rect.X; x < int32Rect.X + int32Rect.Width; x++)
                {
                    int pixelIndex = (x + (y * wb.PixelWidth)) * bytesPerPixel;
                    // Bgr32 byte order puts blue at offset 0, green at 1 and red at 2.
                    byte blue = pixels[pixelIndex];
                    byte green = pixels[pixelIndex + 1];
                    byte red = pixels[pixelIndex + 2];

                    // Blue is scaled by 0.82 and green by 0.95, with red unchanged, and the casts
                    // truncate. White (255,255,255) becomes blue 209, green 242 and red 255.
                    pixels[pixelIndex] = (byte)(blue * 0.82);
                    pixels[pixelIndex + 1] = (byte)(green * 0.95);
                    pixels[pixelIndex + 2] = red;
                }
            }

            wb.AddDirtyRect(int32Rect);
            wb.WritePixels(int32Rect, pixels, bytesPerLine, int32Rect.X, int32Rect.Y);
            wb.Unlock();
        }

        /// <summary>
        /// Returns the native Location for a stored bookmark string and does not dispose it.
        /// </summary>
        public Location GetLocationFromBookmark(string bookmark)
        {
            return NativeCommandExecutor.Instance.GetLocationFromBookmark(m_doc, bookmark);
        }

        /// <summary>
        /// Page position of the bookmark's location. The temporary Location is disposed when the
        /// using block ends.
        /// </summary>
        public double GetPageNumberFromBookmark(string bookmark)
        {
            using (Location location = NativeCommandExecutor.Instance.GetLocationFromBookmark(m_doc, bookmark))
            {
                return NativeCommandExecutor.Instance.GetPagePositionFromLocation(location);
            }
        }

        /// <summary>
        /// Bookmark text is read into a fixed 1024-character buffer, and that capacity is passed as
        /// the limit.
        /// </summary>
        public string GetBookmarkFromLocation(Location location)
        {
            StringBuilder sb = new StringBuilder(1024);
            NativeCommandExecutor.Instance.GetBookmarkLocation(location, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// Bookmark for the renderer's current location. The temporary Location is disposed before
        /// the method returns.
        /// </summary>
        public string GetBookmarkFromCurrentLocation()
        {
            string bookmark = string.Empty;
            using (Location location = NativeCommandExecutor.Instance.GetCurrentLocation(m_renderer))
            {
                bookmark = GetBookmarkFromLocation(location);
            }
            return bookmark;
        }

        /// <summary>
        /// CFI string for a location, read into a fixed 1024-character buffer.
        /// </summary>
        public string GetCfiFromLocation(Location location)
        {
            StringBuilder sb = new StringBuilder(1024);
            NativeCommandExecutor.Instance.GetCfiLocation(location, sb, sb.Capacity);
            string result = sb.ToString();
            log.Debug(" - CFI: " + result);
            return result;
        }

        /// <summary>
        /// Does the same as GetCfiFromLocation for the renderer's current location, which is
        /// disposed on return.
        /// </summary>
        public string GetCfiFromCurrentLocation()
        {
            using (Location location = NativeCommandExecutor.Instance.GetCurrentLocation(m_renderer))
            {
                StringBuilder sb = new StringBuilder(1024);
                NativeCommandExecutor.Instance.GetCfiLocation(location, sb, sb.Capacity);
                string result = sb.ToString();
                log.Debug(" - CFI: " + result);
                return result;
            }
        }

        /// <summary>
        /// Page position of the renderer's current location, read as a double.
        /// </summary>
        public double GetPageNumberFromCurrentLocation()
        {
            using (Location location = NativeCommandExecutor.Instance.GetCurrentLocation(m_renderer))
            {
                return NativeCommandExecutor.Instance.GetPagePositionFromLocation(location);
            }
        }

        /// <summary>
        /// Page position of the document's end location, which is disposed after reading.
        /// </summary>
        public double GetEndBookPageNumber()
        {
            using (Location location = NativeCommandExecutor.Instance.GetEnd(m_doc))
            {
                return NativeCommandExecutor.Instance.GetPagePositionFromLocation(location);
            }
        }

        /// <summary>
        /// Create Annotation for the given Range. Null for range argument results in Bookmark only Annotation.
        /// </summary>
        public Annotation CreateAnnotation(Range range, string highlightColor, string surfaceInfo)
        {
            log.Info("CreateAnnotation()");
            string locationStartCfi, locationEndCfi, rangeText, startPageString;

            // With a range, this takes the start and end CFIs plus the range text and marks the
            // range as an annotation highlight. Without a range, it records the current location
            // with an empty end CFI and empty text.
            if (range != null)
            {
                locationStartCfi = GetCfiFromLocation(range.Beginning);
                locationEndCfi = GetCfiFromLocation(range.End);
                log.Debug("Start: {0} End: {1}", locationStartCfi, locationEndCfi);

                // The text buffer is sized from the native text length of the range plus two
                // characters.
                StringBuilder sb = new StringBuilder(NativeCommandExecutor.Instance.GetTextSize(m_doc, range.Beginning, range.End) + 2);
                NativeCommandExecutor.Instance.GetText(m_doc, range.Beginning, range.End, sb, sb.Capacity);

                rangeText = sb.ToString();
                range.HighlightType = HighlightType.Annotation;
                log.Debug("  From {0} - {1}: '{2}'", locationStartCfi, locationEndCfi, rangeText);
            }
            else
            {
                locationStartCfi = GetCfiFromCurrentLocation();
                locationEndCfi = string.Empty;
                rangeText = string.Empty;
                log.Debug("  Based on current location only (bookmark?): " + locationStartCfi);
            }

            // get pagestring based on either locationCfi (which would be the Bookmark case), or surfaceInfo (the Highlights case)
            startPageString = GetPage(locationStartCfi, surfaceInfo);

            // Each annotation gets a new GUID as its id and a UTC creation time, and the range
            // object itself is passed along.
            return new Annotation(Guid.NewGuid().ToString(), locationStartCfi, locationEndCfi, rangeText, range, DateTime.UtcNow, startPageString, highlightColor, surfaceInfo);
        }

        /// <summary>
        /// Returns the plain text of the Domain layer's understanding of what is on the 
        /// visible screen
        /// </summary>
        public string GetCurrentPageText()
        {
            // Text between the renderer's screen start and end locations, both disposed on return.
            // If either location is null, the result is empty.
            string currentText = string.Empty;
            using Location beginning = NativeCommandExecutor.Instance.GetScreenBeginning(m_renderer);
            using Location end = NativeCommandExecutor.Instance.GetScreenEnd(m_renderer);

            if (beginning != null && end != null)
            {
                StringBuilder sb = new StringBuilder(NativeCommandExecutor.Instance.GetTextSize(m_doc, beginning, end) + 2);
                NativeCommandExecutor.Instance.GetText(m_doc, beginning, end, sb, sb.Capacity);
                currentText = sb.ToString();
            }

            return currentText;
        }

        /// <summary>
        /// Highlight and navigate to a given range
        /// </summary>
        public void HighlightAndNavigateToRange(Range range, Action<object> callback)
        {
            // Hands the object overload, the range and the callback to ExecuteNativeTask.
            NativeCommandExecutor.Instance.ExecuteNativeTask(HighlightAndNavigateToRange, range, callback);
        }

        /// <summary>
        /// Returns the range it was given, after casting, whether or not it was highlighted.
        /// </summary>
        public object HighlightAndNavigateToRange(object rangeObj)
        {
            log.Debug("HighlightAndNavigateToRange");

            if (rangeObj == null)
            {
                throw new ArgumentNullException("The parameter 'rangeObj' should not be null.");
            }

            // An argument that is not a Range becomes null here. The old highlight is still
            // removed and lastFoundRange is cleared, but nothing new is shown.
            Range range = rangeObj as Range;

            // If there is an existing navigation highlight, we have to remove it manually
            if (lastFoundRange != null && lastFoundRange.IsFull)
            {
                // Only a previous range whose IsFull is true gets its highlight removed.
                NativeCommandExecutor.Instance.RemoveHighlight(m_renderer, lastFoundRange);
            }
                      
            if (range != null && range.IsValid)
            {
                log.Debug("  Applying selection highlight + navigating to highlight");
                // Marks the range as a selection highlight, so GetColor picks the colour for that
                // type with yellow as the given colour.
                range.HighlightType = HighlightType.Selection;

                NativeCommandExecutor.Instance.AddHighlight(m_renderer, range);

                NativeCommandExecutor.Instance.SetHighlightColor(m_renderer, range, HighlightColorUtility.GetColor(range.HighlightType, HighlightColorUtility.LanvovexHighlightYellowColor));

                NativeCommandExecutor.Instance.NavigateToHighlight(m_renderer, range);
            }
            // Stored even when invalid; the next call removes its highlight only if IsFull holds.
            lastFoundRange = range;
            return range;
        }

        public Range FindText(Location beginning, Location end, string text)
        {
            Range range;
            // Searches between the two locations with no flags. When nothing matches, the out
            // range is discarded and null is returned.
            bool didFindText = NativeCommandExecutor.Instance.FindText(m_doc, beginning, end, TormeRa.Interop.SearchFlags.None, text, out range);
            if (didFindText)
            {
                log.Debug("Found text, received range");
            }

            return didFindText ? range : null;
        }

        public Location HitTest(double x, double y)
        {
            return NativeCommandExecutor.Instance.HitTest(m_renderer, x, y);
        }

        /// <summary>
        /// Removes the renderer highlight for the given range.
        /// </summary>
        public void RemoveHighlight(Range range)
        {
            NativeCommandExecutor.Instance.RemoveHighlight(m_renderer, range);
        }

        /// <summary>
        /// Adds the highlight, then sets its colour from the range's HighlightType and the given
        /// colour string, which defaults to yellow.
        /// </summary>
        public void HighlightRange(Range range, string highlightColors = HighlightColorUtility.LanvovexHighlightYellowColor)
        {
            NativeCommandExecutor.Instance.AddHighlight(m_renderer, range);

            NativeCommandExecutor.Instance.SetHighlightColor(m_renderer, range, HighlightColorUtility.GetColor(range.HighlightType, highlightColors));
        }

        /// <summary>
        /// Buffer sized from the native text length plus two characters, filled with the range's
        /// text.
        /// </summary>
        public string GetText(Range range)
        {
            StringBuilder retVal = new StringBuilder(NativeCommandExecutor.Instance.GetTextSize(m_doc, range.Beginning, range.End) + 2);
            NativeCommandExecutor.Instance.GetText(m_doc, range.Beginning, range.End, retVal, retVal.Capacity);
            return retVal.ToString();
        }

        /// <summary>
        /// Returns null when either end of the range is a zero location. Otherwise it returns one
        /// rect per box the renderer reports, skips boxes that come back without a value, and
        /// releases the range info.
        /// </summary>
        public Rect[] GetRectangles(Range range)
        {
            if (range.Beginning != IntPtr.Zero && range.End != IntPtr.Zero)
            {
                IntPtr rangeInfo = NativeCommandExecutor.Instance.GetRangeInfo(m_renderer, range.Beginning, range.End);
                int boxNum = NativeCommandExecutor.Instance.GetBoxNum(rangeInfo);
                List<Rect> rects = new List<Rect>();
                for (int i = 0; i < boxNum; i++)
                {
                    RECT? box = NativeCommandExecutor.Instance.GetBox(rangeInfo, i);
                    if (box.HasValue)
                    {
                        rects.Add(box.Value);
                    }                    
                }
                NativeCommandExecutor.Instance.ReleaseRangeInfo(rangeInfo);
                return rects.ToArray(); 
            }
            return null;
        }

        /// <summary>
        /// Returns null when the renderer reports no links. Otherwise it returns one
        /// InternalLinkInfo per link index, each given this document and the renderer.
        /// </summary>
        public InternalLinkInfo[] GetCurrentLinkInfos()
        {
            int linkCount = NativeCommandExecutor.Instance.GetLinkCount(m_renderer);

            if (linkCount <= 0) return null;

            log.Debug("GetCurrentLinkInfos: Has {0} links", linkCount);
            InternalLinkInfo[] info = new InternalLinkInfo[linkCount];
            for (int linkIndex = 0; linkIndex < linkCount; ++linkIndex)
            {
                info[linkIndex] = new InternalLinkInfo(linkIndex, this, m_renderer);
            }

            return info;
        }

        /// <summary>
        /// Searches the whole flat TOC list. With an empty list the end index is -1 and the result
        /// is null.
        /// </summary>
        public TOCItem FindEnclosingChapter(double pagePosition)
        {
            return FindEnclosingChapter(pagePosition, 0, (m_flatListOfTocItems.Count - 1));
        }

        /// <summary>
        /// Binary search for the last entry whose PagePosition is at or below pagePosition. For
        /// positions [0, 10, 25, 40] and 30, mid index 1 (10) is below but the next entry (25) is
        /// not above, so it recurses on 2..3. There, mid index 2 holds 25 and the next entry (40)
        /// is above, giving index 2.
        /// </summary>
        public int? FindEnclosingChapterIndex(double pagePosition, int startIndex = 0, int endIndex = -1)
        {
            // -1 means search to the end of the list. With an empty list it stays -1 and the
            // result is null.
            if (endIndex == -1)
            {
                endIndex = (m_flatListOfTocItems.Count - 1);
            }

            if (startIndex > endIndex)
            {
                return null;
            }

            // A position before the first entry in the range has no enclosing chapter.
            if (pagePosition < m_flatListOfTocItems[startIndex].PagePosition)
            {
                return null;
            }

            // At or past the last entry, the last entry is returned; with equal positions the
            // later one wins. This check also keeps halfPointIndex + 1 below within the range.
            if (pagePosition >= m_flatListOfTocItems[endIndex].PagePosition)
            {
                return endIndex;
            }

            int halfPointIndex = (startIndex + endIndex) / 2;

            if (pagePosition >= m_flatListOfTocItems[halfPointIndex].PagePosition)
            {
                if (pagePosition < m_flatListOfTocItems[halfPointIndex + 1].PagePosition)
                {
                    return halfPointIndex;
                }
                else
                {
                    return FindEnclosingChapterIndex(pagePosition, halfPointIndex + 1, endIndex);
                }
            }
            else
            {
                return FindEnclosingChapterIndex(pagePosition, startIndex, halfPointIndex - 1);
            }
        }

        /// <summary>
        /// Same search as FindEnclosingChapterIndex, returning the TOCItem itself and logging the
        /// match.
        /// </summary>
        private TOCItem FindEnclosingChapter(double pagePosition, int startIndex, int endIndex)
        {
            if (startIndex > endIndex)
            {
                return null;
            }

            if (pagePosition < m_flatListOfTocItems[startIndex].PagePosition)
            {
                return null;
            }

            if (pagePosition >= m_flatListOfTocItems[endIndex].PagePosition)
            {
                TOCItem result = m_flatListOfTocItems[endIndex];
                log.Debug(" - found: {0}, pg {1}", result.Title, result.PagePosition);
                return result;
            }

            int halfPointIndex = (startIndex + endIndex) / 2;

            if (pagePosition >= m_flatListOfTocItems[halfPointIndex].PagePosition)
            {
                if (pagePosition < m_flatListOfTocItems[halfPointIndex + 1].PagePosition)
                {
                    TOCItem result = m_flatListOfTocItems[halfPointIndex];
                    log.Debug(" - found: {0}, pg {1}", result.Title, result.PagePosition);
                    return result;
                }
                else
                {
                    return FindEnclosingChapter(pagePosition, halfPointIndex + 1, endIndex);
                }
            }
            else
            {
                return FindEnclosingChapter(pagePosition, startIndex, halfPointIndex - 1);
            }
        }

        /// <summary>
        /// Returns the page that the highlight starts on and the page string is returning
        /// </summary>
        /// <param name="startPosition">in the domain model start position + object ID form (e.g. 12;TX13)</param>
        /// <param name="surfaceInfo">the prepared surface info string: start position; position in book; u positions of start/end</param>
        /// <returns>the page that the start of the highlight is on</returns>
        private string GetPage(string startPosition, string surfaceInfo)
        {
            // Zero is returned when neither argument yields a page. The surfaceInfo branch is used
            // only when startPosition is null or empty.
            int startPageNumber = 0;

            // Highlight case - we can find the page based off the bookmark
            if (!string.IsNullOrEmpty(startPosition))
            {
                // startPosition is resolved as a bookmark. The zero-based page position is floored
                // and made one-based, so 11.6 gives page 12.
                startPageNumber = (int)Math.Floor(GetPageNumberFromBookmark(startPosition)) + 1;
            }
            else if (!string.IsNullOrEmpty(surfaceInfo))
            {
                // Bookmark case - we don't have a range to work with, but we need to get the page we want from the data we're given - Surface Info / CurrentLocation
                // Surface Info = "locationNode" + ";" + pageNumber + ";" + x.xxxx + ";" + x.xxxx
                string[] surfaceInfoArray = surfaceInfo.Split(new[] { ';' });
                // The second ';' field is parsed with the invariant culture, so "n;41.3;0.1;0.2"
                // gives page 42. A string with no ';' leaves 0, and a non-numeric field makes
                // Double.Parse throw a FormatException.
                if (surfaceInfoArray.Length > 1)
                {
                    startPageNumber = (int)Math.Floor(Double.Parse(surfaceInfoArray[1], System.Globalization.CultureInfo.InvariantCulture)) + 1;                    
                }
            }

            return startPageNumber.ToString();
        }

        /// <summary>
        /// A descriptive range of the entire book
        /// This is useful for an easy search method, but may have a performance penalty
        /// </summary>
        public Range GetFullBookRange()
        {
            // Range from the document's beginning location to its end location.
            return new Range(NativeCommandExecutor.Instance.GetBeginning(m_doc), NativeCommandExecutor.Instance.GetEnd(m_doc));
        }

        public Rect[] GetRectangles(Location locationX, Location locationY, bool checkLocationOrder)
        {
            Range range;            
            // With checkLocationOrder, equal locations return null and the earlier location
            // becomes the range beginning. Without it, the arguments are used as given.
            if (checkLocationOrder)
            {
                int compareResult = NativeCommandExecutor.Instance.CompareLocations(locationX, locationY);            
                if (compareResult == 0)
                {
                    return null;
                }
                
                if (compareResult < 0)
                {
                    range = new Range(locationX, locationY);
                }
                else
                {
                    range = new Range(locationY, locationX);
                }
            }
            else 
            {
                range = new Range(locationX, locationY);
            }

            // Collects boxes the same way as the Range overload, but without the zero-location
            // check.
            IntPtr rangeInfo = NativeCommandExecutor.Instance.GetRangeInfo(m_renderer, range.Beginning, range.End);
            int boxNum = NativeCommandExecutor.Instance.GetBoxNum(rangeInfo);
            List<Rect> rects = new List<Rect>();
            for (int i = 0; i < boxNum; i++)
            {
                RECT? box = NativeCommandExecutor.Instance.GetBox(rangeInfo, i);
                if (box.HasValue)
                {
                    rects.Add(box.Value);
                }
            }
            NativeCommandExecutor.Instance.ReleaseRangeInfo(rangeInfo);
            return rects.ToArray();
        }

        /// <summary>
        /// Returns the raw native iterator handle for the location in the current document.
        /// </summary>
        public IntPtr GetContentIterator(TormeRa.Interop.Location location)
        {
            return NativeCommandExecutor.Instance.GetContentIterator(m_doc, location);            
        }

        /// <summary>
        /// Builds a new PermissionSet from the current document handle on each call.
        /// </summary>
        public PermissionSet RefreshPermissions()
        {
            return new PermissionSet(m_doc);
        }

        public void ShowPageNumbers(bool shouldShow)
        {
            // Skipped when no renderer exists.
            if (m_renderer == IntPtr.Zero)
            {
                return;
            }

            NativeCommandExecutor.Instance.ShowPageNumbers(m_renderer, shouldShow);
        }

        /// <summary>
        /// Default font size as reported by the renderer.
        /// </summary>
        public double GetDefaultFontSize()
        {
            return NativeCommandExecutor.Instance.GetDefaultFontSize(m_renderer);
        }

        public void SetDefaultFontSize(double fontSize)
        {
            NativeCommandExecutor.Instance.SetDefaultFontSize(m_renderer, fontSize);
        }

        /// <summary>
        /// Passes a native event pointer straight to the renderer.
        /// </summary>
        public void HandleEvent(IntPtr eventPtr)
        {
            NativeCommandExecutor.Instance.HandleEvent(m_renderer, eventPtr);
        }

        /// <summary>
        /// Raw native info about the last mouse location, returned as the renderer reports it.
        /// </summary>
        public IntPtr GetLastMouseLocationInfo()
        {
            return NativeCommandExecutor.Instance.GetLastMouseLocationInfo(m_renderer);
        }
    }
}
