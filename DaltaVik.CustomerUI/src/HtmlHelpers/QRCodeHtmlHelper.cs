namespace DaltaVik.CustomerUI.HtmlHelpers
{
	using System;
	using System.Web.Mvc;
	using QRCoder;

	/// <summary>
	/// Renders a text (e.g. an equipment's mobile URL) as a QR code image: a PNG made by QRCoder, inline as a data URL.
	/// </summary>
	public static class QRCodeHtmlHelper
	{
		/// <summary>
		/// Each QR module is drawn as a square pixelsPerModule pixels wide, so raising it enlarges
		/// the image proportionally.
		/// </summary>
		public static MvcHtmlString QRCode(this HtmlHelper html, string text, int pixelsPerModule = 4,
			QRCodeErrorCorrectionLevel errorCorrectionLevel = QRCodeErrorCorrectionLevel.Medium)
		{
			using (QRCodeGenerator generator = new QRCodeGenerator())
			using (QRCodeData data = generator.CreateQrCode(text, (QRCodeGenerator.ECCLevel)errorCorrectionLevel))
			{
				TagBuilder img = new TagBuilder("img");
				img.MergeAttribute("src", "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(pixelsPerModule)));
				// TagBuilder encodes attribute values when rendering, so any text is safe to place
				// here.
				img.MergeAttribute("alt", text);
				return MvcHtmlString.Create(img.ToString(TagRenderMode.SelfClosing));
			}
		}
	}
}
