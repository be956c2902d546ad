namespace ValsaVio.Client.Network {

	/// <summary>
	/// The request and result header prefixes the framework recognizes.
	/// </summary>
	public class RequestHeaders {

		/// <summary>
		/// Header prefix for Request Parameters
		/// </summary>
		public const string HEADER_PARAM_PREFIX = "X-ZZParameter";

		/// <summary>
		/// Header prefix for Result Values
		/// </summary>
		public const string HEADER_RESULT_PREFIX = "X-ZZResult";

	}


	/// <summary>
	/// The MimeType strings the framework recognizes.
	/// </summary>
	public class MimeType {
		/// <summary>
		/// None is null, so a request bound with it carries no content type.
		/// </summary>
		public const string None     = null;
		public const string Text     = "text/plain";
		public const string Xml      = "text/xml";
		/// <summary>
		/// Image is a type prefix, not a complete MIME type.
		/// </summary>
		public const string Image    = "image";
		public const string Gif      = "image/gif";
		public const string JPeg     = "image/jpeg";
		/// <summary>
		/// Tile and Binary share one string, so the content type cannot tell them apart.
		/// </summary>
		public const string Tile     = "application/octet-stream";
		public const string Binary   = "application/octet-stream";
		public const string Form     = "application/x-www-form-urlencoded";
		
		public const string StoreXML = "application/welreto-store-xml";
	}


}
