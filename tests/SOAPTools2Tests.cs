/*
 * Checks that SOAPTools2.GetParameters writes an entity marked with EntityName as XML, its fields
 * as elements in declaration order with newlines between them, numbers in invariant form and
 * strings XML-escaped.
 */
using ALBELOR.Sys;
using System;
using System.Globalization;
using Xunit;


namespace Tests
{
	public class SOAPTools2Tests
	{
		[SOAPTools2.EntityName]
		public class Order
		{
			public int Count = 3;

			public decimal Price = 12.5m;

			public string Note = "<R&D>";
		}

		[Fact]
		public void GetParametersWritesAnEntityWithInvariantNumbersAndEscapedStrings()
		{
			// French culture would write 12.5 as 12,5, so a pass shows that numbers are formatted
			// invariantly.
			CultureInfo.CurrentCulture = new CultureInfo("fr-FR");

			string newLine = Environment.NewLine;

			Assert.Equal($"<Order><Count>3</Count>{newLine}<Price>12.5</Price>{newLine}<Note>&lt;R&amp;D&gt;</Note></Order>", SOAPTools2.GetParameters(new Order()));
		}
	}
}
