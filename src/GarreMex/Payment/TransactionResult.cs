/*
 * Base outcome of starting a payment, refined by subclasses such as TransactionDelegated.
 */
namespace GarreMex.Payment
{
	public class TransactionResult
	{
	}
}
