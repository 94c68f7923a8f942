/*
 * Single-text password: IsSet is true only when it is built with a text, and the default keeps the
 * text empty.
 */
namespace TormeRa.DocumentDescription
{
	
	public class DocumentSimplePassword : DocumentPassword
	{
		private readonly string m_text;

		public string Text => this.m_text;

		public DocumentSimplePassword() : base(false)
		{
			this.m_text = string.Empty;
		}

		public DocumentSimplePassword(string text) : base(true)
		{
			this.m_text = text;
		}
	}

	
}
