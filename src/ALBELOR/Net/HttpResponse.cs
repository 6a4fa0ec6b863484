/*
 * Holds the text a gateway answers a callback with, written back as the response body.
 */
namespace ALBELOR.Net
{
	public class HttpResponse
	{
		public string Text;

		public HttpResponse(string text)
		{
			Text = text;
		}
	}
}
