/*
 * Ways of paying; a credit card is the only one listed.
 */
namespace GarreMex.Payment
{
	public enum PaymentMethod
	{
		CreditCard
	}
}
