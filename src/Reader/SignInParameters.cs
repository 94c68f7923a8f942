/*
 * Turns a sign-in URL and user credentials into a fixed request. The credentials are URL-encoded,
 * placed into a body template read from the app string StoreSignInContent, and stored as UTF-8
 * bytes ready to post. Both values are set once in the constructor and can only be read
 * afterwards.
 */
using System.Linq;
using System.Text;
using TormeRa.Pages;
using System.Web;

namespace TormeRa.Reader
{
  /// <summary>
  /// Wraps parameters passed by the StoreSignInPage for loading (and used by our browser control when loaded)
  /// into a series of constant variables, accessed via properties.
  /// </summary>
  public class SignInParameters
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="url">The url passed as App.Parameter("StoreSignInServerUrl").</param>
    /// <param name="userId">User ID value from StoreSignInPage</param>
    /// <param name="password">Password value from StoreSignInPage</param>
    public SignInParameters(string url, string userId, string password)
    {
        m_url = url;
        // Encoding before formatting keeps characters such as & or = in a user id or password from
        // breaking the form fields. The template receives the user id as {0} and the password as
        // {1}.
        var content = string.Format(App.GetString("StoreSignInContent"),
                HttpUtility.UrlEncode(userId),
                HttpUtility.UrlEncode(password));
        m_postPayload = Encoding.UTF8.GetBytes(content);
    }

    private readonly string m_url;
    private readonly byte[] m_postPayload;

    /// <summary>
    /// Url passed as App.Parameter("StoreSignInServerUrl").
    /// Navigate to this after you've posted the content in POSTPayload.
    /// </summary>
    public string Url
    {
      get
      {
        return m_url;
      }
    }

    /// <summary>
    /// Payload to post to the Url. Format dependant on the sign in method.
    /// </summary>
    public byte[] PostPayload
    {
      get
      {
        return m_postPayload;
      }
    }
  }
}
