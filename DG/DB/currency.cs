/*
 * Money kept as a decimal of four places, reached from and turned into double only by explicit
 * casts.
 */
namespace DG.DB
{
	/// <summary>A money value (SQL Server money: four decimal places).</summary>
	public struct currency
	{
		private readonly decimal _value;

		private currency(decimal dValue)
		{
			// Ties go to even: 1.23455 gives 1.2346, and 1.23445 gives 1.2344.
			_value = decimal.Round(dValue, 4);
		}

		public static explicit operator currency(double d)
		{
			return new currency((decimal)d);
		}

		public static explicit operator double(currency c)
		{
			return (double)c._value;
		}

		public override string ToString()
		{
			return _value.ToString();
		}
	}
}
