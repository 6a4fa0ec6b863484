// Part of the stand-in for HiPay's servers (see Program.cs): a payment that the stand-in generated.
using System.Collections.Generic;


namespace HiPayStub
{
	class Payment
	{
		public Dictionary<string, string> Fields;

		public bool Test;

		public bool Paid;
	}
}
