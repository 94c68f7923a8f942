namespace TormeRa.Reader
{
    /// <summary>
    /// Panels that can appear at the left of the document page.
    /// </summary>
    public enum DocPageLeftPanel
    {
        Contents,
        References,
        Notes,
        BookInfo,
        Search
    }
}
