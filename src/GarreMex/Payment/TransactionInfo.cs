/*
 * What a gateway reports of a transaction: reference, id and state.
 */
namespace GarreMex.Payment
{
	public class TransactionInfo
	{
		public string Reference;

		public string TransactionId;

		public TransactionState State;
	}
}
