// Stand-in for HiPay's servers, written from the gateway's calls: an HTTPS proxy that serves the account
// and payment-v2 calls itself, inside the tunnel, with a self-signed certificate, and the payer's payment page.
// Arguments: PORT LOGIN PASSWORD CERTFILE HASHKEY, HASHKEY being the merchant's secret that signs each callback.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml;


namespace HiPayStub
{
	class Program
	{
		static readonly string[] Hosts = ["merchant.hipaywallet.com", "test-merchant.hipaywallet.com", "ws.hipay.com", "test-ws.hipay.com"];

		static readonly ConcurrentDictionary<string, Payment> Payments = new ConcurrentDictionary<string, Payment>();

		static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });

		static string Port;

		static string Login;

		static string Password;

		static string HashKey;

		static X509Certificate2 Certificate;

		static void Main(string[] args)
		{
			Port = args[0];

			Login = args[1];

			Password = args[2];

			Certificate = CreateCertificate(args[3]);

			HashKey = args[4];

			var listener = new TcpListener(IPAddress.Loopback, int.Parse(Port));

			listener.Start();

			Console.WriteLine($"HiPay stand-in listening on 127.0.0.1:{Port}");

			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();

				new Thread(() => Serve(client)).Start();
			}
		}

		static X509Certificate2 CreateCertificate(string path)
		{
			var request = new CertificateRequest("CN=HiPay stand-in", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

			var names = new SubjectAlternativeNameBuilder();

			foreach (string host in Hosts)
				names.AddDnsName(host);

			request.CertificateExtensions.Add(names.Build());

			X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

			File.WriteAllText(path, certificate.ExportCertificatePem());

			return certificate;
		}

		static void Serve(TcpClient client)
		{
			try
			{
				using (client)
				{
					Stream stream = client.GetStream();

					string host = null;

					for (string line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
					{
						string[] requestLine = line.Split(' ');

						var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

						for (string header = ReadLine(stream); !string.IsNullOrEmpty(header); header = ReadLine(stream))
						{
							string[] parts = header.Split(':', 2);

							headers[parts[0]] = parts[1].Trim();
						}

						byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];

						stream.ReadExactly(body);

						if (requestLine[0] != "CONNECT")
						{
							Answer(stream, requestLine[0] + " " + requestLine[1], headers, Encoding.UTF8.GetString(body), host);
						}
						else if (Hosts.Contains(host = requestLine[1].Split(':')[0]))
						{
							stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));

							var tunnel = new SslStream(stream);

							tunnel.AuthenticateAsServer(Certificate);

							stream = tunnel;
						}
						else
						{
							Write(stream, "403 Forbidden", "text/plain", "not a HiPay host");

							return;
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		static string ReadLine(Stream stream)
		{
			var line = new StringBuilder();

			for (int c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
			{
				if (c < 0)
					return null;

				line.Append((char)c);
			}

			return line.ToString().TrimEnd('\r');
		}

		static void Write(Stream stream, string status, string contentType, string body, string headers = "")
		{
			byte[] content = Encoding.UTF8.GetBytes(body);

			stream.Write(Encoding.UTF8.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {content.Length}\r\n{headers}\r\n"));

			stream.Write(content);
		}

		static void Answer(Stream stream, string request, Dictionary<string, string> headers, string body, string host)
		{
			if (request == "GET /api/user-account" && host != null)
			{
				headers.TryGetValue("Authorization", out string authorization);

				if (authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Login + ":" + Password)))
				{
					Write(stream, "401 Unauthorized", "text/plain", "wrong login or password", "WWW-Authenticate: Basic realm=\"HiPay\"\r\n");

					return;
				}

				decimal balance = Payments.Values.Where(p => p.Paid).Sum(p => decimal.Parse(p.Fields["amount"], CultureInfo.InvariantCulture));

				Write(stream, "200 OK", "application/json", JsonSerializer.Serialize(new { login = Login, currency = "EUR", balance }));
			}
			else if (request == "POST /soap/payment-v2" && host != null && headers.GetValueOrDefault("SOAPAction", "").EndsWith("#generate\""))
			{
				Write(stream, "200 OK", "text/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><generateResponse><generateResult>" + Generate(body, host) + "</generateResult></generateResponse></SOAP-ENV:Body></SOAP-ENV:Envelope>");
			}
			else if (request.StartsWith("GET /payment/") && host == null && Payments.TryGetValue(request.Substring(13), out Payment payment))
			{
				// Opening the payment page marks the payment paid at once and redirects to
				// urlAccept; on HiPay the payer must first pay on that page, and may refuse or
				// cancel.
				Pay(request.Substring(13), payment);

				Write(stream, "302 Found", "text/plain", "paid", $"Location: {payment.Fields["urlAccept"]}\r\n");
			}
			else
			{
				Write(stream, "404 Not Found", "text/plain", "not found");
			}
		}

		static string Generate(string body, string host)
		{
			var document = new XmlDocument();

			document.LoadXml(body);

			Dictionary<string, string> fields = document.SelectSingleNode("//parameters").ChildNodes.OfType<XmlElement>().ToDictionary(e => e.Name, e => e.InnerText);

			if (fields["wsLogin"] != Login || fields["wsPassword"] != Password)
				return "<code>1</code><description>wrong wsLogin or wsPassword</description>";

			if (!decimal.TryParse(fields["amount"], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _) || !DateTime.TryParseExact(fields["executionDate"], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
				return "<code>2</code><description>malformed amount or executionDate</description>";

			string id = Guid.NewGuid().ToString("N");

			Payments[id] = new Payment { Fields = fields, Test = host.StartsWith("test-") };

			return $"<code>0</code><description>payment generated</description><redirectUrl>http://127.0.0.1:{Port}/payment/{id}</redirectUrl>";
		}

		static void Pay(string id, Payment payment)
		{
			payment.Paid = true;

			// Every callback here reports a successful payment with status_id 200; HiPay's
			// callbacks can also report refused or cancelled payments.
			var callback = new Dictionary<string, string>
			{
				{ "transaction_id", id },
				{ "currency", payment.Fields["currency"] },
				{ "amount", payment.Fields["amount"] },
				{ "ref", payment.Fields["merchantReference"] },
				{ "status", "ok" },
				{ "status_id", "200" },
				{ "is_test", payment.Test ? "1" : "0" },
				{ "site_id", payment.Fields["websiteId"] }
			};

			string hash = (payment.Test ? "TEST" : "") + string.Concat(new[] { "transaction_id", "currency", "amount", "ref", "status" }.Select(name => callback[name])) + HashKey;

			callback["hash"] = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(hash))).ToLowerInvariant();

			Client.PostAsync(payment.Fields["urlCallback"], new FormUrlEncodedContent(callback)).Result.EnsureSuccessStatusCode();
		}
	}
}
