namespace TormeRa.Interop
{
    /// <summary>
    /// Rmsdk mouse event kinds, implicitly numbered from MouseMove at zero through MouseExit at
    /// five.
    /// </summary>
    public enum RmsdkMouseEventType
    {
        MouseMove,
        MouseUp,
        MouseDown,
        MouseClick,
        MouseEnter,
        MouseExit
    }
}
