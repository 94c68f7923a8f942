namespace TormeRa.ViewModels
{
    /// <summary>
    /// Holds one flag that callers set and read themselves.
    /// </summary>
    public class SearchGuard
    {
        public bool CurrentlySearching { get; set; }

        public SearchGuard()
        {
            // A new guard always starts out not searching.
            CurrentlySearching = false;
        }
    }
}
