// Replacement for the broker client library (NeoTwsApi.*), which is not served here. IbClient does the
// client's work against the gateway stand-in (Stubs.Gateway.TwsGateway) found listening at host and port.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using IBApi;
using NeoTwsApi.Enums;
using NeoTwsApi.EventArgs;
using NeoTwsApi.Models;
using NLog;
using Stubs.Gateway;

namespace NeoTwsApi.Enums
{
    public enum ETickByTickDataType { BidAsk }
    public enum EDataType { TRADES }
    public enum EExchangeTws { SMART, NASDAQ, PAXOS, Bitmex }
    public enum ESecTypeTws { Stock, Crypto, Index, Future }
    public enum EOrderActions { Buy, Sell, SShort }
    public enum EOrderStatusTws { PreSubmitted, Filled, Cancelled, Inactive }
    public enum ETifTws { DAY, GTC }
    public enum ETimeFrameTws { Min, Min15, Min30, Min45, Min60, Hour, Hour4, Hour8, Day, Week, Month }

    public enum EOrderTypeTws
    {
        [Description("MKT")] Market,
        [Description("LMT")] Limit
    }
}

namespace NeoTwsApi.EventArgs
{
    public class OpenOrderEventArgs
    {
        public Contract Contract { get; set; }
        public Order Order { get; set; }
        public OrderState OrderState { get; set; }
    }

    public class OrderStatusEventArgs
    {
        public int PermId { get; set; }
        public int ClientId { get; set; }
        public string Status { get; set; }
        public decimal Filled { get; set; }
        public double AvgFillPrice { get; set; }
        public double LastFillPrice { get; set; }
    }

    public class ExecutionDetailsEventArgs
    {
        public Execution Execution { get; set; }
    }

    public class PositionStatusEventArgs
    {
        public string Account { get; set; }
        public Contract Contract { get; set; }
        public decimal Position { get; set; }
        public double AverageCost { get; set; }
    }

    public class UpdateAccountValueEventArgs
    {
        public string Key { get; set; }
        public string AccountName { get; set; }
    }

    public class ErrorEventArgs
    {
        public ErrorEventArgs(int errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public int ErrorCode { get; }
        public string ErrorMessage { get; }

        public override string ToString()
        {
            return $"{ErrorCode}: {ErrorMessage}";
        }
    }

    public class TwsEventArs<T1, T2>
    {
        public TwsEventArs(T1 arg1, T2 arg2)
        {
            Arg1 = arg1;
            Arg2 = arg2;
        }

        public T1 Arg1 { get; }
        public T2 Arg2 { get; }
    }
}

namespace NeoTwsApi.Models
{
    // The doubles are named as the gateway's account value keys.
    public class AccountDetails
    {
        public string AccountCode { get; set; }
        public string AccountType { get; set; }
        public string Currency { get; set; }
        public double NetLiquidation { get; set; }
        public double TotalCashValue { get; set; }
        public double AccruedCash { get; set; }
        public double InitMarginReq { get; set; }
        public double MaintMarginReq { get; set; }
        public double BuyingPower { get; set; }
        public double AvailableFunds { get; set; }
        public double ExcessLiquidity { get; set; }
        public double DayTradesRemaining { get; set; }
        public double GrossPositionValue { get; set; }
        public double StockMarketValue { get; set; }
        public double RealizedPnL { get; set; }
        public double UnrealizedPnL { get; set; }

        // Sets the value named by an account value key; keys with no such value are ignored.
        internal void Set(string key, double value)
        {
            var p = typeof(AccountDetails).GetProperty(key);
            if (p?.PropertyType == typeof(double)) p.SetValue(this, value);
        }

        internal void CopyFrom(AccountDetails other)
        {
            foreach (var p in typeof(AccountDetails).GetProperties()) p.SetValue(this, p.GetValue(other));
        }
    }
}

namespace NeoTwsApi.Helpers
{
    public static class DateTimeEx
    {
        // The gateway's text times: "yyyyMMdd HH:mm:ss", or "yyyyMMdd" for daily bars.
        public static DateTime ToTwsDateTime(this string s)
        {
            return DateTime.ParseExact(s, new[] { "yyyyMMdd HH:mm:ss", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }

    public static class BarEx
    {
        public static DateTime Time(Bar b)
        {
            return b.Time.ToTwsDateTime();
        }
    }

    public static class HistoricalTickBidAskEx
    {
        public static DateTime Time(HistoricalTickBidAsk t)
        {
            return DateTimeOffset.FromUnixTimeSeconds(t.Time).LocalDateTime;
        }
    }
}

namespace NeoTwsApi
{
    public interface IIbClient
    {
        List<string> Accounts { get; }
        int ClientId { get; }
        event EventHandler<OpenOrderEventArgs> OpenOrderEvent;
        Task<AccountDetails> ReqAccountDetailsAsync(string account);
        Task<List<OpenOrderEventArgs>> ReqCompletedOrdersAsync();
        Task<List<OpenOrderEventArgs>> ReqOpenOrdersAsync();
        Task<List<PositionStatusEventArgs>> ReqPositions();
        Task<OpenOrderEventArgs> PlaceOrderAsync(Contract contract, Order order);
    }

    public class IbClient : IIbClient
    {
        private readonly ILogger Logger_;
        private readonly Dictionary<string, AccountDetails> AccountDetails_ = new Dictionary<string, AccountDetails>();
        private readonly Dictionary<string, Contract> TickSubscriptions_ = new Dictionary<string, Contract>();
        private TwsGateway Gateway_;

        public IbClient(string host, int port, int clientId, ILogger logger)
        {
            ClientId = clientId;
            Logger_ = logger;
        }

        public int TimeoutMilliseconds { get; set; }
        public int ClientId { get; private set; }
        public List<string> Accounts { get; private set; } = new List<string>();

        public event EventHandler<ErrorEventArgs> ErrorEvent;
        public event EventHandler<TwsEventArs<Contract, HistoricalTickBidAsk>> TickByTickBidAskEvent;
        public event EventHandler<UpdateAccountValueEventArgs> UpdateAccountValueEvent;
        public event EventHandler<PositionStatusEventArgs> PositionStatusEvent;
        public event EventHandler<OrderStatusEventArgs> OrderStatusEvent;
        public event EventHandler<OpenOrderEventArgs> OpenOrderEvent;
        public event EventHandler<ExecutionDetailsEventArgs> ExecutionDetailsEvent;
        public event EventHandler<CommissionReport> CommissionReportEvent;

        private TwsGateway Gateway => Gateway_ ?? throw new InvalidOperationException("Not connected to the gateway");

        /// <summary>
        /// Here connecting only looks up a TwsGateway object registered in this process under host
        /// and port. A TWS client instead opens a socket to a running TWS or IB Gateway. A failed
        /// lookup is reported through ErrorEvent as 502, the code TWS clients use for a failed
        /// connection, and the task gives false.
        /// </summary>
        public Task<bool> ConnectAsync(string host, int port, int clientId)
        {
            Gateway_ = TwsGateway.Find(host, port);
            if (Gateway_ == null)
            {
                Raise(new ErrorEventArgs(502, $"Couldn't connect to TWS at {host}:{port}."));
                return Task.FromResult(false);
            }
            ClientId = clientId;
            Logger_?.Info($"Connected to {host}:{port} as client {clientId}");
            Accounts = Gateway_.Connect(this);
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            Gateway_?.Disconnect(this);
            Gateway_ = null;
            TickSubscriptions_.Clear();
            return Task.CompletedTask;
        }

        // The same AccountDetails object per account, refreshed from the gateway on each request.
        public Task<AccountDetails> ReqAccountDetailsAsync(string account)
        {
            var source = Gateway.Account(account);
            if (!AccountDetails_.TryGetValue(account, out var details))
            {
                AccountDetails_[account] = details = new AccountDetails();
            }
            details.CopyFrom(source);
            return Task.FromResult(details);
        }

        public Task<List<OpenOrderEventArgs>> ReqCompletedOrdersAsync()
        {
            return Task.FromResult(Gateway.CompletedOrders());
        }

        public Task<List<OpenOrderEventArgs>> ReqOpenOrdersAsync()
        {
            return Task.FromResult(Gateway.OpenOrders());
        }

        public Task<List<PositionStatusEventArgs>> ReqPositions()
        {
            return Task.FromResult(Gateway.Positions());
        }

        public Task<OpenOrderEventArgs> PlaceOrderAsync(Contract contract, Order order)
        {
            return Task.FromResult(Gateway.PlaceOrder(ClientId, contract, order));
        }

        public Task SubTickByTickDataAsync(Contract contract, ETickByTickDataType type)
        {
            _ = Gateway;
            TickSubscriptions_[contract.Symbol] = contract;
            return Task.CompletedTask;
        }

        public void UnsubTickByTickData(Contract contract, ETickByTickDataType type)
        {
            TickSubscriptions_.Remove(contract.Symbol);
        }

        public Task<List<Bar>> ReqHistoricalDataAsync(Contract contract, DateTime start, DateTime end, ETimeFrameTws barSize, EDataType dataType, bool useRth)
        {
            return Task.FromResult(Gateway.Bars(contract.Symbol, barSize, start, end));
        }

        // What the gateway sends this client.
        internal void Raise(ErrorEventArgs e) => ErrorEvent?.Invoke(this, e);
        internal void Raise(PositionStatusEventArgs e) => PositionStatusEvent?.Invoke(this, e);
        internal void Raise(OrderStatusEventArgs e) => OrderStatusEvent?.Invoke(this, e);
        internal void Raise(OpenOrderEventArgs e) => OpenOrderEvent?.Invoke(this, e);
        internal void Raise(ExecutionDetailsEventArgs e) => ExecutionDetailsEvent?.Invoke(this, e);
        internal void Raise(CommissionReport e) => CommissionReportEvent?.Invoke(this, e);

        internal void RaiseAccountValue(string account, string key, double value)
        {
            if (AccountDetails_.TryGetValue(account, out var details)) details.Set(key, value);
            UpdateAccountValueEvent?.Invoke(this, new UpdateAccountValueEventArgs { Key = key, AccountName = account });
        }

        internal void RaiseTick(string symbol, HistoricalTickBidAsk tick)
        {
            if (TickSubscriptions_.TryGetValue(symbol, out var contract))
            {
                TickByTickBidAskEvent?.Invoke(this, new TwsEventArs<Contract, HistoricalTickBidAsk>(contract, tick));
            }
        }
    }
}
