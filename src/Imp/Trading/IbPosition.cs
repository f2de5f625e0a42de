/*
 * Keeps a Position in step with TWS position events; the constructor resolves the symbol from the
 * event's contract and applies that first event.
 */
using System;
using Neo.Api.Trading;
using Neo.Common.Providers;
using Neo.Common.Trading;
using Neo.Plugin.Ib.Helpers;
using NeoTwsApi.EventArgs;

namespace Neo.Plugin.Ib.Imp.Trading
{
    public class IbPosition : Position
    {
        public void Update_(PositionStatusEventArgs e)
        {
            AvgPrice_ = e.AverageCost;
            // The sign picks the direction and the magnitude the quantity, e.g. -200 gives Short
            // 200; zero gives Short with quantity 0.
            Direction = e.Position > 0 ? Neo.Api.ETradeDirection.Long : Neo.Api.ETradeDirection.Short;
            Quantity = Convert.ToDouble(Math.Abs(e.Position));

            OnPropertyChanged(nameof(AvgPrice));
        }

        public IbPosition(ITradingAccount account,PositionStatusEventArgs e) 
            : base(account, (account.Provider as Provider).GetSymbol(e.Contract.ToNeo(account.Provider)))
        {
            Update_(e);
        }
    }
}
