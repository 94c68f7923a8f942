namespace TormeRa.Reader
{
    /// <summary>
    /// Reader error codes; Unknown is zero, so it is the default.
    /// </summary>
    public enum ErrorCode
    {
		Unknown,
		FailureToCopyDocumentToLibrary
    }
}
