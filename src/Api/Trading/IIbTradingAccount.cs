using Neo.Api.Trading;

namespace Neo.Plugin.Ib.Api.Trading
{
    /// <summary>
    /// A trading account held at the broker gateway.
    /// </summary>
    public interface IIbTradingAccount : ITradingAccount
    {
    }
}
