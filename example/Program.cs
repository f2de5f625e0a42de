/*
 * Drives the IB plug-in through its features inside one process. Main fills a symbol list and a
 * TwsGateway with an account, daily AAPL bars, an AAPL position and an MSFT limit order. It then
 * builds an IbProvider and takes it through connect, account listing, quote subscribe and
 * unsubscribe, historical bars, a market order that the gateway fills, an account value change and
 * disconnect. Each step is a call on the provider or account, or a push from the gateway, followed
 * by a console line showing the state it left.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Bar = IBApi.Bar;
using Contract = IBApi.Contract;
using Neo.Api;
using Neo.Api.MarketData;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.App;
using Neo.Common.Entities;
using Neo.Common.Market;
using Neo.Common.Symbols;
using Neo.Plugin.Ib;
using Neo.Plugin.Ib.Imp.Trading;
using NeoTwsApi.Enums;
using NeoTwsApi.Models;
using NLog;
using Stubs.Gateway;

namespace Neo.Plugin.Ib.Example
{
    /// <summary>
    /// Does the platform's part and the broker's: loads the plug-in against the gateway stand-in and runs
    /// each feature in turn, printing what comes back.
    /// </summary>
    internal static class Program
    {
        private const string Account = "DU1234567";

        private static Contract Stock(string code)
        {
            return new Contract { Symbol = code, SecType = "Stock", Exchange = "SMART", Currency = "USD" };
        }

        private static async Task Main()
        {
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteToConsole("${level:uppercase=true} ${message}"));

            // Each entry is keyed by the contract's ProviderWideId, e.g. Code AAPL gives
            // "AAPL.Stock.SMART.USD"; Provider.GetSymbol looks contracts up by this same key.
            var symbols = new SymbolManager();
            foreach (var code in new[] { "AAPL", "MSFT" })
            {
                var contract = new SymbolContract { Code = code, SymbolType = ESymbolType.Stock, Exchange = EExchange.SMART, Currency = ECurrency.USD };
                symbols.SymbolInfos[contract.ProviderWideId] = new SymbolInfo { Contract = contract, Currency = ECurrency.USD, Digits = 2 };
            }
            // The container goes on NeoAppCommon.Instance before the provider is built, and the
            // provider below is given null for its manager argument.
            var builder = new ContainerBuilder();
            builder.RegisterInstance(symbols).As<ISymbolManager>();
            NeoAppCommon.Instance.Container = builder.Build();

            // IbClient.ConnectAsync finds a gateway only by host and port, so the provider
            // connects only if its HostIp and Port, printed below, match these.
            var gateway = new TwsGateway("localhost", 4002);
            gateway.AddAccount(new AccountDetails { AccountCode = Account, AccountType = "INDIVIDUAL", Currency = "USD", NetLiquidation = 100000, TotalCashValue = 80000, BuyingPower = 400000, InitMarginReq = 5000, MaintMarginReq = 4000 });
            // The loop bound must stay below 10: "2026120{day}" is in yyyyMMdd form only for
            // one-digit days. For example, day 3 gives Open 193, High 196, Low 192, Close 195 and
            // Volume 1000003.
            for (var day = 1; day <= 5; day++)
            {
                gateway.AddBars("AAPL", ETimeFrameTws.Day, new Bar { Time = $"2026120{day}", Open = 190 + day, High = 193 + day, Low = 189 + day, Close = 192 + day, Volume = 1000000 + day });
            }
            gateway.SetPosition(Account, Stock("AAPL"), 100, 185.5);
            // This order and the position above are put on the gateway before any client connects,
            // so the provider can only learn of them from what the gateway reports after
            // connecting.
            gateway.PlaceOrder(7, Stock("MSFT"), new IBApi.Order { Action = "BUY", OrderType = "LMT", TotalQuantity = 10, LmtPrice = 400, Tif = "GTC" });

            var provider = new IbProvider(LogManager.GetLogger("Ib"), new UserProviderEntity { Id = 1, Name = "IB" }, null);
            // The interpolation is evaluated left to right, so ConnectionState is read after
            // Connect finishes. At that point it is Connected, or Disconnected if OnConnecting
            // returned false.
            Console.WriteLine($"Connect to {provider.HostIp}:{provider.Port} as client {provider.ClientId}: {await provider.Connect()}, {provider.ConnectionState}");
            foreach (IbTradingAccount a in provider.TradingAccounts)
            {
                Console.WriteLine($"Account {a.AccountCode} ({a.AccountType}, {a.Currency}): NetLiquidation {a.NetLiquidation}, Equity {a.Equity}, cash {a.TotalCashValue}, buying power {a.BuyingPower}, margin {a.InitMargin}/{a.MaintainMargin}");
            }
            var account = (IbTradingAccount)provider.MainTradingAccount;
            Console.WriteLine($"Main account: {account.AccountCode}");
            PrintOrdersAndPositions(account);

            // GetSymbol returns one Symbol per contract, stamped with ProviderId 1 and
            // ProviderName "IB". If the provider does not list the contract it returns null, and
            // the reads of aapl below would then throw.
            var aapl = (Symbol)provider.GetSymbol(symbols.SymbolInfos.Values.First().Contract);
            await provider.DoSubscribe(aapl);
            gateway.Quote("AAPL", 195.123, 195.187, 300, 200);
            Console.WriteLine($"Subscribed to AAPL, quote 195.123/195.187: bid {aapl.Bid}, ask {aapl.Ask}");
            // IbClient.RaiseTick forwards a quote only for symbols still in the client's
            // subscriptions. If unsubscribing removes AAPL, the 196/196.1 quote is dropped and Bid
            // and Ask print as before.
            await provider.DoSubscribe(aapl, false);
            gateway.Quote("AAPL", 196, 196.1, 300, 200);
            Console.WriteLine($"Unsubscribed, quote 196/196.1: bid {aapl.Bid}, ask {aapl.Ask}");

            // The window lies inside the five bars added above. Which of the days 2 to 4 come back
            // depends on how the gateway treats the range ends.
            var bars = await provider.GetHistDataAsync(aapl.Contract, ETimeFrame.Day, new DateTime(2026, 12, 2), new DateTime(2026, 12, 4));
            foreach (IBar b in bars)
            {
                Console.WriteLine($"Bar {b.Time:yyyy-MM-dd}: O {b.Open} H {b.High} L {b.Low} C {b.Close} V {b.Volume}");
            }

            Order_(account, gateway, aapl.Contract);

            // IbClient.RaiseAccountValue writes the key into the AccountDetails object that
            // ReqAccountDetailsAsync handed out, then raises UpdateAccountValueEvent.
            gateway.SetAccountValue(Account, "NetLiquidation", 101234.5);
            Console.WriteLine($"Gateway sent NetLiquidation 101234.5: NetLiquidation {account.NetLiquidation}, Equity {account.Equity}");

            await provider.Disconnect();
            Console.WriteLine($"Disconnect: {provider.ConnectionState}");
            gateway.Stop();
            LogManager.Shutdown();
        }

        /// <summary>
        /// Places a market buy of 50 and has the gateway fill it, then prints the account again.
        /// </summary>
        private static void Order_(IbTradingAccount account, TwsGateway gateway, SymbolContract contract)
        {
            // The callback must run before PlaceOrder returns. Otherwise order is still null and
            // int.Parse(order.Id) throws; Id must also be numeric text.
            Order order = null;
            account.PlaceOrder(new OrderInfo { Contract = contract, Direction = ETradeDirection.Buy, OrderType = EOrderType.Market, Quantity = 50, Tif = ETIF.DAY }, r =>
            {
                order = r.Order;
                Console.WriteLine($"Market buy 50 AAPL placed: {r.ErrorCode}, order {r.Order.Id} {r.Order.Status}");
            });
            Console.WriteLine($"Pending orders: {string.Join(", ", account.PendingOrders.Select(o => o.Id))}");
            gateway.Fill(int.Parse(order.Id), 196.05);
            // Order does not override Equals, so Contains is true only if this same Order object
            // was moved into HistoryOrders.
            Console.WriteLine($"Gateway filled it at 196.05: {order.Status}, filled {order.Filled} at {order.FilledAvgPrice}, commission {order.Commission}, in history {account.HistoryOrders.Contains(order)}");
            PrintOrdersAndPositions(account);
        }

        /// <summary>
        /// Prints pending orders, then history orders, then positions. Each line reads
        /// Symbol.Contract.Code, so an order or position without a Symbol would throw here.
        /// </summary>
        private static void PrintOrdersAndPositions(IbTradingAccount account)
        {
            foreach (var o in account.PendingOrders)
            {
                Console.WriteLine($"Pending order {o.Id}: {o.Direction} {o.OriginalQuantity} {o.Symbol.Contract.Code} {o.OrderType} {o.Price} {o.Tif}, {o.Status}");
            }
            foreach (var o in account.HistoryOrders)
            {
                Console.WriteLine($"History order {o.Id}: {o.Direction} {o.OriginalQuantity} {o.Symbol.Contract.Code} {o.OrderType}, {o.Status}, commission {o.Commission}");
            }
            foreach (var p in account.Positions)
            {
                Console.WriteLine($"Position {p.Symbol.Contract.Code}: {p.Direction} {p.Quantity} at {p.AvgPrice}");
            }
        }
    }
}
