using TormeRa.Controls;

namespace TormeRa.Reader
{
    // "Dialog" is shorthand and probably covers more than what we us it for
    // but we didn't want to use "Window" which is actually a class in the .NET framework
    public class DialogService : IDialogService
    {
        private int m_numActiveDialogs;

        public void NewDialogOpened()
        {
            ++m_numActiveDialogs;
        }

        public void DialogClosed()
        {
            --m_numActiveDialogs;
        }

        public bool AreThereActiveDialogs()
        {
            return (m_numActiveDialogs > 0);
        }
    }
}
