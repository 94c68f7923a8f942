namespace TormeRa.Controls
{
    /// <summary>
    /// Window message identifiers, as NativeMethods.MessageHandler receives them.
    /// </summary>
    public enum WM : uint
    {
    }
}
