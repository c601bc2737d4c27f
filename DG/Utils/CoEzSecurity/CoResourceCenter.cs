namespace DG.Utils.CoEzSecurity
{
	public class CoResourceCenter
	{
		/// <summary>Card processors (vault providers) by their CCVaultID; 1 (Element) and 6 (Sage) are DG.CCP.W's.</summary>
		public enum enmProcessor
		{
			eiQuantex = 2,
			eiQuantexPPX = 3
		}
	}
}
