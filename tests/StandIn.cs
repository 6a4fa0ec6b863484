using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;


namespace Tests
{
	public class StandIn : IDisposable
	{
		public readonly string Port = FreePort();

		readonly string CertificateFile = Path.GetTempFileName();

		readonly Launched Stub;

		public StandIn()
		{
			Stub = new Launched("HiPayStub.dll", new Dictionary<string, string>(), Port, "merchant", "secret", CertificateFile, "hashkey");

			Stub.WaitFor("listening");
		}

		public static string FreePort()
		{
			// Binding port 0 makes the system choose a free port, which is read back and released
			// for the caller to bind.
			var listener = new TcpListener(IPAddress.Loopback, 0);

			listener.Start();

			string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();

			listener.Stop();

			return port;
		}

		public Launched Program(string configFile, params string[] args)
		{
			var environment = new Dictionary<string, string>
			{
				{ "https_proxy", "http://127.0.0.1:" + Port },
				{ "SSL_CERT_FILE", CertificateFile },
				{ "LC_ALL", "da_DK.UTF-8" }
			};

			if (configFile != null)
				environment["PAYMENT_HIPAY_CONFIG"] = configFile;

			return new Launched("HiPay.dll", environment, args);
		}

		public void Dispose()
		{
			Stub.Dispose();
		}
	}
}
