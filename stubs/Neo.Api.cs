// Stand-in for the trading platform's public API (Neo.Api.*), which the platform ships and which is
// not served here: only the types and members that the plug-in, the example and the tests use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Neo.Api.MarketData;
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using NLog;

namespace Neo.Api
{
    public enum ECurrency { USD, EUR }
    public enum EExchange { Non, ISLAND, CRYPTO, Bitmex, SMART }
    public enum ESymbolType { Stock, Crypto, Index, Future }
    public enum ETimeFrame { Min15, Min30, Min45, Min60, Hour, Hour4, Hour8, Day, Week, Month }
    public enum ETradeDirection { Buy, Sell, Long, Short }

    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetProperty<T>(ref T field, T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

namespace Neo.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProviderAttribute : Attribute
    {
        public string ProviderName { get; set; }
        public string Desc { get; set; }
        public string IconPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
    }
}

namespace Neo.Api.MarketData
{
    public interface ITimeValue
    {
        DateTime Time { get; }
    }

    public interface IBar : ITimeValue
    {
        double Open { get; }
        double High { get; }
        double Low { get; }
        double Close { get; }
        double Volume { get; }
    }

    public interface ITick : ITimeValue
    {
        double Bid { get; }
        double Ask { get; }
    }
}

namespace Neo.Api.Providers
{
    public enum EConnectionState { Disconnected, Connecting, Connected, DisConnecting }

    public interface IProvider : INotifyPropertyChanged
    {
        int Id { get; }
        string Name { get; }
        EConnectionState ConnectionState { get; }
        ILogger Logger { get; }
    }
}

namespace Neo.Api.Symbols
{
    public class SymbolContract
    {
        public string Code { get; set; }
        public ESymbolType SymbolType { get; set; }
        public EExchange Exchange { get; set; }
        public ECurrency Currency { get; set; }
        public int ProviderId { get; set; }
        public string ProviderName { get; set; }
        public string ProviderWideId => $"{Code}.{SymbolType}.{Exchange}.{Currency}";
        public string SystemWideId => $"{ProviderName}.{ProviderWideId}";
    }

    public interface ISymbolInfo
    {
        SymbolContract Contract { get; }
        ECurrency Currency { get; }
        int Digits { get; }
    }

    public interface ISymbolCommon : INotifyPropertyChanged
    {
    }

    public interface ISymbol : ISymbolCommon
    {
        SymbolContract Contract { get; }
        ISymbolInfo SymbolInfo { get; }
    }

    public interface ISymbolManager
    {
        Dictionary<string, ISymbolInfo> SymbolInfos { get; }
    }
}

namespace Neo.Api.Trading
{
    public enum EOrderStatus { Created, Executing, Completed, Cancelled }
    public enum EOrderType { Market, LimitBuy }
    public enum ETIF { DAY, GTC }
    public enum ETradeErrorCode { None, Done }

    public interface ITradingAccount
    {
        IProvider Provider { get; }
        string AccountCode { get; }
        TradeOperation PlaceOrder(OrderInfo orderInfo, Action<TradeResult> callback = null);
    }

    public class Order : BindableBase
    {
        protected EOrderStatus Status_;
        protected double Filled_;
        protected double FilledAvgPrice_;
        protected double LastFillPrice_;

        public Order(ITradingAccount account, string id, ISymbol symbol)
        {
            Id = id;
            Symbol = symbol;
        }

        public string Id { get; }
        public ISymbol Symbol { get; }
        public ETradeDirection Direction { get; set; }
        public EOrderType OrderType { get; set; }
        public double OriginalQuantity { get; set; }
        public double Price { get; set; }
        public ETIF Tif { get; set; }
        public string ParentId { get; set; }
        public DateTime? CompletedTime { get; set; }
        public double Commission { get; set; }
        public double Remaining => OriginalQuantity - Filled;
        public double FilledAvgPrice => FilledAvgPrice_;
        public double LastFillPrice => LastFillPrice_;

        public EOrderStatus Status
        {
            get => Status_;
            set => SetProperty(ref Status_, value, nameof(Status));
        }

        public double Filled
        {
            get => Filled_;
            set => SetProperty(ref Filled_, value, nameof(Filled));
        }
    }

    public class OrderInfo
    {
        public SymbolContract Contract { get; set; }
        public ETradeDirection Direction { get; set; }
        public EOrderType OrderType { get; set; }
        public double Quantity { get; set; }
        public ETIF Tif { get; set; }
    }

    public class LimitOrderInfo : OrderInfo
    {
        public double Price { get; set; }
    }

    public class TradeResult
    {
        public ETradeErrorCode ErrorCode { get; set; }
        public Order Order { get; set; }
    }

    public class TradeOperation
    {
        public TradeResult TradeResult { get; protected set; }
        public bool IsExecuting { get; set; }
    }
}
