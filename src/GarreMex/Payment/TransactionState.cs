/*
 * States a reported transaction can be in: pending, validated or cancelled.
 */
namespace GarreMex.Payment
{
	public enum TransactionState
	{
		Pending,
		Validated,
		Cancelled
	}
}
