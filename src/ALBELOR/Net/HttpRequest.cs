/*
 * Merges a URL query string and a url-encoded form body into one Parameters map. The form is
 * parsed second, so a name found in both keeps the form's value, and a name repeated within one
 * source gives its values joined by commas.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;


namespace ALBELOR.Net
{
	public class HttpRequest
	{
		public Dictionary<string, string> Parameters = new Dictionary<string, string>();

		public HttpRequest(string query, string form)
		{
			foreach (NameValueCollection fields in new[] { HttpUtility.ParseQueryString(query), HttpUtility.ParseQueryString(form) })
			{
				foreach (string name in fields)
				{
					Parameters[name] = fields[name];
				}
			}
		}
	}
}
