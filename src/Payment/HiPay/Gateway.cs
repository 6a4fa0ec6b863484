/*
 * Connects payments to HiPay: StartPayment sends a SOAP "generate" call built from the request and
 * forwards the shopper to the redirect URL it returns, while HandleCallback checks an MD5
 * signature over the callback fields. Credentials, test mode and the hash key are read from
 * Config.Default on each access, so replacing that instance changes every later call. Test mode
 * switches the REST host, the SOAP host and the hash prefix together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using ACL.Net;
using ALBELOR.Sys;

namespace Payment.HiPay
{
	public class Gateway : IGateway
	{
		const string LiveRestURL = "https://merchant.hipaywallet.com/api";
		const string TestRestURL = "https://test-merchant.hipaywallet.com/api";
		bool TestMode { get { return Config.Default.TestMode; } }
		string RestURL { get { return TestMode ? TestRestURL:LiveRestURL; } }
		string Login { get { return Config.Default.Login; } }
		string Password { get { return Config.Default.Password; } }
		string WebSiteId { get { return Config.Default.WebSiteId; } }
		string CategoryId { get { return Config.Default.CategoryId; } }

		const string PrefixTextInTestMode = "TEST";
		
		public override string ToString() { return Name; }

		public bool Active => Config.Default.Active;
		public PaymentMethod[] PaymentMethods => new PaymentMethod[]{ PaymentMethod.CreditCard };
		public string Name => "HiPay";
		public string ProviderCode => "hipay";

		public Action<TransactionInfo> OnTransaction { private get; set; }

		/// <summary>
		/// Languages not listed here fall back to en_GB; Dutch maps to the Belgian locale nl_BE.
		/// </summary>
		static string GetLocaleFromLanguage(Languages language)
		{
			switch (language)
			{
				case Languages.French : return "fr_FR";
				case Languages.English : return "en_GB";
				case Languages.German : return "de_DE";
				case Languages.Italian : return "it_IT";
				case Languages.Spanish : return "es_ES";
				case Languages.Dutch : return "nl_BE";
				case Languages.Portuguese : return "pt_PT";
				default : return "en_GB";
			}
		}

		public void StartPayment(StartPaymentRequest request)
		{
			var url=GeneratePaymentUrl( request ) ;

			Trace.WriteLine($"{GetType().Name} {url}");

			request.Forward(url);
		}	

		/// <summary>
		/// Fetches the account details twice, once through WebClient with NetworkCredential and
		/// once with a hand-built Basic header; both responses go only to Trace and nothing is
		/// returned.
		/// </summary>
		public void GetAccountInfo()
		{
			using WebClient client=new WebClient() {
				Credentials=new NetworkCredential(Login,Password)
			};
		
			string restUrl=RestURL+"/user-account";
		
			string json=client.DownloadString(restUrl);
		
			Trace.WriteLine(json);
		
			 var request=SOAPTools2.CreateRequestForUrl(restUrl);
			 // Base64 of "login:password" encoded as ISO-8859-1, so login "a" and password "b"
			 // give "Basic YTpi".
			 var encoded=System.Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(Login+":"+Password));
			 request.Headers.Add("Authorization", "Basic "+encoded);
			 request.ContentType = "application/json;charset=UTF-8";
			 request.Accept = "gzip,deflate";
			 request.Headers.Add("Cache-Control: no-cache");
			 request.Headers.Add("Pragma: no-cache");
			
			 using(Stream stream = request.GetResponse().GetResponseStream()) 
			 {
			 	using(var streamReader = new StreamReader(stream))
			 	{
			 		var result=streamReader.ReadToEnd();
			 		Trace.WriteLine(result);
			 	}
			 }
		}	
		
		/// <summary>
		/// Written by HandleCallback and shared by every callback handled by this instance, so it
		/// holds only the last status_id seen.
		/// </summary>
		string StatusId;
		
		/// <summary>
		/// The amount is formatted with two decimals in invariant culture, so 12.5 becomes "12.50";
		/// executionDate uses local time. The same return URL serves accept, decline and cancel.
		/// </summary>
		public string GeneratePaymentUrl( StartPaymentRequest request )
		{
			var info=request.Info;
			
			var now=DateTime.Now;
						
			string url = GatewayURL + "soap/payment-v2";
			
			string actualReturnUrl= request.ReturnUrl;
			
			var webMethod="generate";
			
			var paramValues=new Dictionary<string,object>
			{
				{"wsLogin",Login},
				{"wsPassword",Password},
				{"websiteId",WebSiteId},
				{"categoryId",CategoryId},
				{"currency","EUR"},
				{"amount",info.Amount.ToString("F2",CultureInfo.InvariantCulture)}, 
				{"rating","ALL"},
				{"locale",GetLocaleFromLanguage(info.Language)},
				{"customerIpAddress","1.2.3.4"},
				{"executionDate",now.ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture)},
				{"manualCapture","0"},
				{"description",request.IdPayment},	
				{"urlCallback",request.CallbackUrl}, 
				{"urlAccept",actualReturnUrl}, 		
				{"urlDecline",actualReturnUrl}, 		
				{"urlCancel",actualReturnUrl}, 	
				{"merchantReference",info.Description}, 	
			};
			
			 var paramList=SOAPTools2.GetRequest(url,webMethod,paramValues);
			 
			 var result=SOAPTools2.Action(url,webMethod,paramList);
			 
			 string code=GetXMLValue(result,"code");
			 
			 // Any code other than "0", including a missing code element (null), throws with the
			 // response description.
			 if(code!="0")
			 {
			 	throw new Exception("error "+code+" starting payment: "+GetXMLValue(result,"description"));
			 }
			 				
			 string RedirectUrl=GetXMLValue(result,"redirectUrl");

			 return RedirectUrl;		
		}
		
		/// <summary>
		/// Returns the inner text of the first element matching the XPath "//name" anywhere in the
		/// document, or null when none matches.
		/// </summary>
		public static string GetXMLValue(XmlDocument doc, string name)
		{
			return doc.SelectSingleNode("//"+name)?.InnerText;
		}
		
		/// <summary>
		/// Test callbacks put "TEST" in front of the hashed string; live ones add nothing.
		/// </summary>
		static string TestModeDataPrefix(bool testMode)
		{
			return testMode ? PrefixTextInTestMode : "";
		}	

		public string GatewayURL => TestMode ? "https://test-ws.hipay.com/" : "https://ws.hipay.com/";
		
		public string HashKey => Config.Default.HashKey;

		/// <summary>
		/// Inverse of GetTransactionStatus for three states; any other state yields "0", which
		/// GetTransactionStatus reads back as Pending.
		/// </summary>
		static string GetTransactionCode( TransactionState state )
		{
			switch (state)
			{
				case TransactionState.Ok: return "200";
 				case TransactionState.Cancelled: return "300";
				case TransactionState.Pending: return "150";
			}

			return "0";
		}

		/// <summary>
		/// Unlisted codes, null included, fall through to Cancelled, so only "200" and "210" yield
		/// Ok.
		/// </summary>
		static TransactionState GetTransactionStatus( string transactionCode )
		{
			switch (transactionCode)
			{
				case "200": case "210" : return TransactionState.Ok;
				case "0" : case "100" : case "150": return TransactionState.Pending;
				case "700": case "710" : return TransactionState.Pending;
				case "300": case "301" : case "310" : return TransactionState.Cancelled;
				case "350": case "351" : case "305": case "309": return TransactionState.Cancelled;
				case "151": case "152": case "154": case "156": return TransactionState.Cancelled;
			}

			return TransactionState.Cancelled;
		}

		/// <summary>
		/// Accepts exactly the 14-digit yyyyMMddHHmmss form; any other text, null included, returns
		/// defaultValue.
		/// </summary>
		static DateTime ParseDate( string text, DateTime defaultValue )
		{
			DateTime value;

			if (DateTime.TryParseExact( text, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out value ))
			{
				return value;
			}
			else
			{
				return defaultValue;
			}
		}		

		/// <summary>
		/// The expected hash is MD5 over the optional test prefix, transaction_id, currency,
		/// amount, ref, status and the configured hash key, in that order. Any exception, a hash
		/// mismatch included, becomes a response whose body is the exception message; otherwise the
		/// body is "ok".
		/// </summary>
		public HttpResponse HandleCallback( HttpRequest request )
		{
			try
			{
				var values=new Dictionary<string, string>();
				
				var paramHash=values["hash"];
				var paramTransactionId=values["transaction_id"];
				var paramCurrency=values["currency"];
				var paramAmount=values["amount"];
				var paramRef=values["ref"];
				var paramStatus=values["status"];
				var paramIsTest=values["is_test"];

				var calculatedHash= Tools.GetMD5Hash
				(
					$"{TestModeDataPrefix(paramIsTest=="1")}{paramTransactionId}{paramCurrency}{paramAmount}{paramRef}{paramStatus}{HashKey}",
					true
				);
				
				var paramSiteId=values["site_id"];
				
				// Stored before the hash comparison, so a callback with a wrong hash still updates
				// StatusId.
				StatusId=values["status_id"];
				
				if (calculatedHash!=paramHash) throw new Exception("broken hash");
			}
			catch (Exception e)
			{
				return new HttpResponse(e.Message);
			}
			
			return new HttpResponse("ok");
		}		
	}
}
