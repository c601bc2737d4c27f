/*
 * Pairs a customer reference number with a ticket number; the constructor replaces both
 * empty-string defaults, even with null.
 */
namespace DG.CCP.W
{
    /// <summary>
    /// Holds a customer ReferenceNumber and TicketNumber.
    /// </summary>
    public class ElementAdditionalData
    {
        public string ReferenceNumber = "";
        public string TicketNumber = "";
        public ElementAdditionalData(string sReferenceNumber, string sTicketNumber)
        {
            ReferenceNumber = sReferenceNumber;
            TicketNumber = sTicketNumber;
        }
    }
}
