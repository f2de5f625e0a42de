/*
 * Drives the plug-in end to end against the in-memory gateway: Platform builds the symbol
 * container once through its static constructor. Each test then builds a fresh gateway at
 * localhost:4002 with account DU1 holding 100 AAPL at 150, and connects the provider. Tests change
 * broker state through the gateway and assert on the provider and its trading account straight
 * after, with no waiting, so they pass only if the gateway's events reach the account before its
 * methods return. Dispose stops the gateway so the next test can register the same address.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Neo.Api;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.App;
using Neo.Common.Entities;
using Neo.Common.Market;
using Neo.Common.Symbols;
using Neo.Plugin.Ib.Imp.Trading;
using NeoTwsApi.Enums;
using NeoTwsApi.EventArgs;
using NeoTwsApi.Models;
using NLog;
using NLog.Targets;
using Stubs.Gateway;
using Xunit;
using Bar = IBApi.Bar;
using Contract = IBApi.Contract;

namespace Neo.Plugin.Ib.Tests
{
    /// <summary>
    /// The platform's side: a container with two USD stocks and one EUR stock, and a provider made as the
    /// platform makes it.
    /// </summary>
    internal static class Platform
    {
        /// <summary>
        /// Keyed by each contract's ProviderWideId and shared by every test in the process.
        /// </summary>
        public static readonly SymbolManager Symbols = new SymbolManager();

        /// <summary>
        /// Runs once, on first use of Platform, so the container exposes this SymbolManager as
        /// ISymbolManager before any provider is made, including the one in IbHelperTests' field
        /// initializer.
        /// </summary>
        static Platform()
        {
            foreach (var (code, currency) in new[] { ("AAPL", ECurrency.USD), ("MSFT", ECurrency.USD), ("SAP", ECurrency.EUR) })
            {
                var contract = new SymbolContract { Code = code, SymbolType = ESymbolType.Stock, Exchange = EExchange.SMART, Currency = currency };
                Symbols.SymbolInfos[contract.ProviderWideId] = new SymbolInfo { Contract = contract, Currency = currency, Digits = 2 };
            }
            var builder = new ContainerBuilder();
            builder.RegisterInstance(Symbols).As<ISymbolManager>();
            NeoAppCommon.Instance.Container = builder.Build();
        }

        /// <summary>
        /// First throws InvalidOperationException for any code other than AAPL, MSFT or SAP.
        /// </summary>
        public static SymbolContract Contract(string code)
        {
            return Symbols.SymbolInfos.Values.First(i => i.Contract.Code == code).Contract;
        }

        /// <summary>
        /// The entity's Id 1 and name IB show up in converted contracts' ProviderId and
        /// SystemWideId.
        /// </summary>
        public static IbProvider NewProvider(ILogger logger)
        {
            return new IbProvider(logger, new UserProviderEntity { Id = 1, Name = "IB" }, null);
        }
    }

    /// <summary>
    /// One test for each feature of the plug-in, against the gateway stand-in at the provider's default address.
    /// </summary>
    public class IbProviderTests : IDisposable
    {
        /// <summary>
        /// Must match the account added to the gateway, whose Account lookup throws
        /// ArgumentException for any other code.
        /// </summary>
        private const string Account = "DU1";
        private readonly MemoryTarget Log_ = new MemoryTarget { Layout = "${level} ${message}" };
        /// <summary>
        /// Registering a second gateway at this address while one is listening throws from the
        /// dictionary's Add, so Dispose must stop each one.
        /// </summary>
        private readonly TwsGateway Gateway_ = new TwsGateway("localhost", 4002);
        private readonly IbProvider Provider_;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own log, gateway and
        /// provider; the layout gives log lines such as the Info 2104 line that the tests search
        /// for.
        /// </summary>
        public IbProviderTests()
        {
            var logs = new LogFactory();
            logs.Setup().LoadConfiguration(c => c.ForLogger().WriteTo(Log_));
            Provider_ = Platform.NewProvider(logs.GetLogger("Ib"));
            Gateway_.AddAccount(new AccountDetails { AccountCode = Account, AccountType = "INDIVIDUAL", Currency = "USD", NetLiquidation = 1000, BuyingPower = 4000, InitMarginReq = 10, MaintMarginReq = 8 });
            // Set before any client connects, so nothing is sent; the position is only stored and
            // reaches the account when it connects.
            Gateway_.SetPosition(Account, Stock("AAPL"), 100, 150);
        }

        public void Dispose()
        {
            Gateway_.Stop();
        }

        private static Contract Stock(string code)
        {
            return new Contract { Symbol = code, SecType = "Stock", Exchange = "SMART", Currency = "USD" };
        }

        private IbTradingAccount Connected()
        {
            // Blocks on the connect task and takes the main account as the plug-in's own account
            // type.
            Assert.True(Provider_.Connect().Result);
            return (IbTradingAccount)Provider_.MainTradingAccount;
        }

        /// <summary>
        /// order is read as soon as PlaceOrder returns, so this gives null unless the callback has
        /// already run.
        /// </summary>
        private Order Buy(IbTradingAccount account, string code, double quantity)
        {
            Order order = null;
            account.PlaceOrder(new OrderInfo { Contract = Platform.Contract(code), Direction = ETradeDirection.Buy, OrderType = EOrderType.Market, Quantity = quantity }, r => order = r.Order);
            return order;
        }

        [Fact]
        public void Connect_loads_accounts_with_balances_and_main_account()
        {
            var account = Connected();
            Assert.Same(account, Assert.Single(Provider_.TradingAccounts));
            Assert.Equal((Account, "USD", "INDIVIDUAL"), (account.AccountCode, account.Currency, account.AccountType));
            Assert.Equal((1000d, 1000d, 4000d, 10d, 8d), (account.NetLiquidation, account.Equity, account.BuyingPower, account.InitMargin, account.MaintainMargin));
        }

        [Fact]
        public async Task Broker_messages_OK_as_info_others_as_error_and_no_gateway_gives_false()
        {
            // No gateway is registered at port 4999, so Connect returns false, logs error 502 and
            // leaves no main account.
            Provider_.Port = 4999;
            Assert.False(await Provider_.Connect());
            Assert.Contains("Error 502: Couldn't connect to TWS at localhost:4999.", Log_.Logs);
            Assert.Null(Provider_.MainTradingAccount);

            Provider_.Port = 4002;
            // The farm messages 2104 and 2106 that the gateway sends on connect must be logged as
            // Info, never as Error.
            Assert.True(await Provider_.Connect());
            Assert.Contains("Info 2104: Market data farm connection is OK:usfarm", Log_.Logs);
            Assert.DoesNotContain(Log_.Logs, l => l.StartsWith("Error 2"));
        }

        [Fact]
        public async Task Reconnect_keeps_one_account_and_one_handler()
        {
            Connected();
            await Provider_.Disconnect();
            var account = Connected();
            Assert.Single(Provider_.TradingAccounts);

            // After a disconnect and reconnect, exactly one execution and a commission of 0.5
            // (0.005 per share × 100 shares) show that each report was handled once.
            var order = Buy(account, "AAPL", 100);
            // The order Id is the broker's PermId as text, which Fill looks up; First throws if no
            // open order has it.
            Gateway_.Fill(int.Parse(order.Id), 10);
            Assert.Single(((IbOrder)order).Executions);
            Assert.Equal(0.5, order.Commission, 9);
        }

        [Fact]
        public async Task Quotes_update_the_subscribed_symbol_rounded_until_unsubscribed()
        {
            Connected();
            var symbol = (Symbol)Provider_.GetSymbol(Platform.Contract("AAPL"));
            await Provider_.DoSubscribe(symbol);
            // Prices arrive rounded to two places: 10.123 gives 10.12 and 10.456 gives 10.46.
            Gateway_.Quote("AAPL", 10.123, 10.456, 1, 2);
            Assert.Equal((10.12, 10.46), (symbol.Bid, symbol.Ask));

            // After unsubscribing, the new 11/12 quote must leave the last rounded prices in
            // place.
            await Provider_.DoSubscribe(symbol, false);
            Gateway_.Quote("AAPL", 11, 12, 1, 2);
            Assert.Equal((10.12, 10.46), (symbol.Bid, symbol.Ask));
        }

        [Fact]
        public async Task History_gives_the_bars_of_the_range_and_time_frame_or_nothing()
        {
            // AAPL gets day bars one day before from and one day after it, plus a 15-minute and a
            // 1-minute bar on from; SAP gets a day bar on from.
            foreach (var (code, barSize, time) in new[] { ("AAPL", ETimeFrameTws.Day, "20261201"), ("AAPL", ETimeFrameTws.Day, "20261203"),
                         ("AAPL", ETimeFrameTws.Min15, "20261202 10:00:00"), ("AAPL", ETimeFrameTws.Min, "20261202 10:01:00"), ("SAP", ETimeFrameTws.Day, "20261202") })
            {
                Gateway_.AddBars(code, barSize, new Bar { Time = time, Close = 5 });
            }
            Connected();
            var from = new DateTime(2026, 12, 2);

            // The day query keeps only the later day bar, since the earlier one precedes from; the
            // 15-minute query skips the 10:01 bar because its bar size is 1 minute.
            var days = await Provider_.GetHistDataAsync(Platform.Contract("AAPL"), ETimeFrame.Day, from, new DateTime(2026, 12, 4));
            Assert.Equal(new DateTime(2026, 12, 3), Assert.Single(days).Time);
            Assert.Equal(5, ((Neo.Api.MarketData.IBar)days[0]).Close);
            var quarters = await Provider_.GetHistDataAsync(Platform.Contract("AAPL"), ETimeFrame.Min15, from, from.AddDays(1));
            Assert.Equal(new DateTime(2026, 12, 2, 10, 0, 0), Assert.Single(quarters).Time);

            // A SAP request with no end gives no bars even though SAP has a bar on from; after
            // disconnecting, an AAPL request also gives an empty list rather than throwing.
            Assert.Empty(await Provider_.GetHistDataAsync(Platform.Contract("SAP"), ETimeFrame.Day, from, null));
            await Provider_.Disconnect();
            Assert.Empty(await Provider_.GetHistDataAsync(Platform.Contract("AAPL"), ETimeFrame.Day, from, null));
        }

        [Fact]
        public void Account_values_update_their_properties()
        {
            var account = Connected();
            // Each value reaches connected clients at once; Equity follows NetLiquidation, so both
            // read 2000.
            Gateway_.SetAccountValue(Account, "NetLiquidation", 2000);
            Gateway_.SetAccountValue(Account, "InitMarginReq", 20);
            Gateway_.SetAccountValue(Account, "MaintMarginReq", 16);
            Assert.Equal((2000d, 2000d, 20d, 16d), (account.NetLiquidation, account.Equity, account.InitMargin, account.MaintainMargin));
        }

        [Fact]
        public void Placed_orders_are_pending_and_called_back_done()
        {
            var account = Connected();
            var market = Buy(account, "AAPL", 5);
            TradeResult limit = null;
            // Direction and type are independent, so this is a LimitBuy with Sell direction; the
            // callback reports Done before PlaceOrder returns, leaving the operation not
            // executing.
            var operation = account.PlaceOrder(new LimitOrderInfo { Contract = Platform.Contract("MSFT"), Direction = ETradeDirection.Sell, OrderType = EOrderType.LimitBuy, Quantity = 3, Price = 99.5, Tif = ETIF.GTC }, r => limit = r);

            Assert.Equal((ETradeErrorCode.Done, false), (limit.ErrorCode, operation.IsExecuting));
            Assert.Equal(new[] { market, limit.Order }, account.PendingOrders);
            // The market order stays Executing with all 5 remaining, because the gateway reports
            // only PreSubmitted until Fill is called.
            Assert.Equal((EOrderType.Market, EOrderStatus.Executing, 5d), (market.OrderType, market.Status, market.Remaining));
            Assert.Equal((EOrderType.LimitBuy, ETradeDirection.Sell, 99.5, ETIF.GTC), (limit.Order.OrderType, limit.Order.Direction, limit.Order.Price, limit.Order.Tif));

            // Once disconnected, placing still calls back at once, with ErrorCode None and no
            // order.
            Provider_.Disconnect().Wait();
            operation = account.PlaceOrder(new OrderInfo { Contract = Platform.Contract("AAPL"), Direction = ETradeDirection.Buy, OrderType = EOrderType.Market, Quantity = 1 }, r => limit = r);
            Assert.Equal((ETradeErrorCode.None, null, false), (limit.ErrorCode, limit.Order, operation.IsExecuting));
        }

        [Fact]
        public void Fill_moves_the_order_to_history_and_other_clients_status_is_ignored()
        {
            // Client 7 places this order before the provider connects, so it loads as pending; the
            // gateway's later status for it carries client id 7.
            var other = Gateway_.PlaceOrder(7, Stock("MSFT"), new IBApi.Order { Action = "BUY", OrderType = "MKT", TotalQuantity = 4, Tif = "DAY" });
            var account = Connected();
            var order = Buy(account, "AAPL", 10);
            // 10 shares at 12.5 cost 0.005 × 10 = 0.05 in commission and move the order from
            // pending to history.
            Gateway_.Fill(int.Parse(order.Id), 12.5);
            Assert.Equal(new[] { order }, account.HistoryOrders);
            Assert.Equal((EOrderStatus.Completed, 10d, 0d, 12.5, 12.5, 0.05), (order.Status, order.Filled, order.Remaining, order.FilledAvgPrice, order.LastFillPrice, Math.Round(order.Commission, 9)));

            // The Filled status for client 7's order is ignored, so the order stays pending,
            // Executing and unfilled.
            Gateway_.Fill(other.Order.PermId, 20);
            var pending = Assert.Single(account.PendingOrders);
            Assert.Equal((other.Order.PermId.ToString(), EOrderStatus.Executing, 0d), (pending.Id, pending.Status, pending.Filled));

            // The broker may report an execution and its commission before or after the order's status.
            foreach (var (filled, execId) in new[] { (pending, "early"), (order, "late") })
            {
                // pending has had no accepted Filled status, so its report comes early; order is
                // already Completed, so its report comes late.
                account.OnUpdateExecutionDetails_(new ExecutionDetailsEventArgs { Execution = new IBApi.Execution { ExecId = execId, PermId = int.Parse(filled.Id) } });
                account.OnUpdateCommissionReport_(new IBApi.CommissionReport { ExecId = execId, Commission = 1 });
            }
            // Both are counted: 0.02 for the 4 shares filled by the gateway plus 1 gives 1.02, and
            // 0.05 plus 1 gives 1.05, so the other client's commission counts even though its
            // status does not.
            Assert.Equal((1.02, 1.05), (Math.Round(pending.Commission, 9), Math.Round(order.Commission, 9)));
        }

        [Fact]
        public void Positions_load_on_connect_and_follow_position_status()
        {
            var account = Connected();
            // The AAPL position stored in the constructor loads on connect.
            var aapl = Assert.Single(account.Positions);
            Assert.Equal(("AAPL", ETradeDirection.Long, 100d, 150d), (aapl.Symbol.Contract.Code, aapl.Direction, aapl.Quantity, aapl.AvgPrice));

            Gateway_.SetPosition(Account, Stock("IBM"), 5, 1);
            // A negative quantity turns the same position object to Short with quantity 30, so
            // positions are updated in place rather than replaced.
            Gateway_.SetPosition(Account, Stock("AAPL"), -30, 140);
            Assert.Equal((ETradeDirection.Short, 30d, 140d), (aapl.Direction, aapl.Quantity, aapl.AvgPrice));

            // Buying 2 MSFT from flat at 50: the gateway's cost rule sees the sign change from 0
            // to 2, so the average cost is the fill price of 50.
            Gateway_.Fill(int.Parse(Buy(account, "MSFT", 2).Id), 50);
            // Closing AAPL to 0 leaves two positions, the first with no symbol and the second
            // MSFT; IBM, set earlier, is not among Platform's symbols.
            Gateway_.SetPosition(Account, Stock("AAPL"), 0, 0);
            Assert.Equal(new[] { null, "MSFT" }, account.Positions.Select(p => p.Symbol?.Contract.Code));
            var msft = account.Positions[1];
            Assert.Equal(("MSFT", ETradeDirection.Long, 2d, 50d), (msft.Symbol.Contract.Code, msft.Direction, msft.Quantity, msft.AvgPrice));
        }

        [Fact]
        public async Task Orders_placed_before_connecting_load_as_pending_and_history_once()
        {
            // Client 7 places both orders and one fills before the provider first connects, so the
            // open one loads from the gateway's open orders and the filled one from its completed
            // orders.
            var open = Gateway_.PlaceOrder(7, Stock("MSFT"), new IBApi.Order { Action = "BUY", OrderType = "LMT", TotalQuantity = 4, LmtPrice = 30, Tif = "GTC" });
            var done = Gateway_.PlaceOrder(7, Stock("AAPL"), new IBApi.Order { Action = "SELL", OrderType = "MKT", TotalQuantity = 6, Tif = "DAY" });
            Gateway_.Fill(done.Order.PermId, 40);

            // Connecting twice must still give one pending and one history order, with no copies
            // from the second load.
            Connected();
            await Provider_.Disconnect();
            var account = Connected();
            var pending = Assert.Single(account.PendingOrders);
            var history = Assert.Single(account.HistoryOrders);
            // LMT loads as LimitBuy with its price and GTC; SELL becomes Sell with all 6 filled,
            // and CompletedTime comes from the gateway's completed state.
            Assert.Equal((open.Order.PermId.ToString(), EOrderType.LimitBuy, 30d, ETIF.GTC), (pending.Id, pending.OrderType, pending.Price, pending.Tif));
            Assert.Equal((done.Order.PermId.ToString(), EOrderStatus.Completed, ETradeDirection.Sell, 6d), (history.Id, history.Status, history.Direction, history.Filled));
            Assert.NotNull(history.CompletedTime);
        }
    }
}
