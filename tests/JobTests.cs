/*
 * Exercises the point-of-sale client end to end against a local platform: sign-in and regional
 * currency, the floor board, ordering and line actions, table actions, checkout tenders, stock,
 * session expiry and photo caching. Each test class derives from Platform and uses its helpers:
 * Seat opens a table visit, Window builds the main form, Field and Call reach private members of a
 * screen, Until polls a condition, Tap picks a chip and Customer acts for the payer. Shared state
 * lives in static classes such as AppState, MenuCache and Api. Tests that read dishes call
 * MenuCache.Load first, because DishOf is only used after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DalriBex.Catering.Tests
{
    // One test a job (../shared/jobs.md), driven through the calls the screens make,
    // against the platform stand-in; then the error paths those jobs rest on.

    public class SignIn : Platform
    {
        /// <summary>
        /// The tests in this class call Api.Login themselves, and the wrong-password test expects
        /// AppState.User to still be null afterwards. English is selected so the asserted message
        /// texts match.
        /// </summary>
        public SignIn() : base(null) { Lang.Use(Lang.En); }

        [Fact]
        public void Job1_accounts_sign_in_and_the_chosen_store_brings_its_currency()
        {
            // A cashier sees exactly one shop, and the login alone fills User and Regional, so the
            // dollar symbol is there without a separate LoadRegional call.
            Api.Login("cashier", "cashier123");
            Assert.Single(AppState.Shops);
            Assert.Equal("Amy", AppState.User.Display);
            Assert.Equal("$", AppState.Regional.Symbol);

            // The manager has two shops. Choosing the second one only changes the currency after
            // LoadRegional is called, and from then on Money.Show formats to one decimal place, so
            // 1234.46 is shown as 1,234.5.
            Api.Login("manager", "manager123");
            Assert.Equal(2, AppState.Shops.Count);
            AppState.Shop = AppState.Shops[1];
            Api.LoadRegional();
            Assert.Equal("HK$", AppState.Regional.Symbol);
            Assert.Equal("HK$1,234.5", Money.Show(1234.46m));
        }

        [Fact]
        public void Wrong_password_and_no_server_are_told_apart()
        {
            // The failed login must throw and must leave no user behind. The message is compared
            // exactly, so it has to differ from the unreachable-server message checked next.
            Assert.Equal("Wrong account or password", Assert.Throws<ApiException>(() => Api.Login("cashier", "nope")).Message);
            Assert.Null(AppState.User);
            // Pointing the device at an address the test expects to be unreachable turns the same
            // call into a connection failure rather than a rejected password.
            AppState.Device.BaseUrl = "http://127.0.0.1:1/";
            Assert.StartsWith("Cannot reach the server", Assert.Throws<ApiException>(() => Api.Login("cashier", "cashier123")).Message);
        }
    }

    public class Floor : Platform
    {
        [Fact]
        public void Job2_and_3_floor_board_shows_a_seated_table()
        {
            // The fixture floor has 2 zones and 20 tables. Table 11 belongs to the zone named
            // Hall.
            Assert.Equal(2, Api.Zones().Count);
            Assert.Equal(20, Api.Tables().Count);
            Visit v = Seat(11, 3);
            Assert.Equal("Hall", v.ZoneName);

            // The board is keyed by table id and lists only occupied tables, so one seated table
            // gives a single entry. That entry carries the visit's session and its guest count of
            // 3.
            Dictionary<long, TableBoard> board = Api.Board();
            Assert.Single(board);
            Assert.Equal(v.SessionId, board[11].SessionId);
            Assert.Equal(3, board[11].Guests);
            // Seating a table does not count as a completed bill.
            Assert.Equal(0, Api.CompletedToday());
        }

        [Fact]
        public void A_busy_table_is_refused()
        {
            Seat(12);
            Assert.Contains("occupied", Assert.Throws<ApiException>(() => Seat(12)).Message);
        }

        [Fact]
        public void The_timed_refresh_leaves_the_floor_on_its_page()
        {
            MainForm main = Window();
            Label page = Field<Label>(main.Floor, "pageLabel");
            // The page label is empty until the first load finishes, so paging is attempted only
            // after that.
            Until(() => page.Text.Length > 0);
            FlatButton next = Field<FlatButton>(main.Floor, "pageNext");
            Assert.True(next.Enabled);
            next.PerformClick();
            Assert.StartsWith("2 /", page.Text);
            // Calling Load with true simulates the refresh timer. The page text must still start
            // with 2 after the reload, which means a timed refresh may not reset the pager to page
            // 1.
            Call(main.Floor, "Load", true);   // the 15 s timer's tick
            // The loading flag is cleared when the background load has finished, so the assertion
            // below sees the reloaded page rather than the old one.
            Until(() => !Field<bool>(main.Floor, "loading"));
            Assert.StartsWith("2 /", page.Text);
        }
    }

    public class Ordering : Platform
    {
        /// <summary>
        /// Builds a cart from five Build calls. The two identical dumpling items merge into one
        /// line of qty 2, so four items remain: dumplings, noodles with the Large size, an add-on,
        /// a tag and a remark, prawns weighed at 600 and a temporary dish.
        /// </summary>
        List<CartItem> Cart()
        {
            MenuCache.Load();
            Dish noodles = DishOf(1002), prawns = DishOf(3002);
            var cart = new List<CartItem>();
            // The two dumpling builds are identical in options, add-ons, tags and remark, and that
            // is what lets Merge fold them into a single line.
            CartMath.Merge(cart, CartMath.Build(DishOf(1001), null, null, 1, 0, "pcs", null, ""));
            CartMath.Merge(cart, CartMath.Build(DishOf(1001), null, null, 1, 0, "pcs", null, ""));
            CartMath.Merge(cart, CartMath.Build(noodles, new List<PickedOption> { new PickedOption { Group = "Size", Name = "Large", Price = 3m } },
                new List<Addon> { noodles.Addons[0] }, 1, 0, noodles.Unit, new List<string> { "No onion" }, "no msg"));
            // Jumbo is exclusive and priced by weight while Garlic is a flat extra. At 600 g,
            // which is 1.2 jin, the line comes to 55 × 1.2 + 5 = 71.
            CartMath.Merge(cart, CartMath.Build(prawns, new List<PickedOption>
            {
                new PickedOption { Group = "Grade", Name = "Jumbo", Price = 55m, Exclusive = true, WeighPrice = true },
                new PickedOption { Group = "Cooking", Name = "Garlic", Price = 5m }
            }, null, 1, 600, prawns.Unit, null, ""));
            // TempDish creates an off-menu dish priced at 20, and it is built with an empty unit.
            Dish cake = Api.TempDish("Birthday cake", 20m, 1);
            CartMath.Merge(cart, CartMath.Build(cake, null, null, 1, 0, "", null, ""));
            return cart;
        }

        [Fact]
        public void Job4_an_order_is_sent_once_and_priced_as_the_cart_priced_it()
        {
            Visit v = Seat(11);
            List<CartItem> cart = Cart();
            Assert.Equal(4, cart.Count);
            Api.AddOrder(v, cart, false, "send-1");
            // The retry reuses the key send-1, and the platform must treat it as the same send.
            // Four lines and a stock drop of only 2 dumplings below prove that no second order was
            // booked.
            Api.AddOrder(v, cart, false, "send-1");   // a retried send

            List<OrderLine> lines = Api.OrderLines(v.SessionId);
            Assert.Equal(4, lines.Count);
            // Each cart line total is matched by name against the stored amount, so the platform
            // has to price every line exactly as CartMath did.
            foreach (CartItem c in cart) Assert.Equal(c.LineTotal, lines.Find(l => l.Name == c.Name).Amount);
            Assert.Equal(new[] { 17m, 16.5m, 71m, 20m }, lines.ConvertAll(l => l.Amount).ToArray());
            OrderLine prawns = lines.Find(l => l.Weighed);
            // 600 g is shown as 1.2 jin, and the spec summary joins the picked option names with a
            // space.
            Assert.Equal("1.2 jin", prawns.WeightLabel);
            Assert.Equal("Jumbo Garlic", prawns.SpecSummary);
            Assert.Equal("No onion", lines[1].RemarkTags);

            MenuCache.Load();
            // Reloading the menu shows the sale deducted from stock once: dumplings drop by the 2
            // sold to 48, and the prawns drop by 600 g to 9400.
            Assert.Equal(48, DishOf(1001).Stock);
            Assert.Equal(9400, DishOf(3002).Stock);
        }

        [Fact]
        public void Short_stock_refuses_the_whole_send()
        {
            Visit v = Seat(11);
            MenuCache.Load();
            Assert.True(DishOf(1003).SoldOut);
            // Asking for 51 dumplings, one more than the 50 in stock at the start, must fail. Dish
            // 1003 being sold out confirms that stock flags were loaded.
            CartItem many = CartMath.Build(DishOf(1001), null, null, 51, 0, "pcs", null, "");
            Assert.Contains("Not enough stock", Assert.Throws<ApiException>(() => Api.AddOrder(v, new List<CartItem> { many }, false, "k")).Message);
            // The whole send is refused, so no line is written, not even a partial one.
            Assert.Empty(Api.OrderLines(v.SessionId));
        }

        [Fact]
        public void Job5_sent_lines_are_voided_comped_rushed_and_fired()
        {
            Visit v = Seat(11);
            List<CartItem> cart = Cart();
            // Passing true for hold stores every line as held, and it is not sent on to the
            // kitchen.
            Api.AddOrder(v, cart, true, "held");
            List<OrderLine> lines = Api.OrderLines(v.SessionId);
            Assert.All(lines, l => Assert.True(l.Hold));

            // The assertions rely on OrderLines coming back in the same order after each action,
            // so an index names the same line before and after the reload.
            Api.VoidLine(lines[0].Id, "Wrong dish");
            Api.GiftLine(lines[1].Id, "");
            Api.Urgent(lines[2].Id, true);
            Api.FireHold(lines[2].Id);
            lines = Api.OrderLines(v.SessionId);
            Assert.True(lines[0].Void);
            Assert.True(lines[1].Gift);
            Assert.True(lines[2].Urgent);
            Assert.False(lines[2].Hold);
            Assert.True(lines[3].Hold);

            Api.FireAllHold(v.SessionId);
            Assert.DoesNotContain(Api.OrderLines(v.SessionId), l => l.Hold);
            Assert.Contains("void", Assert.Throws<ApiException>(() => Api.VoidLine(lines[0].Id, "")).Message);
        }

        [Fact]
        public void A_dish_tapped_while_a_send_is_on_its_way_waits_for_the_next_send()
        {
            Visit v = Seat(11);
            MenuCache.Load();
            MainForm main = Window();
            main.ShowOrder(v);
            Call(main.Order, "OnDish", DishOf(1001));
            // Send runs in the background. The order view's sending flag stays set until the
            // platform's reply has been handled.
            Call(main.Order, "Send", false);
            // Waits up to about five seconds, 500 × 10 ms, until the platform has stored the
            // order, so the next tap lands after the order arrived but before the reply is
            // handled.
            for (int i = 0; i < 500 && Api.OrderLines(v.SessionId).Count == 0; i++) Thread.Sleep(10);
            Call(main.Order, "OnDish", DishOf(1001));   // the platform has the order; its reply is not handled yet
            // When the reply is handled it must clear only the dishes that were sent. The dish
            // tapped in between stays in the cart as a new qty 1 item and is not added to the sent
            // line.
            Until(() => !Field<bool>(main.Order, "sending"));
            Assert.Equal(1, Assert.Single(Api.OrderLines(v.SessionId)).Qty);
            Assert.Equal(1, Assert.Single(Field<List<CartItem>>(main.Order, "cart")).Qty);
        }

        [Fact]
        public void A_table_opened_while_the_last_ones_lines_load_shows_its_own()
        {
            // Table 12 gets two dumplings, which come to 17. Table 11 has no lines at all, so if
            // its reply came in late it would leave the list empty.
            Visit a = Seat(11), b = Seat(12);
            MenuCache.Load();
            Api.AddOrder(b, new List<CartItem> { CartMath.Build(DishOf(1001), null, null, 2, 0, "pcs", null, "") }, false, "b");
            MainForm main = Window();
            main.ShowOrder(a);
            main.ShowOrder(b);   // before A1's lines are back
            // The view must show only the lines of the table opened last, which is a single line
            // of 17, and ignore the reply that arrives for the earlier table.
            Until(() => Field<List<OrderLine>>(main.Order, "lines").Count > 0);
            Assert.Equal(17m, Assert.Single(Field<List<OrderLine>>(main.Order, "lines")).Amount);
        }
    }

    public class TableActions : Platform
    {
        [Fact]
        public void Job6_member_note_move_and_clear()
        {
            Visit v = Seat(11);
            MenuCache.Load();
            // Five of dish 2001 make the 20.00 subtotal that the member discount is worked out
            // from.
            Api.AddOrder(v, new List<CartItem> { CartMath.Build(DishOf(2001), null, null, 5, 0, "pcs", null, "") }, false, "k");

            // The search on 912 can return several members, so the card number picks one. Binding
            // returns the member with its level.
            Member chris = Api.SearchMembers("912").Find(m => m.CardNo == "M0001");
            Assert.Equal("Gold", Api.BindMember(v.SessionId, chris).Level);
            CheckoutPreview p = Api.Preview(v.SessionId);
            Assert.Equal(2m, p.SuggestedDiscount);   // 10% of 20.00
            Assert.Contains(p.Offers, o => o.Name.Contains("Gold"));

            Api.UpdateNote(v.SessionId, "Birthday", null);
            Seat(12);
            // Moving to the table just seated is refused. Moving to a free table carries the note
            // and the member across and removes table 11 from the board.
            Assert.Contains("occupied", Assert.Throws<ApiException>(() => Api.ChangeTable(v.SessionId, 12)).Message);
            Api.ChangeTable(v.SessionId, 13);
            Dictionary<long, TableBoard> board = Api.Board();
            Assert.False(board.ContainsKey(11));
            Assert.Equal("Birthday", board[13].Note);
            Assert.Equal("Chris Wong", board[13].Member.Name);

            // A pre-bill is drawn from the preview and the bitmap is disposed right after its
            // width is checked.
            using (Bitmap pre = Tickets.Draw(CheckoutView.DocFromPreview(v, p, "PRE-BILL"))) Assert.Equal(576, pre.Width);

            // Clearing frees the table without counting a completed bill, unlike a finished
            // payment.
            Api.ClearTable(13, v.SessionId);
            Assert.False(Api.Board().ContainsKey(13));
            Assert.Equal(0, Api.CompletedToday());
        }
    }

    public class Checkout : Platform
    {
        static Dictionary<string, string> Opts(CheckoutPreview p, decimal change = 0)
        {
            // As CheckoutView.Opts fills them.
            return new Dictionary<string, string>
            {
                { "discount_amount", Money.Text(p.Discount) }, { "service_charge", Money.Text(p.ServiceCharge) },
                { "tax_amount", Money.Text(p.Tax) }, { "tip", "0.00" }, { "deposit_amount", "0.00" },
                { "round_waiver", "0.00" }, { "change_money", Money.Text(change) }
            };
        }

        /// <summary>
        /// Each call uses a fresh idempotency key, so repeated setup in one test never collapses
        /// into one send. Dish 1001 costs 8.50, so two of them give 17.00.
        /// </summary>
        Visit Ordered(long table, int dumplings)
        {
            Visit v = Seat(table);
            MenuCache.Load();
            Api.AddOrder(v, new List<CartItem> { CartMath.Build(DishOf(1001), null, null, dumplings, 0, "pcs", null, "") }, false, Guid.NewGuid().ToString("N"));
            return v;
        }

        [Fact]
        public void Job7_and_9_cash_with_change_closes_the_bill_and_it_shows_under_bills()
        {
            Visit v = Ordered(11, 2);
            // Traced: 17.00 + 1.70 service + 0.85 tax = 19.55. The tax is taken on the 17.00, not
            // on 18.70.
            CheckoutPreview p = Api.Preview(v.SessionId);
            Assert.Equal(19.55m, p.PayAmount);   // 17.00 + 10% service + 5% tax
            Assert.Equal(5, Api.PayMethods().Count);
            Assert.Equal(new List<decimal> { 5, 10, 20 }, Api.QuickDiscounts);

            // Paying 20 in cash against 19.55 passes change_money 0.45, and the tender reports
            // that change back.
            Api.PayResult r = Api.Pay(v.SessionId, "cash", 20m, Opts(p, 0.45m), "pay-1");
            Assert.Equal(Api.PayState.Done, r.State);
            Assert.Equal(0.45m, r.Tenders[0].Change);
            Assert.Equal(r.OrderSn, Api.Pay(v.SessionId, "cash", 20m, Opts(p, 0.45m), "pay-1").OrderSn);   // a retried pay
            // A finished bill frees the table and counts once toward today's completed bills.
            Assert.False(Api.Board().ContainsKey(11));
            Assert.Equal(1, Api.CompletedToday());

            // Completed takes a yyyy-MM-dd date. Yesterday's list must be empty, so a bill is
            // listed only under the day it was paid.
            CompletedBill bill = Api.Completed(DateTime.Today.ToString("yyyy-MM-dd")).Find(b => b.SessionId == v.SessionId);
            Assert.Equal(19.55m, bill.PayAmount);
            Assert.Empty(Api.Completed(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
            BillDetail d = Api.BillDetail(v.SessionId);
            Assert.Equal(r.OrderSn, d.OrderSn);
            Assert.Equal(0.45m, d.Change);
            Assert.True(d.Lines[0].Paid);
            // Lines of a paid bill are flagged Paid and refuse to be voided.
            Assert.Contains("paid", Assert.Throws<ApiException>(() => Api.VoidLine(d.Lines[0].Id, "")).Message);
        }

        [Fact]
        public void Partial_payment_then_the_rest()
        {
            Visit v = Ordered(11, 2);
            CheckoutPreview p = Api.Preview(v.SessionId);
            Api.PayResult first = Api.Pay(v.SessionId, "cash", 10m, Opts(p), "a");
            Assert.Equal(Api.PayState.Partial, first.State);
            // Tendering 10 of 19.55 leaves the bill open with 9.55 still due, and the preview then
            // reports 10 as already paid.
            Assert.Equal(9.55m, first.RemainAmount);
            Assert.Equal(10m, Api.Preview(v.SessionId).Paid);

            // The rest is paid with another method under a new key, and the bill then shows two
            // tenders.
            Api.PayResult rest = Api.Pay(v.SessionId, "custom_card", 9.55m, Opts(p), "b");
            Assert.Equal(Api.PayState.Done, rest.State);
            Assert.Equal(2, Api.BillDetail(v.SessionId).Tenders.Count);
        }

        [Fact]
        public void Member_balance_pays_only_when_it_covers_the_bill()
        {
            Visit v = Ordered(11, 2);
            Member dana = Api.SearchMembers("Dana")[0];
            Api.BindMember(v.SessionId, dana);
            CheckoutPreview p = Api.Preview(v.SessionId);
            var opts = Opts(p);
            opts["member_phone"] = dana.Phone;
            // Dana's balance does not cover the bill, so the pay result comes back Failed with a
            // message instead of an exception.
            Api.PayResult shortOf = Api.Pay(v.SessionId, "member", p.PayAmount, opts, "m1");
            Assert.Equal(Api.PayState.Failed, shortOf.State);
            Assert.Contains("less than", shortOf.Message);

            Member chris = Api.SearchMembers("M0001")[0];
            Api.BindMember(v.SessionId, chris);
            p = Api.Preview(v.SessionId);
            opts = Opts(p);
            opts["member_phone"] = chris.Phone;
            Assert.Equal(Api.PayState.Done, Api.Pay(v.SessionId, "member", p.PayAmount, opts, "m2").State);
            // Chris starts with a balance of 200, and a successful member payment takes off
            // exactly the amount due.
            Assert.Equal(200m - p.PayAmount, Api.SearchMembers("M0001")[0].Balance);
        }

        // A pay code scanned: the trade waits at the customer's phone.
        static Api.PayResult Scan(Visit v, string channel, out CheckoutPreview p, out Dictionary<string, string> opts)
        {
            // The options are built from a fresh preview, so the scan is for the current amount
            // due. The channel name doubles as the idempotency key.
            p = Api.Preview(v.SessionId);
            opts = Opts(p);
            opts["auth_code"] = "134567890123456789";
            Api.PayResult pending = Api.Pay(v.SessionId, channel, p.PayAmount, opts, channel);
            Assert.Equal(Api.PayState.Paying, pending.State);
            // Until the customer acts, both the pay call and a later query report Paying, and they
            // carry OutTradeNo and OrderSn for the follow-up calls.
            Assert.Equal(Api.PayState.Paying, Api.QueryScan(channel, pending.OutTradeNo, pending.OrderSn).State);
            return pending;
        }

        [Fact]
        public void Job8_scan_to_pay_is_booked_once_the_customer_has_paid()
        {
            Visit v = Ordered(11, 2);
            CheckoutPreview p;
            Dictionary<string, string> opts;
            Api.PayResult pending = Scan(v, "wechat", out p, out opts);

            // Customer completes the trade for the payer, and the next query then reports Done
            // with a transaction id.
            Customer(pending.OutTradeNo, "pay");
            Api.PayResult paid = Api.QueryScan("wechat", pending.OutTradeNo, pending.OrderSn);
            Assert.Equal(Api.PayState.Done, paid.State);

            opts.Remove("auth_code");   // as CheckoutView.Book sends it
            opts["out_trade_no"] = paid.OutTradeNo;
            opts["transaction_id"] = paid.TransactionId;
            // The booking carries the trade number and transaction id instead of the auth code,
            // under its own key, and it closes the bill.
            Assert.Equal(Api.PayState.Done, Api.Pay(v.SessionId, "wechat", p.PayAmount, opts, "w-book").State);
        }

        [Fact]
        public void A_cancelled_scan_is_revoked_and_can_no_longer_be_paid()
        {
            CheckoutPreview p;
            Dictionary<string, string> opts;
            Api.PayResult pending = Scan(Ordered(11, 1), "alipay", out p, out opts);
            // After a cancel, the query reports Failed and the customer side finds no pending
            // trade to pay.
            Api.CancelScan("alipay", pending.OutTradeNo);
            Assert.Equal(Api.PayState.Failed, Api.QueryScan("alipay", pending.OutTradeNo, pending.OrderSn).State);
            Assert.Contains("No pending trade", Customer(pending.OutTradeNo, "pay"));
        }
    }

    public class OneDecimalCheckout : Platform
    {
        /// <summary>
        /// This class signs in as the manager, who has two shops, and uses English so that the
        /// label prefixes match.
        /// </summary>
        public OneDecimalCheckout() : base("manager", "manager123") { Lang.Use(Lang.En); }

        /// <summary>
        /// Walks the control tree depth first and yields every Text, so that labels and buttons
        /// nested at any depth can be searched.
        /// </summary>
        static IEnumerable<string> Texts(Control c)
        {
            yield return c.Text;
            foreach (Control k in c.Controls) foreach (string t in Texts(k)) yield return t;
        }

        [Fact]
        public void A_bill_in_a_one_decimal_currency_is_offered_at_exactly_its_amount_due()
        {
            AppState.Shop = AppState.Shops[1];   // Harbour Kitchen Kowloon, HK$ to one place
            Api.LoadRegional();
            Visit v = Seat(11);
            MenuCache.Load();
            Api.AddOrder(v, new List<CartItem> { CartMath.Build(DishOf(1001), null, null, 1, 0, "pcs", null, ""),
                CartMath.Build(DishOf(2001), null, null, 1, 0, "pcs", null, "") }, false, "hk");
            v.Member = Api.BindMember(v.SessionId, Api.SearchMembers("912")[0]);
            // A real, shown form of 1366 × 768 is used so the checkout view lays itself out and
            // its background work can update the controls.
            using (var form = new Form { Width = 1366, Height = 768 })
            {
                var view = new CheckoutView(null) { Dock = DockStyle.Fill };
                form.Controls.Add(view);
                form.Show();
                view.Open(v);
                view.Activate();
                // Waits until the take button text appears, which happens only after the preview
                // has loaded.
                Until(() => Texts(view).Any(t => t.StartsWith("Take HK$")));
                // 12.50 - 1.30 member + 1.10 service + 0.60 tax, and the received box holds just that
                Assert.Contains("Take HK$12.9", Texts(view));
                // With no Partial or Change text present, the amount received equals the
                // one-decimal amount due exactly.
                Assert.DoesNotContain(Texts(view), t => t.StartsWith("Partial") || t.StartsWith("Change"));
            }
        }
    }

    public class Stock : Platform
    {
        [Fact]
        public void Job10_stock_is_paged_filtered_adjusted_and_sold_out()
        {
            // The arguments are page, page size, category and state filter. Seven rows at four per
            // page give two pages, and category 3 holds two rows.
            ProductStatisticsPage page = Api.ProductStatistics(1, 4, 0, "");
            Assert.Equal(4, page.Rows.Count);
            Assert.Equal(2, page.TotalPage);
            Assert.Equal(7, page.TotalCount);
            Assert.Equal(2, Api.ProductStatistics(1, 12, 3, "").Rows.Count);

            ProductStockRow fish = Api.ProductStatistics(1, 12, 3, "").Rows.Find(r => r.Weighted);
            // Weights.ToGrams turns 12.5 in the fish's unit into the stored quantity, and
            // Weights.Format turns it back into 12.5 kg below.
            Api.UpdateProductVendibility(fish.Id, Weights.ToGrams(12.5m, fish.Unit));
            // After this switch with 2, dish 2001 shows up under the sold_out filter and in Dishes
            // as sold out.
            Api.UpdateProductSiteSwitch(2001, 2);

            ProductStatisticsPage sold = Api.ProductStatistics(1, 12, 0, "sold_out");
            Assert.Equal("Lemon tea", Assert.Single(sold.Rows).Name);
            Assert.Equal("12.5 kg", Weights.Format(Api.ProductStatistics(1, 12, 3, "normal").Rows.Find(r => r.Id == fish.Id).Vendibility, fish.Unit));
            Assert.True(Api.Dishes().Find(d => d.Id == 2001).SoldOut);
        }

        [Fact]
        public void The_category_picked_last_is_the_one_shown_and_old_cards_are_let_go()
        {
            MainForm main = Window();
            main.ShowInventory();
            // The list reference is taken once and polled, so the screen has to refill this same
            // list and not replace it.
            List<ProductStockRow> rows = Field<List<ProductStockRow>>(main.Inventory, "rows");
            Until(() => rows.Count == 7 && Field<List<Category>>(main.Inventory, "categories").Count > 0);
            // The first card is kept so the test can later check that changing the category
            // disposes of it.
            Control card = Field<Panel>(main.Inventory, "gridHost").Controls[0];
            ChipBar cats = Field<ChipBar>(main.Inventory, "cats");
            Tap(cats, 1);   // Mains
            Tap(cats, 2);   // then Drinks, before Mains is back
            // Mains is tapped first and Drinks second, so the Mains reply can arrive after Drinks
            // was asked for. Only the Drinks rows may be left.
            Func<string> shown = () => string.Join(",", rows.ConvertAll(r => r.Name));
            Until(() => shown() == "Lemon tea,Milk tea");
            // Gives a late Mains reply time to arrive and be handled, so the second check would
            // catch it overwriting the rows.
            Thread.Sleep(200);
            Application.DoEvents();
            Assert.Equal("Lemon tea,Milk tea", shown());
            Assert.True(card.IsDisposed);
        }
    }

    public class Session : Platform
    {
        [Fact]
        public void Job14_an_expired_token_raises_SessionExpired()
        {
            // The event is static, so the handler is removed in finally to keep it from counting
            // in other tests.
            int raised = 0;
            Action on = () => raised++;
            Api.SessionExpired += on;
            try
            {
                // The token is replaced with one the platform rejects.
                AppState.User.Token = "expired";
                Assert.Throws<ApiException>(() => Api.Zones());
                Assert.Throws<ApiException>(() => Api.UpdateProductSiteSwitch(2001, 2));
                // Both a read call and a write call raise the event and also throw, so raised
                // counts exactly 2.
                Assert.Equal(2, raised);
            }
            finally { Api.SessionExpired -= on; }
        }
    }

    public class Photos : Platform
    {
        [Fact]
        public void Job15_a_dish_photo_is_downloaded_once_and_kept_on_disk()
        {
            MenuCache.Load();
            // The photo URL points at the platform's Base address.
            string url = DishOf(1001).Image;
            Assert.StartsWith(Base, url);
            Assert.Null(ImageCache.Get(url, null));   // not here yet: fetched in the background
            Image img = null;
            // Polls for up to five seconds, 50 × 100 ms, while the background download finishes.
            for (int i = 0; i < 50 && img == null; i++) { Thread.Sleep(100); img = ImageCache.Get(url, null); }
            Assert.NotNull(img);
            Assert.Equal(64, img.Width);
            // Later lookups return the same instance from memory, and a file is written under the
            // images folder of AppState.Dir.
            Assert.Same(img, ImageCache.Get(url, null));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(AppState.Dir, "images")));
        }

        [Fact]
        public void A_photo_whose_download_broke_off_is_fetched_again()
        {
            byte[] png;
            using (var bmp = new Bitmap(8, 8))
            using (var mem = new MemoryStream()) { bmp.Save(mem, System.Drawing.Imaging.ImageFormat.Png); png = mem.ToArray(); }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Serves exactly two connections. Each time it reads the request up to the blank line
            // and then sends a header that declares the full length.
            new Thread(() =>
            {
                try
                {
                    // The first connection sends half the bytes and closes, so the cache has to
                    // reject the cut-off file and fetch it again on a later Get.
                    for (int n = 0; n < 2; n++)
                        using (TcpClient c = listener.AcceptTcpClient())
                        using (NetworkStream s = c.GetStream())
                        {
                            var head = new StringBuilder();
                            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
                            byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + png.Length + "\r\nConnection: close\r\n\r\n");
                            s.Write(h, 0, h.Length);
                            s.Write(png, 0, n == 0 ? png.Length / 2 : png.Length);   // the first connection drops halfway
                        }
                }
                catch (SocketException) { }   // stopped
            }) { IsBackground = true }.Start();
            // Port 0 lets the system choose a free port, which is read back from the listener's
            // endpoint.
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/broken.png";
            Image img = null;
            // Each Get either returns the image or starts a download, so polling drives both
            // attempts. The loop gives up after about five seconds.
            for (int i = 0; i < 50 && img == null; i++) { img = ImageCache.Get(url, null); Thread.Sleep(100); }
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the server
            // thread through the catch.
            listener.Stop();
            Assert.NotNull(img);
            // A width of 8 shows that the complete second download was decoded.
            Assert.Equal(8, img.Width);
        }
    }
}
