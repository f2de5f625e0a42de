using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Neo.Api;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.App;
using Neo.Common.Entities;
using Neo.Common.Market;
using Neo.Common.Symbols;
using Neo.Plugin.Ib.Imp.Trading;
using NeoTwsApi.Enums;
using NeoTwsApi.Models;
using NLog;
using NLog.Targets;
using Stubs.Gateway;
using Xunit;
using Bar = IBApi.Bar;
using Contract = IBApi.Contract;

namespace Neo.Plugin.Ib.Tests
{
    /// <summary>
    /// The platform's side: a container with two USD stocks and one EUR stock, and a provider made as the
    /// platform makes it.
    /// </summary>
    internal static class Platform
    {
        public static readonly SymbolManager Symbols = new SymbolManager();

        static Platform()
        {
            foreach (var (code, currency) in new[] { ("AAPL", ECurrency.USD), ("MSFT", ECurrency.USD), ("SAP", ECurrency.EUR) })
            {
                var contract = new SymbolContract { Code = code, SymbolType = ESymbolType.Stock, Exchange = EExchange.SMART, Currency = currency };
                Symbols.SymbolInfos[contract.ProviderWideId] = new SymbolInfo { Contract = contract, Currency = currency, Digits = 2 };
            }
            var builder = new ContainerBuilder();
            builder.RegisterInstance(Symbols).As<ISymbolManager>();
            NeoAppCommon.Instance.Container = builder.Build();
        }

        public static SymbolContract Contract(string code)
        {
            return Symbols.SymbolInfos.Values.First(i => i.Contract.Code == code).Contract;
        }

        public static IbProvider NewProvider(ILogger logger)
        {
            return new IbProvider(logger, new UserProviderEntity { Id = 1, Name = "IB" }, null);
        }
    }

    /// <summary>
    /// One test a job of the plug-in, against the gateway stand-in at the provider's default address.
    /// </summary>
    public class IbProviderTests : IDisposable
    {
        private const string Account = "DU1";
        private readonly MemoryTarget Log_ = new MemoryTarget { Layout = "${level} ${message}" };
        private readonly TwsGateway Gateway_ = new TwsGateway("localhost", 4002);
        private readonly IbProvider Provider_;

        public IbProviderTests()
        {
            var logs = new LogFactory();
            logs.Setup().LoadConfiguration(c => c.ForLogger().WriteTo(Log_));
            Provider_ = Platform.NewProvider(logs.GetLogger("Ib"));
            Gateway_.AddAccount(new AccountDetails { AccountCode = Account, AccountType = "INDIVIDUAL", Currency = "USD", NetLiquidation = 1000, BuyingPower = 4000, InitMarginReq = 10, MaintMarginReq = 8 });
            Gateway_.SetPosition(Account, Stock("AAPL"), 100, 150);
        }

        public void Dispose()
        {
            Gateway_.Stop();
        }

        private static Contract Stock(string code)
        {
            return new Contract { Symbol = code, SecType = "Stock", Exchange = "SMART", Currency = "USD" };
        }

        private IbTradingAccount Connected()
        {
            Assert.True(Provider_.Connect().Result);
            return (IbTradingAccount)Provider_.MainTradingAccount;
        }

        [Fact]
        public void Connect_loads_accounts_with_balances_and_main_account()
        {
            var account = Connected();
            Assert.Same(account, Assert.Single(Provider_.TradingAccounts));
            Assert.Equal((Account, "USD", "INDIVIDUAL"), (account.AccountCode, account.Currency, account.AccountType));
            Assert.Equal((1000d, 1000d, 4000d, 10d, 8d), (account.NetLiquidation, account.Equity, account.BuyingPower, account.InitMargin, account.MaintainMargin));
        }
    }
}
