/*
 * Connects the payment engine to HiPay. StartPayment calls the SOAP "generate" operation through
 * SOAPTools2, takes the returned redirect URL, and forwards the customer there. HandleCallback
 * later checks an MD5 hash over the callback fields and reports the resulting state through
 * OnTransaction. Every setting is read from Config.Default on each access, so TestMode switches
 * the SOAP and REST hosts together.
 */
using ALBELOR;
using ALBELOR.Net;
using ALBELOR.Sys;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;


namespace GarreMex.Payment.HiPay
{
	public class Gateway : IGateway
	{
		const string LiveRestURL = "https://merchant.hipaywallet.com/api";
		
		const string TestRestURL = "https://test-merchant.hipaywallet.com/api";
		
		const string PrefixTextInTestMode = "TEST";

		/// <summary>
		/// Set from the latest callback's status_id and read straight away to pick the transaction
		/// state.
		/// </summary>
		string StatusId = null;

		public override string ToString()
		{
			return Name;
		}

		public bool Active
		{
			get
			{
				return Config.Default.Active;
			}
		}

		public PaymentMethod[] PaymentMethods
		{
			get
			{
				return [PaymentMethod.CreditCard];
			}
		}

		public string Name
		{
			get
			{
				return "HiPay";
			}
		}

		public string ProviderCode
		{
			get
			{
				return "hipay";
			}
		}

		public Action<TransactionInfo> OnTransaction
		{
			private get;set;
		}

		/// <summary>
		/// Languages without a mapping fall back to en_GB, the same as English.
		/// </summary>
		static string GetLocaleFromLanguage(Languages language)
		{
			switch (language)
			{
				case Languages.German:
					return "de_DE";

				case Languages.English:
					return "en_GB";

				case Languages.Spanish:
					return "es_ES";

				case Languages.French:
					return "fr_FR";

				case Languages.Italian:
					return "it_IT";

				case Languages.Dutch:
					return "nl_BE";

				case Languages.Portuguese:
					return "pt_PT";

				default:
					return "en_GB";
			}
		}

		/// <summary>
		/// The result is delegated because the outcome only arrives later through HandleCallback.
		/// </summary>
		public TransactionResult StartPayment(StartPaymentRequest request)
		{
			var url = GeneratePaymentUrl(request);

			Trace.WriteLine($"{GetType().Name} {url}");

			request.Forward(url);

			return new TransactionDelegated();
		}

		string RestURL
		{
			get
			{
				if (TestMode)
				{
					return TestRestURL;
				}

				return LiveRestURL;
			}
		}

		bool TestMode
		{
			get
			{
				return Config.Default.TestMode;
			}
		}

		/// <summary>
		/// Fetches the user-account resource twice and traces each body. The first request uses
		/// WebClient credentials; the second uses a hand-built Basic Authorization header whose
		/// credentials are encoded as ISO-8859-1 before Base64.
		/// </summary>
		public void GetAccountInfo()
		{
			using (WebClient client = new WebClient { Credentials = new NetworkCredential(Login, Password) })
			{
				Trace.WriteLine(client.DownloadString(RestURL + "/user-account"));
			}

			HttpWebRequest request = SOAPTools2.CreateRequestForUrl(RestURL + "/user-account");

			string credentials = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(Login + ":" + Password));

			request.Headers.Add("Authorization", "Basic " + credentials);

			request.ContentType = "application/json;charset=UTF-8";

			request.Accept = "gzip,deflate";

			request.Headers.Add("Cache-Control: no-cache");

			request.Headers.Add("Pragma: no-cache");

			using (Stream stream = request.GetResponse().GetResponseStream())
			{
				using (StreamReader streamReader = new StreamReader(stream))
				{
					Trace.WriteLine(streamReader.ReadToEnd());
				}
			}
		}

		string Login
		{
			get
			{
				return Config.Default.Login;
			}
		}

		string Password
		{
			get
			{
				return Config.Default.Password;
			}
		}

		string WebSiteId
		{
			get
			{
				return Config.Default.WebSiteId;
			}
		}

		string CategoryId
		{
			get
			{
				return Config.Default.CategoryId;
			}
		}

		/// <summary>
		/// Calls the SOAP generate operation and returns the redirectUrl from the reply. The amount
		/// is formatted with two decimals in invariant culture, so 12.5 is sent as "12.50". The
		/// execution time uses the local clock.
		/// </summary>
		public string GeneratePaymentUrl(StartPaymentRequest request)
		{
			PaymentInfo paymentInfo = request.Info;

			var now = DateTime.Now;

			string serviceUrl = $"{GatewayURL}soap/payment-v2";

			string returnUrl = request.ReturnUrl;

			var soapRequest = SOAPTools2.GetRequest(serviceUrl, "generate", new Dictionary<string, object>
			{
				{ "wsLogin", Login },
				{ "wsPassword", Password },
				{ "websiteId", WebSiteId },
				{ "categoryId", CategoryId },
				{ "currency", "EUR" },
				{ "amount", paymentInfo.Amount.ToString("F2", CultureInfo.InvariantCulture) },
				{ "rating", "ALL" },
				{ "locale", GetLocaleFromLanguage(language: paymentInfo.Language) },
				{ "customerIpAddress", "1.2.3.4" },
				{ "executionDate", now.ToString(@"yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) },
				{ "manualCapture", "0" },
				{ "description", request.IdPayment },
				{ "urlCallback", request.CallbackUrl },
				{ "urlAccept", returnUrl },
				{ "urlDecline", returnUrl },
				{ "urlCancel", returnUrl },
				{ "merchantReference", paymentInfo.DescriptionWithInvoiceNumber() }
			});

			XmlDocument xmlDocument = SOAPTools2.Action(serviceUrl, "generate", soapRequest);

			var code = GetXMLValue(xmlDocument, "code");

			// Any code other than "0" throws with the reply's description, including a missing
			// code element, which gives null.
			if (code != "0")
				throw new Exception("error " + code + " starting payment: " + GetXMLValue(xmlDocument, "description"));

			return GetXMLValue(xmlDocument, "redirectUrl");
		}

		/// <summary>
		/// Returns the inner text of the first element with this name anywhere in the document, or
		/// null when there is none.
		/// </summary>
		public static string GetXMLValue(XmlDocument doc, string name)
		{
			return doc.SelectSingleNode("//" + name)?.InnerText;
		}

		static string TestModeDataPrefix(bool testMode)
		{
			if (testMode)
			{
				return PrefixTextInTestMode;
			}

			return "";
		}

		/// <summary>
		/// Base URL for the SOAP payment endpoint. GeneratePaymentUrl appends soap/payment-v2
		/// directly, so the value must keep its trailing slash.
		/// </summary>
		public string GatewayURL
		{
			get
			{
				if (TestMode)
				{
					return "https://test-ws.hipay.com/";
				}

				return "https://ws.hipay.com/";
			}
		}

		public string HashKey
		{
			get
			{
				return Config.Default.HashKey;
			}
		}

		static string GetTransactionCode(TransactionState state)
		{
			switch (state)
			{
				case TransactionState.Validated:
					return "200";

				case TransactionState.Cancelled:
					return "300";

				case TransactionState.Pending:
					return "150";
			}

			return "0";
		}

		/// <summary>
		/// Codes that are not listed, including null, fall through to Cancelled; "0" counts as
		/// Pending.
		/// </summary>
		static TransactionState GetTransactionStatus(string transactionCode)
		{
			switch (transactionCode)
			{
				case "200":
				case "210":
					return TransactionState.Validated;

				case "150":
				case "100":
				case "0":
					return TransactionState.Pending;

				case "700":
				case "710":
					return TransactionState.Pending;

				case "350":
				case "308":
					return TransactionState.Cancelled;

				case "305":
				case "309":
					return TransactionState.Cancelled;

				case "301":
				case "152":
				case "310":
				case "300":
				case "351":
				case "154":
				case "156":
					return TransactionState.Cancelled;
			}

			return TransactionState.Cancelled;
		}

		/// <summary>
		/// Accepts only 14-digit year-to-second text; anything else, including null, yields
		/// defaultValue.
		/// </summary>
		static DateTime ParseDate(string text, DateTime defaultValue)
		{
			DateTime date;

			if (DateTime.TryParseExact(text, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        		return date;

			return defaultValue;
		}

		/// <summary>
		/// Any exception becomes a response whose body is the exception message; this includes a
		/// hash mismatch or an unset OnTransaction. Otherwise the body is "ok".
		/// </summary>
		public HttpResponse HandleCallback(HttpRequest request)
		{
			try
			{
				var parameters = request.Parameters;
				
				string hash  = parameters["hash"];
				string transactionId = parameters["transaction_id"];
				string currency = parameters["currency"];
				string amount = parameters["amount"];
				string reference = parameters["ref"];
				string status = parameters["status"];
				bool testMode = parameters["is_test"] == "1";
				
				// The expected hash is an MD5 over these fields joined in this fixed order, with
				// HashKey last and a "TEST" prefix when is_test is "1". The hash covers the status
				// field, while the reported state comes from status_id.
				string myHash = Tools.GetMD5Hash($"{TestModeDataPrefix(testMode)}{transactionId}{currency}{amount}{reference}{status}{HashKey}", true);

				_ = parameters["site_id"];
				
				StatusId = parameters["status_id"];

				if (myHash != hash)
					throw new Exception("broken hash");

				OnTransaction(new TransactionInfo { Reference = reference, TransactionId = transactionId, State = GetTransactionStatus(StatusId) });
			}
			catch (Exception e)
			{
				return new HttpResponse(e.Message);
			}

			return new HttpResponse("ok");
		}
	}
}
