/*
 * Builds SOAP envelopes by recursively turning .NET values into XML element text, then posts them
 * over HTTP and parses the reply into an XmlDocument. Callers pass their payload to GetRequest,
 * which places the GetParameters output inside the operation element, and then hand that string to
 * Action with the same URL and operation name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;


namespace ALBELOR.Sys
{
	public class SOAPTools2
	{
		/// <summary>
		/// Wraps a class's serialized fields in an outer element; a null Name means the class name
		/// is used.
		/// </summary>
		[AttributeUsage(AttributeTargets.Class)]
		public class EntityNameAttribute : Attribute
		{
			public string Name;

			public EntityNameAttribute(string name = null)
			{
				Name = name;
			}
		}

		/// <summary>
		/// Renders obj as XML fragments recursively. The case order matters: string is itself
		/// IEnumerable, so it must be matched before the sequence case.
		/// </summary>
		public static string GetParameters(object obj)
		{
			switch (obj)
			{
				case null:
					return "";

				case string s:
					return WebUtility.HtmlEncode(s);

				case int i:
					return i.ToString();

				case decimal d:
					return d.ToString(CultureInfo.InvariantCulture);

				// Only KeyValuePair<string, object> matches here, so a Dictionary<string, object>
				// becomes one element per entry; for example, {"amount", "9.50"} gives
				// <amount>9.50</amount>.
				case KeyValuePair<string, object> kv:
					return $"<{kv.Key}>{GetParameters(kv.Value)}</{kv.Key}>";

				case IEnumerable ie:
					return string.Join(Environment.NewLine, ie.Cast<object>().Select(GetParameters));
			}

			Type objectType = obj.GetType();

			// Value types not matched above end up here and throw. These include bool, double, or
			// a KeyValuePair with other type arguments, such as the entries of a
			// Dictionary<string, string>.
			if (objectType.IsValueType)
				throw new Exception("unhandled soap value type " + objectType);

			FieldInfo[] fieldInfos = objectType.GetFields();

			string parameters = string.Join(Environment.NewLine, fieldInfos.Select(f => $"<{f.Name}>{GetParameters(f.GetValue(obj))}</{f.Name}>" ));

			EntityNameAttribute entityNameAttribute = objectType.GetCustomAttributes(true).OfType<EntityNameAttribute>().FirstOrDefault();

			if (entityNameAttribute != null)
			{
				string entityName = entityNameAttribute.Name ?? objectType.Name;

				return $"<{entityName}>{parameters}</{entityName}>";
			}

			return parameters;
		}

		public static string GetRequest(string serviceUrl, string operation, object parameters)
		{
			return $"<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"{serviceUrl}\">\n   \t<SOAP-ENV:Body>\n   \t  <ns1:{operation}>\n   \t   <parameters>\n            {GetParameters(parameters)}\n   \t   </parameters>\n   \t  </ns1:{operation}>\n   \t</SOAP-ENV:Body>\n</SOAP-ENV:Envelope>";
		}

		public static HttpWebRequest CreateRequestForUrl(string serviceUrl)
		{
			var request = (HttpWebRequest)WebRequest.Create(serviceUrl);

			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

			return request;
		}

		/// <summary>
		/// Sends soapRequest as a UTF-8 POST. ContentLength is the encoded byte count, so non-ASCII
		/// text is measured correctly. A non-success HTTP status makes GetResponse throw a
		/// WebException, and a reply that is not XML makes LoadXml throw.
		/// </summary>
		public static XmlDocument Action(string serviceUrl, string operation, string soapRequest)
		{			
			var request = CreateRequestForUrl(serviceUrl);

			request.ContentType = "text/xml; charset=\"utf-8\"";

			request.Headers.Add("Accept-Encoding: gzip, deflate");

			request.Method = "POST";

			request.Headers.Add($"SOAPAction: \"{serviceUrl}#{operation}\"");

			System.Diagnostics.Trace.WriteLine(serviceUrl);

			byte[] requestData = Encoding.UTF8.GetBytes(soapRequest);

			request.ContentLength = requestData.Length;

			using (Stream requestStream = request.GetRequestStream())
				requestStream.Write(requestData, 0, requestData.Length);

			using (WebResponse response = request.GetResponse())
			{
				using (var responseReader = new StreamReader(response.GetResponseStream()))
				{
					string responseText = responseReader.ReadToEnd();

					System.Diagnostics.Trace.WriteLine(responseText);

					var xmlDoc  = new XmlDocument();

					xmlDoc.LoadXml(responseText);

					return xmlDoc;
				}
			}
		}
	}
}
