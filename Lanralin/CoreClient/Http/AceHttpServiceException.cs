using System;

namespace Lanralin.CoreClient.Http
{
	/// <summary>
	/// A failed call of an HTTP service function (web, IO or timeout error); the cause is the inner exception.
	/// </summary>
	[Serializable]
	public class AceHttpServiceException : AceException
	{
		public AceHttpServiceException(string s, Exception innerException)
			: base(s, innerException)
		{
		}
	}
}
