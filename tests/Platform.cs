using System;
using System.Net;
using System.Net.Sockets;
using DalriBex.PlatformStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalriBex.Catering.Tests
{
    /// <summary>Starts the platform stand-in on a free loopback port, points the program at it and signs in.</summary>
    public abstract class Platform : IDisposable
    {
        protected readonly Server Stub;
        protected readonly string Base;

        protected Platform(string user = "cashier", string password = "cashier123")
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Stub = Server.Start(port, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"));
            Base = "http://127.0.0.1:" + port + "/";
            AppState.Device = new DeviceConfig { BaseUrl = Base };
            AppState.User = null;
            AppState.Shop = null;
            if (user == null) return;
            Api.Login(user, password);
            AppState.Shop = AppState.Shops[0];
        }

        /// <summary>The customer's phone: pays or declines a pending scan trade.</summary>
        protected string Customer(string outTradeNo, string action)
        {
            using (var web = new WebClient()) return web.UploadString(Base + "stub/customer?out_trade_no=" + outTradeNo + "&action=" + action, "");
        }

        internal Visit Seat(long tableId, int guests = 2)
        {
            TableInfo t = Api.Tables().Find(x => x.Id == tableId);
            return Api.OpenTable(t, guests, "");
        }

        internal static Dish DishOf(long id) { return MenuCache.Dishes.Find(d => d.Id == id); }

        public void Dispose() { Stub.Stop(); }
    }
}
