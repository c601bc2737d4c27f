namespace DG.EA.BL
{
	/// <summary>An e-automate contact (address and phone).</summary>
	public class CoCMContact
	{
		public string Address { get; private set; } = string.Empty;
		public string City { get; private set; } = string.Empty;
		public string State { get; private set; } = string.Empty;
		public string Zip { get; private set; } = string.Empty;
		public string Phone1 { get; private set; } = string.Empty;

		public void Load(int iContactID)
		{
		}
	}
}
