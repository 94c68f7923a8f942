using System.Windows.Input;

namespace TormeRa.Reader
{
    /// <summary>
    /// Handles a single keyboard key and reports the outcome as a bool.
    /// </summary>
    public interface IKeyProcessor
    {
        bool ProcessKey(Key key);
    }
}
