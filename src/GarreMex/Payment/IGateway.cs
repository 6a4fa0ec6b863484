/*
 * Contract for a payment provider: start payments, answer the provider's callbacks, and report
 * transactions to a handler the host assigns.
 */
using ALBELOR.Net;
using System;


namespace GarreMex.Payment
{
	public interface IGateway
	{
		string Name { get; }

		Action<TransactionInfo> OnTransaction { set; }

		TransactionResult StartPayment(StartPaymentRequest request);

		HttpResponse HandleCallback(HttpRequest request);
	}
}
