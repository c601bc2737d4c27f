/*
 * Four QR code error correction levels, numbered 0 (Low) to 3 (High).
 */
namespace DaltaVik.CustomerUI.HtmlHelpers
{
	public enum QRCodeErrorCorrectionLevel
	{
		Low = 0,
		Medium = 1,
		QuiteGood = 2,
		High = 3,
	}
}
