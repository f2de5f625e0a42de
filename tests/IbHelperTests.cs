/*
 * Checks the extension methods that turn platform contracts, time frames, orders, statuses and
 * directions into the broker's types and back, with no gateway involved. Contracts coming back
 * from the broker take their ids from the provider that Platform makes, and Platform's static
 * constructor also sets up the container.
 */
using System;
using Neo.Api;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Plugin.Ib.Helpers;
using NeoTwsApi.Enums;
using Xunit;
using Contract = IBApi.Contract;

namespace Neo.Plugin.Ib.Tests
{
    /// <summary>
    /// The conversions that every request and report passes through.
    /// </summary>
    public class IbHelperTests
    {
        /// <summary>
        /// Platform gives this provider Id 1 and the name IB, with no logger; the round trip below
        /// reads these back as ProviderId 1 and the IB. prefix of SystemWideId.
        /// </summary>
        private readonly IbProvider Provider_ = Platform.NewProvider(null);

        [Fact]
        public void Contracts_round_trip_with_crypto_and_unmapped_exchanges()
        {
            // The platform's ISLAND leaves as NASDAQ and comes back as ISLAND, and ProviderWideId
            // joins code, type, exchange and currency with dots.
            var stock = new SymbolContract { Code = "AAPL", SymbolType = ESymbolType.Stock, Exchange = EExchange.ISLAND, Currency = ECurrency.USD }.ToIb();
            Assert.Equal(("AAPL", "Stock", "NASDAQ", "USD"), (stock.Symbol, stock.SecType, stock.Exchange, stock.Currency));
            var back = stock.ToNeo(Provider_);
            Assert.Equal(("AAPL.Stock.ISLAND.USD", "IB.AAPL.Stock.ISLAND.USD", 1), (back.ProviderWideId, back.SystemWideId, back.ProviderId));

            var crypto = new Contract { Symbol = "BTC", SecType = "Crypto", Currency = "USD" }.ToNeo(Provider_);
            Assert.Equal((EExchange.CRYPTO, "PAXOS"), (crypto.Exchange, crypto.ToIb().Exchange));

            // Unlike statuses and order types below, exchanges never throw: Non leaves as SMART,
            // and a missing or undefined broker exchange comes in as Non.
            Assert.Equal("SMART", new SymbolContract { Code = "X", Exchange = EExchange.Non }.ToIb().Exchange);
            Assert.Equal(EExchange.Non, new Contract { Symbol = "X", SecType = "Stock", Currency = "USD" }.ToNeo(Provider_).Exchange);
            Assert.Equal(EExchange.Non, ((EExchangeTws)99).ToNeo());
        }

        [Fact]
        public void Each_time_frame_maps_to_the_broker_bar_size_of_its_name()
        {
            // Time frames and broker bar sizes share member names, so any new ETimeFrame member
            // needs a broker bar size of the same name or this fails.
            foreach (var tf in Enum.GetValues<ETimeFrame>())
            {
                Assert.Equal(tf.ToString(), tf.ToIb().ToString());
            }
        }

        [Fact]
        public void Order_info_becomes_a_broker_order_with_a_limit_price_only_when_limit()
        {
            var contract = new SymbolContract { Code = "AAPL" };
            var market = new OrderInfo { Contract = contract, Direction = ETradeDirection.Buy, OrderType = EOrderType.Market, Quantity = 7, Tif = ETIF.DAY }.ToIb();
            Assert.Equal(("Buy", "MKT", 7m, "DAY", 0d), (market.Action, market.OrderType, market.TotalQuantity, market.Tif, market.LmtPrice));

            // Action comes from Direction and the order type from OrderType alone, so a LimitBuy
            // with Sell direction leaves as a Sell LMT, while a market order keeps LmtPrice 0.
            var limit = new LimitOrderInfo { Contract = contract, Direction = ETradeDirection.Sell, OrderType = EOrderType.LimitBuy, Quantity = 2, Tif = ETIF.GTC, Price = 9.5 }.ToIb();
            Assert.Equal(("Sell", "LMT", "GTC", 9.5), (limit.Action, limit.OrderType, limit.Tif, limit.LmtPrice));
        }

        [Fact]
        public void Unmapped_status_order_type_and_direction_throw()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => ((EOrderStatusTws)99).ToNeo());
            Assert.Throws<ArgumentOutOfRangeException>(() => ((EOrderStatus)99).ToIb());
            Assert.Throws<ArgumentOutOfRangeException>(() => ((EOrderTypeTws)99).ToNeo());
            Assert.Throws<ArgumentOutOfRangeException>(() => ((EOrderType)99).ToIb());
            // Short maps one way only: it leaves as SShort, but SShort has no platform direction
            // to come back as.
            Assert.Equal(EOrderActions.SShort, ETradeDirection.Short.ToIb());
            Assert.Throws<ArgumentOutOfRangeException>(() => EOrderActions.SShort.ToNeo());
        }
    }
}
