namespace TormeRa.Reader
{
    /// <summary>
    /// Left panels of the library page; NowReading is the only one.
    /// </summary>
    public enum LibPageLeftPanel
    {
        NowReading
    }
}
