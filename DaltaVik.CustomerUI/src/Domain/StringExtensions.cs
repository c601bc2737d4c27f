/*
 * Extension shortcuts that format zip codes and phone numbers by passing them to DGUtils with its
 * flag set to true.
 */
namespace DaltaVik.CustomerUI.Domain
{
    public static class StringExtensions
    {
        public static string FormatZip(this string zip)
        {
            return DGUtils.FormatZip(zip, true);
        }

        public static string FormatPhone(this string phone)
        {
            return DGUtils.FormatPhone(phone, true);
        }
    }
}
