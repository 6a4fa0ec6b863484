/*
 * Holds the HiPay gateway settings and one shared instance, loaded lazily from the
 * "PAYMENT_HIPAY_CONFIG" settings under the HiPay etc path. The entry point replaces that instance
 * when a Login argument is given, then either queries account info or, with a listen argument,
 * serves the gateway on that port.
 */
using System.Diagnostics;
using ALBELOR.Sys;

namespace Payment.HiPay
{	
	class Config 
	{
		public string Login ;
		
		public string Password;

		public string WebSiteId ;
		
		public string CategoryId ;

		public string HashKey ;

		public bool TestMode;
		
		public bool Active;
		
		static Config _Default;

		internal static Config Default 
		{
			get {
				// The load happens only on first read; an instance set beforehand is kept as is.
				if (_Default == null)
					_Default = EtcHandler<Config>.LoadOrCreate( "PAYMENT_HIPAY_CONFIG", Tools.GetFullEtcPath("HiPay"), null as Config) ;
					
				return _Default;
			}
			
			set { _Default = value; }
		}	
	}
	
	class Program
	{
		static void Main(string [] args) 
		{
			Trace.Listeners.Add(new ConsoleTraceListener());
			
			var appArgs=new AppArguments(args);
			
			var config=appArgs["Login"];
			
			// Without Login, no other credential argument is read and the stored settings apply.
			if(config!=null)
			{
				Config.Default=new Config()
				{
					Login=config,
					Password=appArgs["Password"],
					CategoryId=appArgs["CategoryId"],
					WebSiteId=appArgs["WebSiteId"],
					HashKey=appArgs["HashKey"],
					TestMode=appArgs.Exists("TestMode"),
					Active=true,
				};
			}
			
			var listenPort=appArgs["listen"];

			var gateway=new Gateway();

			if(listenPort == null)
			{
				gateway.GetAccountInfo();
			}
			else
			{
				Engine.TestListen( listenPort, gateway, null);
			}
		}
	}
}
