using TormeRa.Infractructure;

namespace TormeRa.ViewModels
{
    /// <summary>
    /// Base of the application's view models: property change notification (from BindableBase) and
    /// the locator that hands out the other view models.
    /// </summary>
    public abstract class ViewModelBase : BindableBase
    {
        protected ViewModelBase()
            : this(null)
        {
        }

        protected ViewModelBase(ViewModelLocator locator)
        {
            Locator = locator;
        }

        public ViewModelLocator Locator { get; }

        public virtual bool IsInternetAvailable { get; set; }
    }
}
