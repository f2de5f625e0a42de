/*
 * Wraps a TWS order as an app Order identified by its PermId, with the symbol resolved through the
 * owning provider. Status events refresh fill figures, an open-order snapshot replaces the whole
 * order and state, and execution and commission reports accumulate in lists.
 */
using System;
using System.Collections.Generic;
using IBApi;
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.Providers;
using Neo.Common.Trading;
using Neo.Plugin.Ib.Helpers;
using NeoTwsApi.Enums;
using NeoTwsApi.EventArgs;
using NeoTwsApi.Helpers;
using RLib.Base;

namespace Neo.Plugin.Ib.Imp.Trading
{
    public class IbOrder : Neo.Api.Trading.Order
    {
        protected IBApi.Order Order_;
        protected OrderState OrderState_;

        public void Update_(OrderStatusEventArgs e)
        {
            // Backing fields are written directly, so the change notices below are raised by hand;
            // Remaining is notified because it follows from Filled. Enum.Parse throws on a status
            // text with no matching member.
            Status_ = IbHelper.ToNeo(Enum.Parse<EOrderStatusTws>(e.Status));
            Filled_ = e.Filled.ToDouble();
            FilledAvgPrice_ = e.AvgFillPrice;
            LastFillPrice_= e.LastFillPrice;

            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(Filled));
            OnPropertyChanged(nameof(Remaining));
            OnPropertyChanged(nameof(FilledAvgPrice));
            OnPropertyChanged(nameof(LastFillPrice));
        }

        public void Update_(IBApi.Order order,OrderState orderState)
        {
            Order_ = order;
            OrderState_ = orderState;
            // Only a nonzero ParentPermId sets ParentId; zero leaves the previous value in place.
            if (order.ParentPermId != 0)
            {
                ParentId = order.ParentPermId.ToString();
            }

            Status = IbHelper.ToNeo(Enum.Parse<EOrderStatusTws>(orderState.Status));
            Direction=IbHelper.ToNeo(order.Action.ToEnum<EOrderActions>());
            OrderType = IbHelper.ToNeo(order.OrderType.GetValueFromDescription<EOrderTypeTws>());
            OriginalQuantity = order.TotalQuantity.ToDouble();
            Price = order.LmtPrice;
            Filled = order.FilledQuantity.ToDouble();
            Tif = IbHelper.ToNeo(order.Tif.ToEnum<ETifTws>());


            // A blank CompletedTime leaves the existing value unchanged.
            if (!orderState.CompletedTime.IsNullOrWhiteSpace())
            {
                CompletedTime = orderState.CompletedTime.ToTwsDateTime();
            }
            
        }

        public List<ExecutionDetailsEventArgs> Executions=new List<ExecutionDetailsEventArgs>();
        public List<CommissionReport> Commissions=new List<CommissionReport>();
        public void Update_(ExecutionDetailsEventArgs e)
        {
            Executions.Add(e);
        }

        public void Update_(CommissionReport e)
        {
            Commissions.Add(e);
            // Each report adds to the total, so a report delivered twice is counted twice.
            Commission += e.Commission;
        }

        public IbOrder(ITradingAccount acc, Contract con,IBApi.Order order,OrderState orderState) 
            : base(acc, order.PermId.ToString(), (acc.Provider as Provider).GetSymbol(con.ToNeo(acc.Provider)))
        {
            Update_(order, orderState);
        }
    }
}
