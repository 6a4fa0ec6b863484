/*
 * Runs a local HTTP test server around one gateway. /start builds a payment from query values and
 * either redirects the browser to the forward URL the gateway recorded or writes out the result;
 * /callback hands the query and form body to the gateway; /return ends the flow. Requests are
 * served one at a time, any exception becomes a 500 carrying its message, and transactions the
 * gateway reports are traced.
 */
using ALBELOR;
using ALBELOR.Net;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;


namespace GarreMex.Payment
{
	public static class PaymentEngine
	{
		public static void TestListen(string port, IGateway gateway)
		{
			string url = $"http://localhost:{port}/";

			var listener = new HttpListener();

			listener.Prefixes.Add(url);

			listener.Start();

			// Set before the loop starts, so a callback's transaction is traced as a line such as
			// "HiPay transaction Order 42 INV-7 Validated", which the tests wait for.
			gateway.OnTransaction = info => Trace.WriteLine($"{gateway.Name} transaction {info.Reference} {info.State}");

			Trace.WriteLine($"{gateway.Name} listening on {url}");

			while (true)
			{
				HttpListenerContext context = listener.GetContext();

				string text;

				try
				{
					text = Answer(context, url, gateway);
				}
				catch (Exception e)
				{
					context.Response.StatusCode = 500;

					text = e.Message;
				}

				context.Response.Close(Encoding.UTF8.GetBytes(text), false);
			}
		}

		static string Answer(HttpListenerContext context, string url, IGateway gateway)
		{
			var query = context.Request.QueryString;

			switch (context.Request.Url.AbsolutePath)
			{
				case "/start":
					// The amount is parsed with invariant culture, so 1234.50 reads the same under
					// any locale; a missing amount or an unknown language throws and ends as a
					// 500.
					var request = new StartPaymentRequest
					{
						IdPayment = Guid.NewGuid().ToString(),
						Info = new PaymentInfo
						{
							Amount = decimal.Parse(query["amount"], CultureInfo.InvariantCulture),
							Language = Enum.Parse<Languages>(query["language"]),
							Description = query["description"],
							InvoiceNumber = query["invoice"]
						},
						ReturnUrl = url + "return",
						CallbackUrl = url + "callback"
					};

					TransactionResult result = gateway.StartPayment(request);

					// Only a delegated result redirects, to the URL the gateway stored through
					// request.Forward; any other result is written out through its ToString.
					if (!(result is TransactionDelegated))
						return result.ToString();

					context.Response.Redirect(request.ForwardUrl);

					return "";

				case "/callback":
					using (var reader = new StreamReader(context.Request.InputStream))
					{
						return gateway.HandleCallback(new HttpRequest(context.Request.Url.Query, reader.ReadToEnd())).Text;
					}

				case "/return":
					return "payment finished";
			}

			context.Response.StatusCode = 404;

			return "not found";
		}
	}
}
