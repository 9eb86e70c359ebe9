/*
 * Holds constants for HTTP/1.1 message text: numeric status codes, header separators, the protocol
 * name and request method names.
 */
namespace Princess.Utils.Web
{
    public class Http
    {
		public enum StatusCode
		{
			OK = 200,
			NOT_FOUND = 404,
			BAD_REQUEST = 500
		}
	 	/// <summary>
	 	/// In HTTP/1.1, header lines end in CRLF and a colon plus space separates each header name
	 	/// from its value.
	 	/// </summary>
	 	public const string HeaderLineSpliter = "\r\n";
		public const string HeaderValueSpliter = ": ";
		public const string Protocol = "HTTP/1.1";
	}

    public class HttpMethods
    {
		public const string GET  = "GET";
		public const string POST = "POST";
		public const string PUT = "PUT";
		public const string PATCH = "PATCH";
		public const string UPDATE = "UPDATE";
		public const string DELETE = "DELETE";
	}
}
