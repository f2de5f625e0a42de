// Stand-in for the broker's server (TWS / IB Gateway), which is not here: a plain in-memory gateway that
// IbClient finds by host and port, for the example and the tests to drive. It holds accounts, bars,
// positions and orders, and sends clients what a gateway sends, in the broker's order of events.
using System;
using System.Collections.Generic;
using System.Linq;
using IBApi;
using NeoTwsApi;
using NeoTwsApi.Enums;
using NeoTwsApi.EventArgs;
using NeoTwsApi.Helpers;
using NeoTwsApi.Models;
using RLib.Base;

namespace Stubs.Gateway
{
    public class TwsGateway
    {
        private static readonly Dictionary<string, TwsGateway> Listening_ = new Dictionary<string, TwsGateway>();
        private readonly string Address_;
        private readonly List<IbClient> Clients_ = new List<IbClient>();
        private readonly List<AccountDetails> Accounts_ = new List<AccountDetails>();
        private readonly List<(string Symbol, ETimeFrameTws BarSize, Bar Bar)> Bars_ = new List<(string, ETimeFrameTws, Bar)>();
        private readonly List<PositionStatusEventArgs> Positions_ = new List<PositionStatusEventArgs>();
        private readonly List<(int ClientId, OpenOrderEventArgs Order)> OpenOrders_ = new List<(int, OpenOrderEventArgs)>();
        private readonly List<OpenOrderEventArgs> CompletedOrders_ = new List<OpenOrderEventArgs>();
        private int NextPermId_ = 1001;
        private int NextExecId_ = 1;

        public TwsGateway(string host, int port)
        {
            Address_ = $"{host}:{port}";
            lock (Listening_)
            {
                Listening_.Add(Address_, this);
            }
        }

        /// <summary>
        /// The charge is a flat rate per share with no minimum or fees, so it is always shares ×
        /// rate, e.g. 100 shares give 0.5; the broker's real charges depend on the account's
        /// pricing plan.
        /// </summary>
        public double CommissionPerShare { get; set; } = 0.005;

        public void Stop()
        {
            lock (Listening_)
            {
                Listening_.Remove(Address_);
            }
            Clients_.Clear();
        }

        internal static TwsGateway Find(string host, int port)
        {
            lock (Listening_)
            {
                return Listening_.GetValueOrDefault($"{host}:{port}");
            }
        }

        internal List<string> Connect(IbClient client)
        {
            Clients_.Add(client);
            client.Raise(new ErrorEventArgs(2104, "Market data farm connection is OK:usfarm"));
            client.Raise(new ErrorEventArgs(2106, "HMDS data farm connection is OK:ushmds"));
            return Accounts_.Select(a => a.AccountCode).ToList();
        }

        internal void Disconnect(IbClient client)
        {
            Clients_.Remove(client);
        }

        private void Send(Action<IbClient> raise)
        {
            foreach (var client in Clients_.ToList()) raise(client);
        }

        public void AddAccount(AccountDetails details)
        {
            Accounts_.Add(details);
        }

        internal AccountDetails Account(string code)
        {
            return Accounts_.FirstOrDefault(a => a.AccountCode == code) ?? throw new ArgumentException($"No account {code}");
        }

        public void SetAccountValue(string account, string key, double value)
        {
            Account(account).Set(key, value);
            Send(c => c.RaiseAccountValue(account, key, value));
        }

        public void AddBars(string symbol, ETimeFrameTws barSize, params Bar[] bars)
        {
            Bars_.AddRange(bars.Select(b => (symbol, barSize, b)));
        }

        internal List<Bar> Bars(string symbol, ETimeFrameTws barSize, DateTime start, DateTime end)
        {
            return Bars_.Where(b => b.Symbol == symbol && b.BarSize == barSize).Select(b => b.Bar)
                        .Where(b => BarEx.Time(b) is var time && time >= start && time <= end).ToList();
        }

        /// <summary>
        /// The gateway keeps no market data subscriptions: each quote goes to every connected
        /// client, timestamped now, whereas TWS streams quotes only for requests a client has made.
        /// </summary>
        public void Quote(string symbol, double bid, double ask, decimal bidSize, decimal askSize)
        {
            var tick = new HistoricalTickBidAsk { Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), PriceBid = bid, PriceAsk = ask, SizeBid = bidSize, SizeAsk = askSize };
            Send(c => c.RaiseTick(symbol, tick));
        }

        internal List<PositionStatusEventArgs> Positions()
        {
            return Positions_.ToList();
        }

        public void SetPosition(string account, Contract contract, decimal quantity, double averageCost)
        {
            Positions_.RemoveAll(p => p.Account == account && p.Contract.Symbol == contract.Symbol);
            var e = new PositionStatusEventArgs { Account = account, Contract = contract, Position = quantity, AverageCost = averageCost };
            if (quantity != 0) Positions_.Add(e);
            Send(c => c.Raise(e));
        }

        internal List<OpenOrderEventArgs> OpenOrders()
        {
            return OpenOrders_.Select(o => o.Order).ToList();
        }

        internal List<OpenOrderEventArgs> CompletedOrders()
        {
            return CompletedOrders_.ToList();
        }

        /// <summary>
        /// Orders are never routed or filled here: each stays PreSubmitted until Fill is called,
        /// unlike the broker, which moves orders on by itself.
        /// </summary>
        public OpenOrderEventArgs PlaceOrder(int clientId, Contract contract, Order order)
        {
            order.PermId = NextPermId_++;
            order.Account ??= Accounts_[0].AccountCode;
            var e = new OpenOrderEventArgs { Contract = contract, Order = order, OrderState = new OrderState { Status = nameof(EOrderStatusTws.PreSubmitted) } };
            OpenOrders_.Add((clientId, e));
            Send(c => c.Raise(e));
            SendStatus(clientId, order, EOrderStatusTws.PreSubmitted, 0);
            return e;
        }

        private void SendStatus(int clientId, Order order, EOrderStatusTws status, double price)
        {
            var e = new OrderStatusEventArgs { PermId = order.PermId, ClientId = clientId, Status = status.ToString(), Filled = order.FilledQuantity, AvgFillPrice = price, LastFillPrice = price };
            Send(c => c.Raise(e));
        }

        // Fills what remains of an open order at one price.
        public void Fill(int permId, double price)
        {
            var (clientId, open) = OpenOrders_.First(o => o.Order.Order.PermId == permId);
            var order = open.Order;
            var shares = order.TotalQuantity - order.FilledQuantity;
            // The whole remainder fills in one execution at one price, whereas the broker may fill
            // an order in several parts and at several prices.
            var execution = new Execution { ExecId = $"0000e{NextExecId_++}.01", PermId = permId };
            Send(c => c.Raise(new ExecutionDetailsEventArgs { Execution = execution }));

            order.FilledQuantity = order.TotalQuantity;
            SendStatus(clientId, order, EOrderStatusTws.Filled, price);
            var report = new CommissionReport { ExecId = execution.ExecId, Commission = CommissionPerShare * (double)shares };
            Send(c => c.Raise(report));

            var held = Positions_.FirstOrDefault(p => p.Account == order.Account && p.Contract.Symbol == open.Contract.Symbol);
            var quantity = held?.Position ?? 0;
            var cost = held?.AverageCost ?? 0;
            var change = order.Action.ToEnum<EOrderActions>() == EOrderActions.Buy ? shares : -shares;
            var total = quantity + change;
            // Adding to a position averages the cost; reducing keeps it; opening or reversing takes the fill price.
            var averageCost = total == 0 ? 0
                : Math.Sign(total) != Math.Sign(quantity) ? price
                : Math.Abs(total) > Math.Abs(quantity) ? ((double)quantity * cost + (double)change * price) / (double)total
                : cost;
            SetPosition(order.Account, open.Contract, total, averageCost);

            OpenOrders_.RemoveAll(o => o.Order == open);
            var state = new OrderState { Status = nameof(EOrderStatusTws.Filled), CompletedTime = DateTime.Now.ToString("yyyyMMdd HH:mm:ss") };
            CompletedOrders_.Add(new OpenOrderEventArgs { Contract = open.Contract, Order = order, OrderState = state });
        }
    }
}
