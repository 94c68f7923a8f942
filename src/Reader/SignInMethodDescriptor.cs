/*
 * Reads the method and type attributes of one sign-in element, plus its text, and flags methods
 * that should be hidden. The display name falls back to the method when the element has no text. A
 * method matching an entry in s_removeMethods, ignoring case, sets Hide. Every value is fixed at
 * construction.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace TormeRa.Reader
{
  /// <summary>
  /// Describes a sign-in method read from an XML element; methods in a fixed list are marked as hidden.
  /// </summary>
  public class SignInMethodDescriptor
  {
    public SignInMethodDescriptor(XElement signInElement)
    {
      if (signInElement == null)
      {
        throw new ArgumentNullException("Parametr 'signInElement' should not be null.");
      }

      XAttribute methodAttribute = signInElement.Attribute("method");
      if (methodAttribute != null)
      {
        // A missing attribute leaves the field null.
        m_method = methodAttribute.Value;
      }

      XAttribute typeAttribute = signInElement.Attribute("type");
      if (typeAttribute != null)
      {
        m_type = typeAttribute.Value;
      }

      m_name = signInElement.Value;
      if (string.IsNullOrEmpty(m_name))
      {
        // Example: an element with method attribute Google and no text gets the Name Google and
        // Hide true.
        m_name = m_method;
      }

      m_hide = false;
      foreach (var hideMethod in s_removeMethods)
      {
          // With ignoreCase set to true, string.Compare treats a null method as unequal to every
          // entry, so an element without a method attribute is never hidden.
          if (string.Compare(m_method, hideMethod, true) == 0)
          {
              m_hide = true;
          }
      }
    }

    private static string[] s_removeMethods = new string[]{"anonymous", "Google"};

    private readonly string m_method;
    public string Method
    {
      get
      {
        return m_method;
      }
    }
    private readonly string m_type;
    public string Type
    {
      get
      {
        return m_type;
      }
    }

    private readonly string m_name;
    public string Name
    {
      get
      {
        return m_name;
      }
    }

    private readonly bool m_hide;
    public bool Hide
    {
      get
      {
        return m_hide;
      }
    }

  }


}
