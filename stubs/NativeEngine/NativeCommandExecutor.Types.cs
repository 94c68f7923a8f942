// STAND-IN for the native reading/DRM engine behind NativeCommandExecutor (not rebuilt here):
// the callback delegates and structures of its interface.
using System;
using System.Windows;

namespace TormeRa.Interop
{
    public partial class NativeCommandExecutor
    {
        public delegate void LoadStateCallback(int state);
        public delegate void ErrorCallback(IntPtr errorPtr, IntPtr document);
        public delegate void PasswordRequiredCallback(IntPtr document);
        public delegate void ErrorListChangeCallback(IntPtr document);

        public delegate void RequestRepaint(int xMin, int yMin, int xMax, int yMax);
        public delegate void ReportNavigation();
        public delegate IntPtr SurfaceCheckout(int minX, int minY, int maxX, int maxY);
        public delegate void SurfaceCheckin();

        public delegate void WorkflowsDone(uint workflows);
        public delegate void ReportWorkflowProgress(uint workflow, string title, double progress);
        public delegate void ReportWorkflowError(uint workflow, string errorCode);
        public delegate void RequestPassHash();
        public delegate void ReportFollowUpURL(string url);

        public delegate void LibraryLoaded(IntPtr library);
        public delegate void ContentRecordAdded(IntPtr contentRecord, IntPtr library);
        public delegate void ContentRecordChanged(IntPtr contentRecord, IntPtr library);
        public delegate void ContentRecordRemoved(IntPtr contentRecord, IntPtr library);
        public delegate void ThumbnailChanged(IntPtr contentRecord, IntPtr library);

        public delegate void SetTimeout(int milliseconds);
        public delegate void Cancel();

        public struct NaturalSize
        {
            public Size Size;
        }

        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public static implicit operator Rect(RECT r)
            {
                return new Rect(r.left, r.top, r.right - r.left, r.bottom - r.top);
            }
        }
    }
}
