/*
 * Adapts an IbClient connection to the app's Provider model, supplying historical bars, live
 * bid/ask ticks and trading accounts. OnConnecting creates the client once, wires error and tick
 * handlers, then connects. OnConnected then calls RefreshAccountInfo_, which builds one
 * IbTradingAccount per account code and only then wires the account, order, position, execution
 * and commission handlers. Every client event is handed to the main thread through
 * ExecuteInMainThread. Each event either goes to the account whose code matches it, or is
 * broadcast to all accounts when it carries no account.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using IBApi;
using MoreLinq;
using Neo.Api;
using Neo.Api.Attributes;
using Neo.Api.MarketData;
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.App;
using Neo.Common.Entities;
using Neo.Common.Market;
using Neo.Common.Providers;
using Neo.Common.Symbols;
using Neo.Common.Trading;
using Neo.Plugin.Ib.Api.Providers;
using Neo.Plugin.Ib.Helpers;
using Neo.Plugin.Ib.Imp.Trading;
using NeoTwsApi;
using NeoTwsApi.Enums;
using NeoTwsApi.EventArgs;
using NLog;

namespace Neo.Plugin.Ib
{
    [Provider(ProviderName = "Interactive Brokers",
              Desc = "IB Tws Api",
              IconPath = "pack://application:,,,/Neo.Plugin.Ib;component/Resources/Images/IbIcon.png")]
    public class IbProvider : Provider, IIbProvider
    {
        #region Parameters
        private string HostIp_;
        [Parameter]
        [Display(Name = "HostIp", Description = "Host", GroupName = "设置")]
        [DefaultValue("localhost")]
        public string HostIp
        {
            get { return HostIp_; }
            set { SetProperty(ref HostIp_,value,"HostIp"); }
        }

        private int Port_;
        [Parameter]
        [Display(Name = "Port", Description = "Port", GroupName = "设置")]
        [DefaultValue(4002)]
        public int Port
        {
            get { return Port_; }
            set { SetProperty(ref Port_,value,"Port"); }
        }

        /// <summary>
        /// Passed to both the IbClient constructor and ConnectAsync; IbClient__OrderStatusEvent
        /// drops status events whose ClientId differs from the client's.
        /// </summary>
        private int ClientId_;
        [Parameter]
        [Display(Name = "ClientId", Description = "ClientId", GroupName = "设置")]
        [DefaultValue(0)]
        public int ClientId
        {
            get { return ClientId_; }
            set { SetProperty(ref ClientId_,value,"ClientId"); }
        }
        #endregion

        /// <summary>
        /// Null until OnConnecting first runs; the ??= there means later reconnects reuse the same
        /// client and its handler wiring.
        /// </summary>
        protected IbClient IbClient_;
        public IIbClient IbClient => IbClient_;

        private EventWaitHandle SyncEvent_=new EventWaitHandle(false,EventResetMode.AutoReset);

        public IbProvider()
        {

        }
        public IbProvider(ILogger logger, UserProviderEntity entity, object manager) : base(logger, entity, manager)
        {
            // Capability flags are set before anything connects, so the host can see what this
            // provider offers from construction on.
            HasHistoryData = true;
            HasRealtimeData = true;
            IsTradeable = true;
            // Only USD-denominated symbols from the app-wide symbol manager are registered, keyed
            // by Contract.ProviderWideId; a later info with the same id overwrites an earlier one.
            foreach (var info in NeoAppCommon.Instance.Container.Resolve<ISymbolManager>().SymbolInfos.Values.Where(p => p.Currency == ECurrency.USD))
            {
                SymbolInfos_[info.Contract.ProviderWideId] = info;
            }
        }

        /// <summary>
        /// Runs on every connect, so an account is added only when its code is new; a reconnect
        /// therefore keeps the existing account objects instead of duplicating them.
        /// </summary>
        protected async Task RefreshAccountInfo_()
        {
            foreach (var acc in IbClient.Accounts)
            {
                try
                {
                    var ret=await IbClient.ReqAccountDetailsAsync(acc);
                    if (!TradingAccounts_.Any(p => p.AccountCode == ret.AccountCode))
                    {
                        TradingAccounts_.Add(new IbTradingAccount(this, ret));
                    }
                }
                catch (Exception ex)
                {
                    // A failed detail request for one account is logged and skipped, so the
                    // remaining accounts still load.
                    Logger?.Error(ex);
                }
            }

            // Null when no account loaded; otherwise the first account added, which after a
            // reconnect is still the original first one.
            MainTradingAccount = TradingAccounts_.FirstOrDefault();

            // Each handler is removed before being added so repeated refreshes leave exactly one
            // subscription per event rather than firing handlers several times.
            IbClient_.UpdateAccountValueEvent -= IbClient__UpdateAccountValueEvent;
            IbClient_.UpdateAccountValueEvent += IbClient__UpdateAccountValueEvent;

            IbClient_.PositionStatusEvent -= IbClient__PositionStatusEvent;
            IbClient_.PositionStatusEvent += IbClient__PositionStatusEvent;

            IbClient_.OrderStatusEvent -= IbClient__OrderStatusEvent;
            IbClient_.OrderStatusEvent += IbClient__OrderStatusEvent;


            IbClient.OpenOrderEvent -= IbClient_OpenOrderEvent;
            IbClient.OpenOrderEvent += IbClient_OpenOrderEvent;

            IbClient_.ExecutionDetailsEvent -= IbClient__ExecutionDetailsEvent;
            IbClient_.ExecutionDetailsEvent += IbClient__ExecutionDetailsEvent;

            

            IbClient_.CommissionReportEvent -= IbClient__CommissionReportEvent;
            IbClient_.CommissionReportEvent += IbClient__CommissionReportEvent;
        }

        private void IbClient_OpenOrderEvent(object sender, OpenOrderEventArgs e)
        {
            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                // Routed by the order's Account field; an open order for an unknown account code
                // is ignored.
                TradingAccounts_.OfType<IbTradingAccount>().FirstOrDefault(p => p.AccountCode == e.Order.Account)
                               ?.OnOpenOrderEvent_(e);
            });
        }

        private void IbClient__OrderStatusEvent(object sender, OrderStatusEventArgs e)
        {
            // Status events for orders placed by other client ids are dropped here, before any
            // marshalling.
            if (e.ClientId != IbClient.ClientId) return;

            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                // Status events carry no account code, so every IbTradingAccount receives them.
                TradingAccounts_.OfType<IbTradingAccount>().ForEach(p =>
                {
                    p.OnOrderStatusEvent_(e);
                });
            });
        }

        private void IbClient__CommissionReportEvent(object sender, CommissionReport e)
        {
            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                // Commission reports, like executions below, are broadcast to every account
                // because no account code is used to route them.
                TradingAccounts_.OfType<IbTradingAccount>().ForEach(p =>
                {
                    p.OnUpdateCommissionReport_(e);
                });
            });
        }

        private void IbClient__ExecutionDetailsEvent(object sender, ExecutionDetailsEventArgs e)
        {
            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                TradingAccounts_.OfType<IbTradingAccount>().ForEach(p =>
                {
                    p.OnUpdateExecutionDetails_(e);
                });
            });
        }

        private void IbClient__PositionStatusEvent(object sender, PositionStatusEventArgs e)
        {
            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                TradingAccounts_.OfType<IbTradingAccount>().FirstOrDefault(p => p.AccountCode == e.Account)
                               ?.OnUpdatePositionStatus_(e);
            });
        }

        private void IbClient__UpdateAccountValueEvent(object sender, UpdateAccountValueEventArgs e)
        {
            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                // Account values are matched on AccountName; values for an unknown code are
                // dropped.
                TradingAccounts_.OfType<IbTradingAccount>().FirstOrDefault(p => p.AccountCode==e.AccountName)
                               ?.OnUpdateAccount_(e);
            });
        }

        protected override async Task<bool> OnConnecting()
        {
            // TimeoutMilliseconds of 10000 gives client requests ten seconds before they time out.
            IbClient_ ??= new IbClient(HostIp, Port, ClientId, Logger)
            {
                TimeoutMilliseconds = 10000
            };
            // Error and tick handlers are wired here, not in RefreshAccountInfo_, so they are
            // active before and independent of account loading.
            IbClient_.ErrorEvent -= IbClient__ErrorEvent;
            IbClient_.ErrorEvent += IbClient__ErrorEvent;

            IbClient_.TickByTickBidAskEvent -= IbClient__TickByTickBidAskEvent;
            IbClient_.TickByTickBidAskEvent += IbClient__TickByTickBidAskEvent;

            // The provider treats the boolean from ConnectAsync as the connection outcome;
            // OnConnected runs only after this.
            return await IbClient_.ConnectAsync(HostIp,Port,ClientId);
        }

        private void IbClient__ErrorEvent(object sender, ErrorEventArgs e)
        {
            // Any message whose text contains " OK", with the leading space, is logged as info;
            // every other error event is logged as an error.
            if (e.ErrorMessage.Contains(" OK"))
            {
                Logger.Info(e.ToString());
            }
            else
            {
                Logger.Error(e.ToString());
            }
        }

        private void IbClient__TickByTickBidAskEvent(object sender, TwsEventArs<Contract, HistoricalTickBidAsk> e)
        {
            // The tick's contract is converted and looked up; ticks for contracts with no
            // registered Symbol are dropped.
            var s = GetSymbol(e.Arg1.ToNeo(this)) as Symbol;
            if(s==null) return;

            // Conversion happens on the event thread and only the symbol update is moved to the
            // main thread.
            var tick = e.Arg2.ToNeo(s.SymbolInfo);
            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                s.UpdateByTick_(tick, true, true, false);
            });
        }

        protected override async Task OnConnected()
        {
            await RefreshAccountInfo_();
        }

        protected override async Task OnDisConnecting()
        {
            await IbClient_.DisconnectAsync();
        }

        protected override Task OnDisConnected()
        {
            return Task.CompletedTask;
        }

        public override async Task<bool> DoSubscribe(ISymbolCommon symbol, bool sub = true)
        {
            if (sub)
            {
                // The cast to ISymbol throws InvalidCastException for other symbol types;
                // subscribing awaits the client while unsubscribing is synchronous, and both
                // report true.
                await IbClient_.SubTickByTickDataAsync(((ISymbol)symbol).Contract.ToIb(), ETickByTickDataType.BidAsk);
                return true;
            }
            else
            {
                IbClient_.UnsubTickByTickData(((ISymbol)symbol).Contract.ToIb(), ETickByTickDataType.BidAsk);
                return true;
            }
        }

        public override async Task<List<ITimeValue>> GetHistDataAsync(SymbolContract contract, ETimeFrame tf, DateTime from, DateTime? to)
        {
            var s = GetSymbol(contract);
            // Unknown contracts yield an empty list without contacting the client.
            if(s==null) return new List<ITimeValue>();
            
            // An open-ended request runs up to the current local time.
            to ??= DateTime.Now;

            try
            {
                // Requests TRADES bars and converts each with the symbol's info; OfType drops any
                // converted item that is null or not an ITimeValue.
                return (await IbClient_.ReqHistoricalDataAsync(contract.ToIb(), from, to.Value, tf.ToIb(), EDataType.TRADES, true)).Select(p => p.ToNeo(s.SymbolInfo, tf)).OfType<ITimeValue>().ToList();
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into an empty list, so callers cannot tell an
                // error from a range with no bars.
                Logger.Error(ex.ToString());
                return new List<ITimeValue>();
            }
        }
    }
}
