/*
 * Converts between Neo symbol, market-data and trading types and their TWS and IBApi counterparts
 * through extension methods, ToIb for the Neo-to-TWS direction and ToNeo for the reverse. Most
 * enum mappings are switch statements that throw ArgumentOutOfRangeException for unmapped values.
 * The exchange conversions and the trade-direction conversion to TWS fall back to a default
 * instead. Contracts and orders are assembled from these enum conversions, and several mappings
 * are not symmetric, so a value may not survive a round trip.
 */
using System;
using Neo.Api.MarketData;
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using NeoTwsApi.Enums;
using NeoTwsApi.Helpers;
using IBApi;
using RLib.Base;
using Neo.Common.Trading;
using Bar = Neo.Common.MarketData.Bar;
using ECurrency = Neo.Api.ECurrency;
using EExchange = Neo.Api.EExchange;
using EExchangeTws = NeoTwsApi.Enums.EExchangeTws;
using EOrderActions = NeoTwsApi.Enums.EOrderActions;
using EOrderStatusTws = NeoTwsApi.Enums.EOrderStatusTws;
using EOrderTypeTws = NeoTwsApi.Enums.EOrderTypeTws;
using ESecTypeTws = NeoTwsApi.Enums.ESecTypeTws;
using ESymbolType = Neo.Api.ESymbolType;
using ETifTws = NeoTwsApi.Enums.ETifTws;
using ETimeFrame = Neo.Api.ETimeFrame;
using ETimeFrameTws = NeoTwsApi.Enums.ETimeFrameTws;
using ETradeDirection = Neo.Api.ETradeDirection;
using IBar = Neo.Api.MarketData.IBar;
using Order = IBApi.Order;
using SymbolContract = Neo.Api.Symbols.SymbolContract;
using Tick = Neo.Common.MarketData.Tick;

namespace Neo.Plugin.Ib.Helpers;

public static class IbHelper
{
    /// <summary>
    /// SecType and Exchange are the names of the mapped TWS enum values and Currency is the Neo
    /// currency name; a symbol type with no TWS mapping throws here.
    /// </summary>
    public static Contract ToIb(this SymbolContract sc)
    {
        return new Contract
        {
            Symbol = sc.Code,
            SecType = sc.SymbolType.ToIb().ToString(),
            Exchange = sc.Exchange.ToIb().ToString(),
            Currency = sc.Currency.ToString()
        };
    }

    /// <summary>
    /// An unrecognised SecType, Currency or non-null Exchange string makes Enum.Parse throw, a null
    /// Exchange becomes Non, and provider id and name are copied from con.
    /// </summary>
    public static SymbolContract ToNeo(this Contract sc, IProvider con)
    {
        var neo = new SymbolContract
        {
            Code = sc.Symbol,
            SymbolType = Enum.Parse<ESecTypeTws>(sc.SecType).ToNeo(),
            Exchange = sc.Exchange != null ? Enum.Parse<EExchangeTws>(sc.Exchange).ToNeo() : EExchange.Non,
            Currency = Enum.Parse<ECurrency>(sc.Currency),
            ProviderId = con.Id,
            ProviderName = con.Name
        };
        // A null Exchange, or a parsed exchange outside the four mapped ones, first yields Non; a
        // crypto contract in that state ends up on CRYPTO.
        if (neo.Exchange == EExchange.Non && neo.SymbolType == ESymbolType.Crypto)
        {
            neo.Exchange = EExchange.CRYPTO;
        }

        return neo;
    }

    public static ESecTypeTws ToIb(this ESymbolType t)
    {
        switch (t)
        {
            case ESymbolType.Stock: return ESecTypeTws.Stock;
            case ESymbolType.Crypto: return ESecTypeTws.Crypto;
            case ESymbolType.Index: return ESecTypeTws.Index;
            case ESymbolType.Future: return ESecTypeTws.Future;
        }
        throw new ArgumentOutOfRangeException(nameof(t), t, null);
    }

    public static ESymbolType ToNeo(this ESecTypeTws t)
    {
        switch (t)
        {
            case ESecTypeTws.Stock: return ESymbolType.Stock;
            case ESecTypeTws.Crypto: return ESymbolType.Crypto;
            case ESecTypeTws.Index: return ESymbolType.Index;
            case ESecTypeTws.Future: return ESymbolType.Future;
        }
        throw new ArgumentOutOfRangeException(nameof(t), t, null);
    }

    /// <summary>
    /// Every exchange without an explicit case, including Non, maps to SMART, so Non does not
    /// round-trip: it comes back from ToNeo as SMART.
    /// </summary>
    public static EExchangeTws ToIb(this EExchange t)
    {
        switch (t)
        {
            case EExchange.ISLAND: return EExchangeTws.NASDAQ;
            case EExchange.CRYPTO: return EExchangeTws.PAXOS;
            case EExchange.Bitmex: return EExchangeTws.Bitmex;
            case EExchange.SMART: return EExchangeTws.SMART;
            default: return EExchangeTws.SMART;
        }
    }

    /// <summary>
    /// Unmapped TWS exchanges return Non instead of throwing, which is the value ToNeo(Contract)
    /// checks for its crypto fallback.
    /// </summary>
    public static EExchange ToNeo(this EExchangeTws t)
    {
        switch (t)
        {
            case EExchangeTws.NASDAQ: return EExchange.ISLAND;
            case EExchangeTws.PAXOS: return EExchange.CRYPTO;
            case EExchangeTws.Bitmex: return EExchange.Bitmex;
            case EExchangeTws.SMART: return EExchange.SMART;
        }
        return EExchange.Non;
    }

    /// <summary>
    /// Only the ten listed time frames are supported; any other ETimeFrame throws.
    /// </summary>
    public static ETimeFrameTws ToIb(this ETimeFrame tf)
    {
        switch (tf)
        {
            case ETimeFrame.Hour: return ETimeFrameTws.Hour;
            case ETimeFrame.Hour4: return ETimeFrameTws.Hour4;
            case ETimeFrame.Hour8: return ETimeFrameTws.Hour8;
            case ETimeFrame.Day: return ETimeFrameTws.Day;
            case ETimeFrame.Week: return ETimeFrameTws.Week;
            case ETimeFrame.Month: return ETimeFrameTws.Month;
            case ETimeFrame.Min15: return ETimeFrameTws.Min15;
            case ETimeFrame.Min30: return ETimeFrameTws.Min30;
            case ETimeFrame.Min45: return ETimeFrameTws.Min45;
            case ETimeFrame.Min60: return ETimeFrameTws.Min60;
        }
        throw new ArgumentOutOfRangeException(nameof(tf), tf, null);
    }

    /// <summary>
    /// The bar time comes from BarEx.Time, volume is converted to double and the two trailing
    /// values are left as NaN.
    /// </summary>
    public static IBar ToNeo(this IBApi.Bar b, ISymbolInfo info, ETimeFrame tf)
    {
        return new Neo.Common.MarketData.Bar(info, tf, BarEx.Time(b), b.Open, b.High, b.Low, b.Close, Convert.ToDouble(b.Volume), double.NaN,
            double.NaN);
    }
    
    /// <summary>
    /// Prices are rounded to info.Digits and sizes converted to double; the rounded bid price is
    /// passed both as the first price and as the bid price, and slots with no source value are NaN.
    /// </summary>
    public static ITick ToNeo(this IBApi.HistoricalTickBidAsk t, ISymbolInfo info)
    {
        return new Tick(info, HistoricalTickBidAskEx.Time(t), t.PriceBid.Round(info.Digits),double.NaN,double.NaN, t.PriceBid.Round(info.Digits), Convert.ToDouble(t.SizeBid), double.NaN, t.PriceAsk.Round(info.Digits), Convert.ToDouble(t.SizeAsk),double.NaN);
    }
    
    /// <summary>
    /// Every direction other than Buy and Sell maps to SShort, while the reverse conversion throws
    /// for SShort, so such an action cannot be read back.
    /// </summary>
    public static EOrderActions ToIb(this ETradeDirection t)
    {
        switch (t)
        {
            case ETradeDirection.Buy: return EOrderActions.Buy;
            case ETradeDirection.Sell: return EOrderActions.Sell;
            default: return EOrderActions.SShort;
        }
    }

    public static ETradeDirection ToNeo(this EOrderActions t)
    {
        switch (t)
        {
            case EOrderActions.Buy: return ETradeDirection.Buy;
            case EOrderActions.Sell: return ETradeDirection.Sell;
        }
        throw new ArgumentOutOfRangeException(nameof(t), t, null);
    }

    /// <summary>
    /// Executing maps to PreSubmitted and Completed to Filled; any status outside the four cases
    /// throws.
    /// </summary>
    public static EOrderStatusTws ToIb(this EOrderStatus t)
    {
        switch (t)
        {
            case EOrderStatus.Cancelled: return EOrderStatusTws.Cancelled;
            case EOrderStatus.Executing: return EOrderStatusTws.PreSubmitted;
            case EOrderStatus.Completed: return EOrderStatusTws.Filled;
            case EOrderStatus.Created: return EOrderStatusTws.Inactive;
        }
        throw new ArgumentOutOfRangeException(nameof(t), t, null);
    }
    
    /// <summary>
    /// A TWS status other than Cancelled, PreSubmitted, Filled or Inactive throws rather than being
    /// defaulted.
    /// </summary>
    public static EOrderStatus ToNeo(this EOrderStatusTws t)
    {
        switch (t)
        {
            case EOrderStatusTws.Cancelled: return EOrderStatus.Cancelled;
            case EOrderStatusTws.PreSubmitted: return EOrderStatus.Executing;
            case EOrderStatusTws.Filled: return EOrderStatus.Completed;
            case EOrderStatusTws.Inactive: return EOrderStatus.Created;
        }
        throw new ArgumentOutOfRangeException(nameof(t), t, null);
    }
    
    /// <summary>
    /// LimitBuy maps to Limit, and since ToNeo turns every Limit back into LimitBuy, a limit order
    /// always reads back as LimitBuy.
    /// </summary>
    public static EOrderTypeTws ToIb(this EOrderType t)
    {
        switch (t)
        {
            case EOrderType.Market: return EOrderTypeTws.Market;
            case EOrderType.LimitBuy: return EOrderTypeTws.Limit;
        }
        throw new ArgumentOutOfRangeException(nameof(t), t, null);
    }

    public static EOrderType ToNeo(this EOrderTypeTws t)
    {
        switch (t)
        {
            case EOrderTypeTws.Market: return EOrderType.Market;
            case EOrderTypeTws.Limit: return EOrderType.LimitBuy;
        }
        throw new ArgumentOutOfRangeException(nameof(t), t, null);
    }

    /// <summary>
    /// Action is the TWS action's enum name, OrderType is the string GetDescription returns for the
    /// mapped type, quantity is converted to decimal, and Tif is the Neo ETIF name. A limit price
    /// is set only when the info is a LimitOrderInfo.
    /// </summary>
    public static Order ToIb(this OrderInfo o)
    {
        var io = new Order
        {
            Action = o.Direction.ToIb().ToString(),
            OrderType = ToIb(o.OrderType).GetDescription(),
            TotalQuantity = Convert.ToDecimal(o.Quantity),
            Tif = o.Tif.ToString(),
        };
        if (o is LimitOrderInfo limitOrderInfo)
        {
            io.LmtPrice = limitOrderInfo.Price;
        }

        return io;
    }

    /// <summary>
    /// Converts by numeric cast, so it depends on ETIF and ETifTws sharing underlying values; an
    /// undefined value passes through unchecked.
    /// </summary>
    public static ETifTws ToIb(this ETIF tif)
    {
        return (ETifTws)tif;
    }

    /// <summary>
    /// Same numeric cast in the other direction.
    /// </summary>
    public static ETIF ToNeo(this ETifTws tif)
    {
        return (ETIF)tif;
    }
}
