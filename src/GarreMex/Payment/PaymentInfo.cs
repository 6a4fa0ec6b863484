/*
 * Amount, language and text of a payment; the description and invoice number join as "Order 42
 * INV-7", trimmed when either is missing.
 */
using ALBELOR;


namespace GarreMex.Payment
{
	public class PaymentInfo
	{
		public decimal Amount;

		public Languages Language;

		public string Description;

		public string InvoiceNumber;

		public string DescriptionWithInvoiceNumber()
		{
			return $"{Description} {InvoiceNumber}".Trim();
		}
	}
}
