namespace TormeRa.Pages
{
    public interface ISettingTab
    {
        bool IsVisible { get; set; }
    }
}
