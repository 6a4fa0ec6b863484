using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;


namespace Tests
{
	public class ProgramTests : IClassFixture<StandIn>
	{
		static readonly string[] Account = ["Login=merchant", "WebSiteId=1001", "CategoryId=7", "HashKey=hashkey", "TestMode"];

		static readonly HttpClient Browser = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });

		readonly StandIn StandIn;

		public ProgramTests(StandIn standIn)
		{
			StandIn = standIn;
		}

		[Fact]
		public void AccountInfoIsPrintedFromBothRequests()
		{
			using Launched program = StandIn.Program(null, [.. Account, "Password=secret"]);

			Assert.Equal(2, Regex.Matches(program.Exit(), "\\{\"login\":\"merchant\",\"currency\":\"EUR\",\"balance\":").Count);
		}

		[Fact]
		public void AccountInfoWithAWrongPasswordEndsInThe401Error()
		{
			using Launched program = StandIn.Program(null, [.. Account, "Password=wrong"]);

			Assert.Contains("(401) Unauthorized", program.Exit());
		}

		[Fact]
		public void SettingsFileGivesTheLoginElseIsCreatedBesideTheProgram()
		{
			string configFile = Path.GetTempFileName();

			// The file is named through PAYMENT_HIPAY_CONFIG, which StandIn.Program sets only when
			// configFile is given, and it supplies the login instead of arguments.
			File.WriteAllText(configFile, "{ \"Login\": \"merchant\", \"Password\": \"secret\", \"TestMode\": true }");

			using (Launched program = StandIn.Program(configFile))
				Assert.Contains("{\"login\":\"merchant\"", program.Exit());

			string etcFolder = Path.Combine(AppContext.BaseDirectory, "etc");

			// Deleting etc first means the second run, given neither file nor arguments, must
			// write etc/HiPay.json itself, with Login null.
			if (Directory.Exists(etcFolder))
				Directory.Delete(etcFolder, true);

			using (Launched program = StandIn.Program(null))
				program.Exit();

			Assert.Contains("\"Login\": null", File.ReadAllText(Path.Combine(etcFolder, "HiPay.json")));
		}

		[Fact]
		public async Task PaymentIsStartedPaidAndHandedOnAsValidated()
		{
			string port = StandIn.FreePort();

			using Launched program = StandIn.Program(null, [.. Account, "Password=secret", "listen=" + port]);

			program.WaitFor("listening");

			// StandIn.Program sets LC_ALL to Danish, where the decimal separator is a comma, so
			// 1234.50 checks that the amount is read and sent independently of locale.
			HttpResponseMessage start = await Browser.GetAsync($"http://localhost:{port}/start?amount=1234.50&language=French&description=Order%2042&invoice=INV-7");

			Assert.Equal(HttpStatusCode.Redirect, start.StatusCode);

			Assert.StartsWith($"http://127.0.0.1:{StandIn.Port}/payment/", start.Headers.Location.ToString());

			HttpResponseMessage paid = await new HttpClient(new HttpClientHandler { UseProxy = false }).GetAsync(start.Headers.Location);

			Assert.Equal($"http://localhost:{port}/return", paid.RequestMessage.RequestUri.ToString());

			Assert.Contains("HiPay transaction Order 42 INV-7 Validated", program.WaitFor("Validated"));
		}

		[Fact]
		public async Task WrongPasswordAndBrokenHashAreAnsweredAndNothingIsHandedOn()
		{
			string port = StandIn.FreePort();

			using Launched program = StandIn.Program(null, [.. Account, "Password=wrong", "listen=" + port]);

			program.WaitFor("listening");

			HttpResponseMessage start = await Browser.GetAsync($"http://localhost:{port}/start?amount=1&language=English&description=Order");

			Assert.Equal("error 1 starting payment: wrong wsLogin or wsPassword", await start.Content.ReadAsStringAsync());

			foreach ((string reference, string isTest, string hashed, string key) in new[] { ("Broken", "0", "Good", "hashkey"), ("Broken", "1", "Broken", "hashkey"), ("Broken", "0", "Broken", ""), ("Good", "0", "Good", "hashkey") })
			{
				string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes($"7EUR1.00{hashed}ok{key}"))).ToLowerInvariant();

				var form = new StringContent($"transaction_id=7&currency=EUR&amount=1.00&status=ok&status_id=150&site_id=1001&is_test={isTest}&ref={reference}&hash={hash}", Encoding.UTF8, "application/x-www-form-urlencoded");

				Assert.Equal(reference == "Good" ? "ok" : "broken hash", await (await Browser.PostAsync($"http://localhost:{port}/callback", form)).Content.ReadAsStringAsync());
			}

			Assert.Contains("HiPay transaction Good Pending", program.WaitFor("Pending"));

			Assert.DoesNotContain("Broken", program.Text);
		}
	}
}
