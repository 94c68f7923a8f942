/*
 * Holds the store sign-in parameters between the moment credentials are entered and the moment
 * they are used. SetSignInParameters builds them only when a server URL is configured.
 * GetSignInParameters hands them out once and clears them, so a second call returns null until
 * they are set again.
 */
using System.Linq;
using System.Text;
using TormeRa.Pages;

namespace TormeRa.Reader
{
  /// <summary>
  /// Key component in integrating store user accounts with the reader itself.
  /// Holds the sign-in parameters built from the user ID and password until they are fetched once.
  /// </summary>
  public class StoreSignInManager
  {
    private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Indicates whether store sign-in is enabled (a StoreSignInServerUrl is configured).
    /// </summary>
    public bool IsEnabled
    {
      get
      {
        // Read from the app strings on every access, so a changed setting takes effect without
        // rebuilding this object.
        return string.IsNullOrEmpty(App.GetString("StoreSignInServerUrl")) == false;
      }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    public StoreSignInManager()
    {
    }

    private SignInParameters m_signInParameters;

    /// <summary>
    /// Creates the sign-in parameters for the given credentials, if store sign-in is enabled.
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <param name="password">The password.</param>
    public void SetSignInParameters(string userId, string password)
    {
      log.Info("SetSignInParameters() userId:{0}", userId);

      // When sign-in is disabled, any parameters set earlier are left as they were, because the
      // field is not cleared on this path.
      if(IsEnabled == false)
      {
        log.Debug("  IsEnabled=false (no StoreSignInServerUrl set - skipping SignInParameters)");
        return;
      }

      m_signInParameters = new SignInParameters(App.GetString("StoreSignInServerUrl"), userId, password);
    }

    /// <summary>
    /// Get the SignInParameters object (initialized in the SetSignInParameters method) and then reset m_signInParameters member.
    /// </summary>
    /// <returns>The current sign-in parameters, or null if none are set.</returns>
    public SignInParameters GetSignInParameters()
    {
      // Taking and clearing the field in one step keeps the credentials payload here only until
      // its first use.
      var toReturn = m_signInParameters;
      m_signInParameters = null;
      return toReturn;
    }
  }
}
