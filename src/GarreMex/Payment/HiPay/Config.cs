/*
 * Holds the HiPay credentials and flags. Default loads them from the etc store on first read and
 * keeps them, and its setter lets callers replace them.
 */
using ALBELOR.Sys;

namespace GarreMex.Payment.HiPay
{
	internal class Config
	{
		public string Login;
		public string Password;
		public string WebSiteId;
		public string CategoryId;
		public string HashKey;
		public bool TestMode;
		public bool Active;

		private static Config _Default;

		internal static Config Default
		{
			get { return _Default ?? (_Default = EtcHandler<Config>.LoadOrCreate("PAYMENT_HIPAY_CONFIG", Tools.GetFullEtcPath("HiPay"))); }
			set { _Default = value; }
		}
	}
}
