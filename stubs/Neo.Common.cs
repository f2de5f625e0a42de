// Stand-in for the trading platform's common library (Neo.Common.*), which the platform ships and which
// is not served here: the base classes that the plug-in builds on, with the host's side of connecting.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Neo.Api;
using Neo.Api.Attributes;
using Neo.Api.MarketData;
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.Entities;
using Neo.Common.Symbols;
using NLog;

namespace Neo.Common.App
{
    public class NeoAppCommon
    {
        public static NeoAppCommon Instance { get; } = new NeoAppCommon();

        public Autofac.IContainer Container { get; set; }

        // There is no UI thread here, so the action runs at once on the calling thread.
        public void ExecuteInMainThread(Action action)
        {
            action();
        }

        public void ExecuteInMainThread(Action<object> action, object arg)
        {
            action(arg);
        }
    }
}

namespace Neo.Common.Entities
{
    public class UserProviderEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Neo.Common.Market
{
    public class SymbolManager : ISymbolManager
    {
        public Dictionary<string, ISymbolInfo> SymbolInfos { get; } = new Dictionary<string, ISymbolInfo>();
    }
}

namespace Neo.Common.MarketData
{
    public class Bar : IBar
    {
        public Bar(ISymbolInfo info, ETimeFrame tf, DateTime time, double open, double high, double low, double close, double volume, double value1, double value2)
        {
            Time = time;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            Volume = volume;
        }

        public DateTime Time { get; }
        public double Open { get; }
        public double High { get; }
        public double Low { get; }
        public double Close { get; }
        public double Volume { get; }
    }

    public class Tick : ITick
    {
        public Tick(ISymbolInfo info, DateTime time, double price, double value1, double value2, double bid, double bidSize, double value3, double ask, double askSize, double value4)
        {
            Time = time;
            Bid = bid;
            Ask = ask;
        }

        public DateTime Time { get; }
        public double Bid { get; }
        public double Ask { get; }
    }
}

namespace Neo.Common.Providers
{
    public abstract class Provider : BindableBase, IProvider
    {
        private EConnectionState ConnectionState_;
        private readonly Dictionary<string, Symbol> Symbols_ = new Dictionary<string, Symbol>();
        protected Dictionary<string, ISymbolInfo> SymbolInfos_ = new Dictionary<string, ISymbolInfo>();
        protected ObservableCollection<ITradingAccount> TradingAccounts_ = new ObservableCollection<ITradingAccount>();

        protected Provider()
        {
        }

        protected Provider(ILogger logger, UserProviderEntity entity, object manager)
        {
            Logger = logger;
            Id = entity.Id;
            Name = entity.Name;
            foreach (var p in GetType().GetProperties().Where(p => p.IsDefined(typeof(ParameterAttribute))))
            {
                var d = p.GetCustomAttribute<DefaultValueAttribute>();
                if (d != null) p.SetValue(this, d.Value);
            }
        }

        public int Id { get; }
        public string Name { get; }
        public ILogger Logger { get; }
        public bool HasHistoryData { get; protected set; }
        public bool HasRealtimeData { get; protected set; }
        public bool IsTradeable { get; protected set; }
        public ITradingAccount MainTradingAccount { get; protected set; }
        public IReadOnlyList<ITradingAccount> TradingAccounts => TradingAccounts_;

        public EConnectionState ConnectionState
        {
            get => ConnectionState_;
            private set => SetProperty(ref ConnectionState_, value, nameof(ConnectionState));
        }

        // One Symbol per contract, its contract stamped with this provider; null for contracts it does not list.
        public ISymbol GetSymbol(SymbolContract contract)
        {
            if (!SymbolInfos_.TryGetValue(contract.ProviderWideId, out var info)) return null;
            if (!Symbols_.TryGetValue(contract.ProviderWideId, out var s))
            {
                var c = info.Contract;
                s = new Symbol(info, new SymbolContract { Code = c.Code, SymbolType = c.SymbolType, Exchange = c.Exchange, Currency = c.Currency, ProviderId = Id, ProviderName = Name });
                Symbols_[contract.ProviderWideId] = s;
            }
            return s;
        }

        public async Task<bool> Connect()
        {
            ConnectionState = EConnectionState.Connecting;
            if (!await OnConnecting())
            {
                ConnectionState = EConnectionState.Disconnected;
                return false;
            }
            await OnConnected();
            ConnectionState = EConnectionState.Connected;
            return true;
        }

        public async Task Disconnect()
        {
            ConnectionState = EConnectionState.DisConnecting;
            await OnDisConnecting();
            ConnectionState = EConnectionState.Disconnected;
            await OnDisConnected();
        }

        protected abstract Task<bool> OnConnecting();
        protected abstract Task OnConnected();
        protected abstract Task OnDisConnecting();
        protected abstract Task OnDisConnected();
        public abstract Task<bool> DoSubscribe(ISymbolCommon symbol, bool sub = true);
        public abstract Task<List<ITimeValue>> GetHistDataAsync(SymbolContract contract, ETimeFrame tf, DateTime from, DateTime? to);
    }
}

namespace Neo.Common.Symbols
{
    public class SymbolInfo : ISymbolInfo
    {
        public SymbolContract Contract { get; set; }
        public ECurrency Currency { get; set; }
        public int Digits { get; set; }
    }

    public class Symbol : BindableBase, ISymbol
    {
        public Symbol(ISymbolInfo info, SymbolContract contract)
        {
            SymbolInfo = info;
            Contract = contract;
        }

        public ISymbolInfo SymbolInfo { get; }
        public SymbolContract Contract { get; }
        public DateTime Time { get; private set; }
        public double Bid { get; private set; }
        public double Ask { get; private set; }

        public void UpdateByTick_(ITick tick, bool flag1, bool flag2, bool flag3)
        {
            Time = tick.Time;
            Bid = tick.Bid;
            Ask = tick.Ask;
            OnPropertyChanged(nameof(Bid));
            OnPropertyChanged(nameof(Ask));
        }
    }
}

namespace Neo.Common.Trading
{
    public abstract class TradingAccount : BindableBase, ITradingAccount
    {
        protected double Equity_;
        protected double InitMargin_;
        protected double MaintainMargin_;
        protected ObservableCollection<Order> PendingOrders_ = new ObservableCollection<Order>();
        protected ObservableCollection<Order> HistoryOrders_ = new ObservableCollection<Order>();
        protected ObservableCollection<Position> Positions_ = new ObservableCollection<Position>();

        protected TradingAccount(IProvider provider, string accountCode)
        {
            Provider = provider;
            AccountCode = accountCode;
            provider.PropertyChanged += Con_PropertyChanged;
        }

        public IProvider Provider { get; }
        public string AccountCode { get; }
        public string Currency { get; set; }
        public ILogger Logger => Provider.Logger;
        public IReadOnlyList<Order> PendingOrders => PendingOrders_;
        public IReadOnlyList<Order> HistoryOrders => HistoryOrders_;
        public IReadOnlyList<Position> Positions => Positions_;
        public IEnumerable<Order> AllOrders => PendingOrders_.Concat(HistoryOrders_);

        public double Equity
        {
            get => Equity_;
            set => SetProperty(ref Equity_, value, nameof(Equity));
        }

        public double InitMargin
        {
            get => InitMargin_;
            set => SetProperty(ref InitMargin_, value, nameof(InitMargin));
        }

        public double MaintainMargin
        {
            get => MaintainMargin_;
            set => SetProperty(ref MaintainMargin_, value, nameof(MaintainMargin));
        }

        protected virtual void Con_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        public abstract TradeOperation PlaceOrder(OrderInfo orderInfo, Action<TradeResult> callback = null);
    }

    public class Position : BindableBase
    {
        protected double AvgPrice_;

        public Position(ITradingAccount account, ISymbol symbol)
        {
            Symbol = symbol;
        }

        public ISymbol Symbol { get; }
        public ETradeDirection Direction { get; set; }
        public double Quantity { get; set; }
        public double AvgPrice => AvgPrice_;
    }

    public class TradeOperationImp : TradeOperation
    {
        public TradeOperationImp(OrderInfo orderInfo, TradeResult result)
        {
            TradeResult = result;
            IsExecuting = true;
        }
    }

    public class TradeResultImp : TradeResult
    {
    }
}
