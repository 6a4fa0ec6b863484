/*
 * Console entry point for trying the gateway by hand. Trace output goes to the console. A Login
 * argument replaces Config.Default with command-line settings. Then either a test listener runs on
 * the "listen" port, or account info is fetched.
 */
using ALBELOR.Sys;


namespace GarreMex.Payment.HiPay
{
	class Program
	{
		static void Main(string[] args)
		{
			System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());

			var arguments = new AppArguments(args);

			var login = arguments["Login"];

			if (login != null)
			{
				Config.Default = new Config
				{
					Login = login,
					Password = arguments["Password"],
					CategoryId = arguments["CategoryId"],
					WebSiteId = arguments["WebSiteId"],
					HashKey = arguments["HashKey"],
					TestMode = arguments.Exists("TestMode"),
					Active = true
				};
			}

			string port = arguments["listen"];

			Gateway gateway = new Gateway();

			if (port != null)
			{
				PaymentEngine.TestListen(port, gateway);
			}
			else
			{
				gateway.GetAccountInfo();
			}
		}
	}
}
