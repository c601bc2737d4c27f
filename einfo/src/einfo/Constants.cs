namespace einfo
{
    /// <summary>
    /// Codes the portal passes to e-automate's procedures. The service-history modes have the values of
    /// DaltaVik.CustomerUI.Models.ServiceCallListMode; MeterReceipt is the transaction type 52 that meter readings are saved with.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// The portal passes these values to e-automate's procedures as plain numbers, so a member
        /// must keep its value when others are added or reordered.
        /// </summary>
        public enum enmMeterSource
        {
            CustomerUI = 1,
            CustomerUIWithMissingValidation = 2,
            HandHeld = 3,
            WebProcessor = 4
        }

        public enum enmServiceHistory
        {
            PendingCalls = 1,
            ScheduledCalls = 2,
            DispatchedCalls = 3,
            HoldCalls = 4,
            Cleared = 5,
            Invoiced = 6,
            AllHistory = 7
        }

        public enum enmTransactionType
        {
            MeterReceipt = 52
        }
    }
}
