using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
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
            // Port 0 makes the OS hand out a free port. The probe is closed so the stub server can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // seed.json is read from the test output folder.
            Stub = Server.Start(port, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"));
            Base = "http://127.0.0.1:" + port + "/";
            AppState.Device = new DeviceConfig { BaseUrl = Base };
            // AppState is static and shared by every test, so it is reset here. Test
            // parallelization is off for the same reason.
            AppState.User = null;
            AppState.Shop = null;
            // A null user leaves the program signed out.
            if (user == null) return;
            Api.Login(user, password);
            // Picks the first store, as sign-in would.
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

        readonly List<Form> windows = new List<Form>();

        /// <summary>The main window as Program.Run opens it after sign-in.</summary>
        internal MainForm Window()
        {
            Lang.Use(Lang.En);
            var main = new MainForm();
            // Kept so that Dispose closes it.
            windows.Add(main);
            main.Show();
            // Waits until the floor is up before resizing.
            Until(() => main.Floor.Visible);
            main.Bounds = new Rectangle(0, 0, 1366, 768);   // the README start's screen, whatever this display is
            return main;
        }

        /// <summary>Lets the window handle its events until <paramref name="done"/> holds, five seconds at most.</summary>
        internal static void Until(Func<bool> done)
        {
            // 500 rounds of 10 ms give the five seconds. On timeout it returns quietly, and the
            // following assertion reports the failure.
            for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Reaches private instance members. A wrong name ends in a NullReferenceException.
        /// </summary>
        internal static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, Inside).GetValue(o); }
        internal static void Call(object o, string name, params object[] args) { o.GetType().GetMethod(name, Inside).Invoke(o, args); }

        /// <summary>A finger on chip <paramref name="index"/> of a chip bar.</summary>
        internal static void Tap(ChipBar bar, int index)
        {
            Rectangle r = ((List<Rectangle>)typeof(ChipBar).GetMethod("Chips", Inside).Invoke(bar, new object[] { true }))[index];
            // Only mouse-up is sent, at the chip's centre.
            Call(bar, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
        }

        public void Dispose()
        {
            foreach (Form f in windows) f.Dispose();
            Stub.Stop();
        }
    }
}
