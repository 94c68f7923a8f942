/*
 * Base credential type that records only whether a password was supplied; the parameterless
 * constructor means unset.
 */
namespace TormeRa.DocumentDescription
{
	public class DocumentPassword
	{
		private readonly bool m_isSet;

		public bool IsSet => this.m_isSet;

		public DocumentPassword()
		{
			this.m_isSet = false;
		}

		public DocumentPassword(bool isSet)
		{
			this.m_isSet = isSet;
		}
	}
}
