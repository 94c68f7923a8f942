using System.Linq;

namespace TormeRa.Interop
{
    /// <summary>
    /// The actions a document load takes for the errors the engine reports,
    /// found by the error message or by the kind of error.
    /// </summary>
    public class DocLoadErrorActionDictionary : RmsdkErrorActionDictionary<DocLoadError>
    {
        public RmsdkErrorAction<DocLoadError> GetErrorAction(DocLoadError error)
        {
            return m_errorActionList.FirstOrDefault(e => e.Error == error);
        }
    }
}
