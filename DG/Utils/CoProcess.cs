using System;
using System.Globalization;
using System.Text;

namespace DG.Utils
{
	/// <summary>
	/// The reversible encoding of vault tokens kept in binary columns (ARChargeAccounts.BnPaymentAccountID):
	/// process gives the encoded bytes as a SQL binary literal (0x..., or NULL for no token, pasted into the SQL text),
	/// DeProcess takes the column read back as hex (0x...) and gives the token. The encoding keeps the length.
	/// </summary>
	public class CoProcess
	{
		private static readonly byte[] _key = Encoding.ASCII.GetBytes("CoProcess:BnPaymentAccountID");

		public string process(string sClear)
		{
			if (string.IsNullOrEmpty(sClear))
				return "NULL";
			byte[] data = Mask(Encoding.UTF8.GetBytes(sClear));
			return "0x" + BitConverter.ToString(data).Replace("-", "");
		}

		public string DeProcess(string sProcessed)
		{
			string sHex = (sProcessed ?? "").Trim();
			if (sHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				sHex = sHex.Substring(2);
			byte[] data = new byte[sHex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = byte.Parse(sHex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return Encoding.UTF8.GetString(Mask(data));
		}

		private static byte[] Mask(byte[] data)
		{
			byte[] o = new byte[data.Length];
			for (int i = 0; i < data.Length; i++)
				o[i] = (byte)(data[i] ^ _key[i % _key.Length] ^ (byte)(i * 31));
			return o;
		}
	}
}
