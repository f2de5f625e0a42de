// Replacement for IB's own API types (IBApi), which are not served here: the plain message classes
// that the client library and the gateway stand-in pass, with the fields the plug-in reads.
namespace IBApi
{
    public class Contract
    {
        public string Symbol { get; set; }
        public string SecType { get; set; }
        public string Exchange { get; set; }
        public string Currency { get; set; }
    }

    public class Order
    {
        public int PermId { get; set; }
        public int ParentPermId { get; set; }
        public string Account { get; set; }
        public string Action { get; set; }
        public string OrderType { get; set; }
        public decimal TotalQuantity { get; set; }
        public double LmtPrice { get; set; }
        public string Tif { get; set; }
        public decimal FilledQuantity { get; set; }
    }

    public class OrderState
    {
        public string Status { get; set; }
        public string CompletedTime { get; set; }
    }

    public class Execution
    {
        public string ExecId { get; set; }
        public int PermId { get; set; }
    }

    public class CommissionReport
    {
        public string ExecId { get; set; }
        public double Commission { get; set; }
    }

    public class Bar
    {
        // "yyyyMMdd HH:mm:ss"
        public string Time { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public decimal Volume { get; set; }
    }

    public class HistoricalTickBidAsk
    {
        // Unix seconds
        public long Time { get; set; }
        public double PriceBid { get; set; }
        public double PriceAsk { get; set; }
        public decimal SizeBid { get; set; }
        public decimal SizeAsk { get; set; }
    }
}
