/*
 * Input to StartPayment; a gateway can record where to send the payer through Forward, read back
 * as ForwardUrl.
 */
namespace GarreMex.Payment
{
	public class StartPaymentRequest
	{
		public string IdPayment;

		public PaymentInfo Info;

		public string ReturnUrl;

		public string CallbackUrl;

		public string ForwardUrl;

		public void Forward(string url)
		{
			ForwardUrl = url;
		}
	}
}
