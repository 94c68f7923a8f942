using System.Windows;

namespace TormeRa.Reader
{
    /// <summary>
    /// First-run experience: one method reports whether to run, another runs it with an owner
    /// window.
    /// </summary>
    public interface IFirstRunExperience
    {
        bool ShouldRun(bool exceptionOnReadingRegistry);

        bool Run(Window ownerWindow);
    }
}
