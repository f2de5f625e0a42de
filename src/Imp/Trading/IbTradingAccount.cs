/*
 * Keeps a Neo trading account in step with a TWS account reached through the provider's IbClient.
 * Account values sit in notifying properties refreshed from the shared AccountDetails object.
 * Orders and positions sit in base-class collections and are changed by the event handler methods
 * and by three fetch methods. Orders are matched by PermId as a string, and positions by the
 * SystemWideId of the converted contract. When the provider becomes Connected, completed orders,
 * open orders and positions are requested again, and PlaceOrder submits orders asynchronously on
 * the main thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using IBApi;
using Neo.Api.MarketData;
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.App;
using Neo.Common.Trading;
using Neo.Plugin.Ib.Api.Providers;
using Neo.Plugin.Ib.Api.Trading;
using Neo.Plugin.Ib.Helpers;
using NLog;
using ObjectDumping;
using RLib.Base;
using NeoTwsApi;
using NeoTwsApi.EventArgs;
using NeoTwsApi.Models;
using OpenOrderEventArgs = NeoTwsApi.EventArgs.OpenOrderEventArgs;

namespace Neo.Plugin.Ib.Imp.Trading;

public class IbTradingAccount : TradingAccount, IIbTradingAccount
{
    /// <summary>
    /// Backing fields for the notifying properties below; the constructor assigns most of them
    /// directly, bypassing SetProperty for the initial values.
    /// </summary>
    protected double BuyingPower_;
    private double TotalCashValue_;
    private double GrossPositionValue_;
    private double StockMarketValue_;
    private double DayTradesRemaining_;
    private double NetLiquidation_;
    private double AccruedCash_;
    private double AvailableFunds_;
    private double ExcessLiquidity_;
    private double RealizedPnL_;
    private double UnrealizedPnL_;
    
    public AccountDetails AccountDetails { get; protected set; }

    /// <summary>
    /// Casts the provider on every access; a provider that is not an IIbProvider makes the as-cast
    /// yield null, so this throws NullReferenceException.
    /// </summary>
    public IIbClient IbClient => (base.Provider as IIbProvider).IbClient;

    public string AccountType { get; set; }

    public double BuyingPower
    {
        get => BuyingPower_;
        set => SetProperty(ref BuyingPower_, value, nameof (BuyingPower));
    }

    public double TotalCashValue
    {
        get => TotalCashValue_;
        set => SetProperty(ref TotalCashValue_, value, nameof (TotalCashValue));
    }

    public double GrossPositionValue
    {
        get => GrossPositionValue_;
        set => SetProperty(ref GrossPositionValue_, value, nameof (GrossPositionValue));
    }

    public double StockMarketValue
    {
        get => StockMarketValue_;
        set => SetProperty(ref StockMarketValue_, value, nameof (StockMarketValue));
    }

    public double DayTradesRemaining
    {
        get => DayTradesRemaining_;
        set
        {
            SetProperty(ref DayTradesRemaining_, value, nameof (DayTradesRemaining));
        }
    }

    public double NetLiquidation
    {
        get => NetLiquidation_;
        set => SetProperty(ref NetLiquidation_, value, nameof (NetLiquidation));
    }

    public double AccruedCash
    {
        get => AccruedCash_;
        set => SetProperty(ref AccruedCash_, value, nameof (AccruedCash) );
    }

    public double AvailableFunds
    {
        get => AvailableFunds_;
        set => SetProperty(ref AvailableFunds_, value, nameof (AvailableFunds));
    }

    public double ExcessLiquidity
    {
        get => ExcessLiquidity_;
        set => SetProperty(ref ExcessLiquidity_, value, nameof (ExcessLiquidity));
    }

    public double RealizedPnL
    {
        get => RealizedPnL_;
        set => SetProperty(ref RealizedPnL_, value, nameof (RealizedPnL));
    }

    public double UnrealizedPnL
    {
        get => UnrealizedPnL_;
        set => SetProperty(ref UnrealizedPnL_, value, nameof (UnrealizedPnL));
    }

    /// <summary>
    /// The key only selects which property to refresh: the value is read from AccountDetails, not
    /// from args, so that object must already hold the new value when this runs. Unlisted keys are
    /// ignored, and a NetLiquidation update also sets Equity.
    /// </summary>
    public void OnUpdateAccount_(UpdateAccountValueEventArgs args)
    {
        switch (args.Key)
        {
            case "NetLiquidation":
                NetLiquidation = this.AccountDetails.NetLiquidation;
                Equity = NetLiquidation;
                break;
            case "TotalCashValue":
                TotalCashValue = this.AccountDetails.TotalCashValue;
                break;
            case "AccruedCash":
                AccruedCash = this.AccountDetails.AccruedCash;
                break;
            case "InitMarginReq":
                this.InitMargin = this.AccountDetails.InitMarginReq;
                break;
            case "MaintMarginReq":
                this.MaintainMargin = this.AccountDetails.MaintMarginReq;
                break;
            case "BuyingPower":
                BuyingPower = this.AccountDetails.BuyingPower;
                break;
            case "AvailableFunds":
                AvailableFunds = this.AccountDetails.AvailableFunds;
                break;
            case "ExcessLiquidity":
                ExcessLiquidity = this.AccountDetails.ExcessLiquidity;
                break;
            case "DayTradesRemaining":
                DayTradesRemaining = this.AccountDetails.DayTradesRemaining;
                break;
            case "GrossPositionValue":
                GrossPositionValue = this.AccountDetails.GrossPositionValue;
                break;
            case "StockMarketValue":
                StockMarketValue = this.AccountDetails.StockMarketValue;
                break;
            case "RealizedPnL":
                RealizedPnL = this.AccountDetails.RealizedPnL;
                break;
            case "UnrealizedPnL":
                UnrealizedPnL = this.AccountDetails.UnrealizedPnL;
                break;
        }
    }

    /// <summary>
    /// A known order is updated where it is, even if it is already in history, and an unknown one
    /// is added as pending.
    /// </summary>
    public void OnOpenOrderEvent_(OpenOrderEventArgs e)
    {
        var io = base.AllOrders.FirstOrDefault(p => p.Id == e.Order.PermId.ToString()) as IbOrder;
        if (io != null)
        {
            io.Update_(e.Order, e.OrderState);
        }
        else
        {
            PendingOrders_.Add(new IbOrder(this, e.Contract, e.Order, e.OrderState));
        }

        base.Logger.Info(e.Dump());
    }

    /// <summary>
    /// Status updates apply only to known orders; unknown PermIds are only logged.
    /// </summary>
    public void OnOrderStatusEvent_(OrderStatusEventArgs e)
    {
        var o = base.AllOrders.FirstOrDefault(p => p.Id == e.PermId.ToString()) as IbOrder;
        if (o != null)
        {
            o.Update_(e);
            // Only Completed moves an order out of the pending list; other statuses, including
            // Cancelled, leave it in place. The pending check keeps an order already in history
            // from being added there twice.
            if (o.Status == EOrderStatus.Completed && PendingOrders_.Any(p => p.Id == e.PermId.ToString()))
            {
                HistoryOrders_.Add(o);
                PendingOrders_.Remove(o);
            }
        }
        
        base.Logger.Info(e.Dump());
    }

    /// <summary>
    /// Keying by the converted contract means ToNeo's parsing rules apply, so a contract with an
    /// unparseable SecType or Currency throws here.
    /// </summary>
    public void OnUpdatePositionStatus_(PositionStatusEventArgs e)
    {
        var id = e.Contract.ToNeo(this.Provider).SystemWideId;
        var position = Positions_.FirstOrDefault(p => p.Symbol?.Contract.SystemWideId == id) as IbPosition;
        if (position != null)
        {
            position.Update_(e);

            // A position within 1e-6 of zero quantity is dropped; the add below has no such check,
            // so a zero-quantity first report is still tracked.
            if (DoubleEx.NearlyEqual(position.Quantity, 0, 1e-6))
            {
                Positions_.Remove(position);
            }
        }
        else
        {
            Positions_.Add(new IbPosition(this, e));
        }

        base.Logger.Info(e.Dump());
    }

    public void OnUpdateCommissionReport_(CommissionReport e)
    {
        // Commission reports are looked up among pending and history orders, by execution id.
        var io = base.AllOrders.OfType<IbOrder>().FirstOrDefault(p => p.Executions.Any(b => b.Execution.ExecId == e.ExecId));
        // A report whose execution is not yet present on any order is dropped, so it only takes
        // effect once that execution has been recorded.
        if (io != null)
        {
            io.Update_(e);
        }

        base.Logger.Info(e.Dump());
    }

    public void OnUpdateExecutionDetails_(ExecutionDetailsEventArgs e)
    {
        // Executions are applied to pending and history orders; ones for unknown PermIds are ignored.
        var io = base.AllOrders.FirstOrDefault(p => p.Id == e.Execution.PermId.ToString()) as IbOrder;
        io?.Update_(e);
        base.Logger.Info(e.Dump());
    }

    /// <summary>
    /// Runs as async void, so callers cannot await it and only TaskCanceledException is handled;
    /// completed orders are matched against history orders only and added there when new.
    /// </summary>
    protected async void GetCompletedOrders_()
    {
        try
        {
            var orders = await IbClient.ReqCompletedOrdersAsync();
            foreach (var e in orders)
            {
                var io = HistoryOrders.FirstOrDefault(p => p.Id == e.Order.PermId.ToString()) as IbOrder;
                if (io != null)
                {
                    io.Update_(e.Order, e.OrderState);
                }
                else
                {
                    HistoryOrders_.Add(new IbOrder(this, e.Contract, e.Order, e.OrderState));
                }
            }
        }
        catch (TaskCanceledException ex)
        {
            this.Logger.Error(ex.ToString());
            // A cancelled request is retried by calling the method again while the provider stays
            // connected, with no limit or delay.
            if (this.Provider.ConnectionState == EConnectionState.Connected)
            {
                GetCompletedOrders_();
            }
        }
    }

    /// <summary>
    /// Same pattern as GetCompletedOrders_, but matches against and adds to the pending orders.
    /// </summary>
    protected async void GetOpenOrders_()
    {
        try
        {
            var orders = await IbClient.ReqOpenOrdersAsync();
            foreach (var e in orders)
            {
                var io = PendingOrders.FirstOrDefault(p => p.Id == e.Order.PermId.ToString()) as IbOrder;
                if (io != null)
                {
                    io.Update_(e.Order, e.OrderState);
                }
                else
                {
                    PendingOrders_.Add(new IbOrder(this, e.Contract, e.Order, e.OrderState));
                }
            }
        }
        catch (TaskCanceledException ex)
        {
            this.Logger.Error(ex.ToString());
            if (this.Provider.ConnectionState == EConnectionState.Connected)
            {
                GetOpenOrders_();
            }
        }
    }

    /// <summary>
    /// Positions reported here with zero quantity are not removed, unlike in
    /// OnUpdatePositionStatus_.
    /// </summary>
    protected async void GetPositions_()
    {
        try
        {
            var res = await IbClient.ReqPositions();
            foreach (var e in res)
            {
                var id = e.Contract.ToNeo(this.Provider).SystemWideId;
                var position = Positions_.FirstOrDefault(p => p.Symbol?.Contract.SystemWideId == id) as IbPosition;
                if (position != null)
                {
                    position.Update_(e);
                }
                else
                {
                    Positions_.Add(new IbPosition(this, e));
                }
            }
        }
        catch (TaskCanceledException ex)
        {
            this.Logger.Error(ex.ToString());
            if (this.Provider.ConnectionState == EConnectionState.Connected)
            {
                GetPositions_();
            }
        }
    }
    
    /// <summary>
    /// Returns a TradeOperation at once and does the placement later on the main thread, passing
    /// the operation in as the action's argument. The result, IsExecuting and the callback are only
    /// set or invoked after placement has finished or failed.
    /// </summary>
    public override TradeOperation PlaceOrder(OrderInfo orderInfo, Action<TradeResult> callback = null)
    {
        var to = new TradeOperationImp(null, new TradeResultImp());
        NeoAppCommon.Instance.ExecuteInMainThread(new Action<object>(async arg =>
        {
            var tradeOperation = arg as TradeOperationImp;

            IbOrder o = null;
            OpenOrderEventArgs oe = null;
            try
            {
                oe = await IbClient.PlaceOrderAsync(orderInfo.Contract.ToIb(), orderInfo.ToIb());
            }
            catch (Exception ex)
            {
                // A failed, timed-out or cancelled placement is logged and called back without Done.
                base.Logger.Error(ex.ToString());
            }
            // The returned order is looked up among pending orders first, so one already added by
            // an open-order event is updated rather than duplicated; ErrorCode ends as Done when o
            // is set and None otherwise.
            if (oe != null)
            {
                o = PendingOrders.FirstOrDefault(p => p.Id == oe.Order.PermId.ToString()) as IbOrder;
                if (o != null)
                {
                    o.Update_(oe.Order, oe.OrderState);
                }
                else
                {
                    o = new IbOrder(this, oe.Contract, oe.Order, oe.OrderState);
                    PendingOrders_.Add(o);
                }
            }
            (tradeOperation.TradeResult as TradeResultImp).ErrorCode = o != null ? ETradeErrorCode.Done : ETradeErrorCode.None;
            (tradeOperation.TradeResult as TradeResultImp).Order = o;
            tradeOperation.IsExecuting = false;
            callback?.Invoke(tradeOperation.TradeResult);
        }), to);

        return to;
    }

    /// <summary>
    /// Seeds the account from the details snapshot and keeps that same AccountDetails object, which
    /// OnUpdateAccount_ later reads from.
    /// </summary>
    public IbTradingAccount(IProvider provider, AccountDetails details) : base(provider, details.AccountCode)
    {
        AccountDetails = details;
        Currency = details.Currency;

        AccountType = details.AccountType;

        NetLiquidation_ = details.NetLiquidation;
        // Equity starts equal to NetLiquidation, as OnUpdateAccount_ keeps it on later
        // NetLiquidation updates.
        Equity_ = NetLiquidation_;
        TotalCashValue_ = details.TotalCashValue;
        AccruedCash_ = details.AccruedCash;
        InitMargin_ = details.InitMarginReq;
        MaintainMargin_ = details.MaintMarginReq;
        BuyingPower_ = details.BuyingPower;
        AvailableFunds_ = details.AvailableFunds;
        ExcessLiquidity_ = details.ExcessLiquidity;
        DayTradesRemaining_ = details.DayTradesRemaining;
        GrossPositionValue_ = details.GrossPositionValue;
        StockMarketValue = details.StockMarketValue;
        RealizedPnL_ = details.RealizedPnL;
        UnrealizedPnL_ = details.UnrealizedPnL;
    }

    /// <summary>
    /// After the base handler runs, a change to Connected starts the three fetches without awaiting
    /// them, so they run concurrently and may finish in any order.
    /// </summary>
    protected override void Con_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        base.Con_PropertyChanged(sender, e);
        if (e.PropertyName == nameof(Provider.ConnectionState))
        {
            if (this.Provider.ConnectionState == EConnectionState.Connected)
            {
                GetCompletedOrders_();
                GetOpenOrders_();
                GetPositions_();
            }
        }
    }
}
