/*
 * Numbers the e-mail alert events; a new service call is event 1.
 */
namespace DaltaVik.CustomerUI.Common
{
    public static class Utilities
    {
        public enum EmailAlertEventType
        {
            ServiceCallNew = 1
        }
    }
}
