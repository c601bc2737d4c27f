/*
 * Currency data for showing amounts: whether multi-currency is on, and the currency's id, code,
 * symbol, exchange rate and minor units.
 */
namespace DaltaVik.CustomerUI.Domain
{
    public class DGCurrencyData
    {
        public bool MultiCurrencyEnabled { get; set; }
        public int CurrencyID { get; set; }
        public string Currency { get; set; }
        public string Symbol { get; set; }
        public double ExchangeRate { get; set; }
        public int MinorUnits { get; set; }
        public bool IsHomeCurrency { get; set; }
    }
}
