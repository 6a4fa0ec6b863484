/*
 * Result meaning the payment goes on at the request's ForwardUrl.
 */
namespace GarreMex.Payment
{
	public class TransactionDelegated : TransactionResult
	{
	}
}
