namespace DG.DB
{
	/// <summary>Standard column lengths, for trimming text to what a column holds.</summary>
	public static class enmDBFieldLength
	{
		public const int TEXT = 255;
	}
}
