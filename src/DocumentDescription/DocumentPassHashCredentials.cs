/*
 * Credentials holding a username and a password: the parameterless form keeps both empty and
 * reports IsSet false, while the two-argument form reports IsSet true.
 */
namespace TormeRa.DocumentDescription
{
	
	public class DocumentPassHashCredentials : DocumentPassword
	{
		private readonly string m_username;
		private readonly string m_password;


		public string Username => this.m_username;

		public string Password => this.m_password;

		public DocumentPassHashCredentials() : base(false)
		{
			this.m_username = string.Empty;
			this.m_password = string.Empty;
		}

		public DocumentPassHashCredentials(string username, string password) : base(true)
		{
			this.m_username = username;
			this.m_password = password;
		}
	}
}
