namespace TormeRa.Infractructure
{
    /// <summary>
    /// Ways a document can come to be acquired, numbered implicitly from InternalDownload at zero.
    /// </summary>
    public enum AcquisitionMethodType
    {
        InternalDownload,
        Sideload,
        ExternalDownload,
        Web,
        Store,
        CutAndDrop
    }
}
