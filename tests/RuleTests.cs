/*
 * Tests that exercise the program's rules directly, without the platform stub: ticket drawing and
 * its ESC/POS raster, list selection drawing, the device file, scale frames, cart pricing and
 * merging, the weight, money and JSON readers, pay-method kinds and the click sound. Many tests
 * first set the static AppState fields they depend on, such as Device, Regional and UiScale,
 * because drawing, parsing and formatting read them. That shared state is safe only because the
 * assembly turns off test parallelisation. Private members are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalriBex.Catering.Tests
{
    // The rules the jobs rest on, each part's branches and error paths grouped.

    public class TicketsAndRaster
    {
        /// <summary>
        /// Builds a receipt with the given number of identical dish lines, so ticket height can be
        /// compared by line count alone.
        /// </summary>
        static TicketDoc Doc(int lines)
        {
            var d = new TicketDoc { Title = "RECEIPT", Table = "A1", Guests = 2, DueLabel = "Total", Due = "$9.00" };
            for (int i = 0; i < lines; i++) d.Lines.Add(new TicketLine { Name = "Dish " + i, Qty = "×1", Sub = "Mild", Amount = "$1.00" });
            return d;
        }

        [Fact]
        public void Job13_tickets_are_drawn_at_the_paper_width_and_grow_with_what_they_carry()
        {
            // Ticket width follows the PaperWidth on AppState.Device, which is why the device is
            // replaced before drawing.
            AppState.Device = new DeviceConfig { PaperWidth = 58 };
            using (Bitmap narrow = Tickets.Draw(Doc(1))) Assert.Equal(384, narrow.Width);
            AppState.Device.PaperWidth = 80;
            using (Bitmap one = Tickets.Draw(Doc(1)))
            using (Bitmap five = Tickets.Draw(Doc(5)))
            {
                Assert.Equal(576, one.Width);
                Assert.True(five.Height > one.Height);
            }

            var visit = new Visit { TableName = "A1", Guests = 2, Note = "Birthday" };
            var items = new List<CartItem> { new CartItem { Name = "Fish", GoodsWeight = "600", WeightQty = "0.6", WeightUnit = "kg" } };
            // The last argument asks for a held ticket, which adds a band at the top and so makes
            // the ticket taller.
            using (Bitmap fired = Tickets.Kitchen(visit, items, false))
            using (Bitmap held = Tickets.Kitchen(visit, items, true))
            {
                Assert.True(held.Height > fired.Height);
                Assert.Equal(Color.Black.ToArgb(), held.GetPixel(20, 16).ToArgb());    // the HOLD band
                Assert.Equal(Color.White.ToArgb(), fired.GetPixel(20, 16).ToArgb());
            }
        }

        [Fact]
        public void A_value_too_wide_to_sit_beside_its_key_goes_under_it()
        {
            Lang.Use(Lang.En);
            AppState.Device = new DeviceConfig { PaperWidth = 58 };
            TicketDoc d = Doc(1);
            using (Bitmap without = Tickets.Draw(d))
            {
                // Member.From needs an id here; the member text is long enough that it cannot fit
                // on the same line as its key at 58 mm.
                d.Member = Tickets.MemberText(Member.From(JObject.Parse("{id:1,name:'Chris Wong',phone:'91234567',level_name:'Gold'}")));
                using (Bitmap with = Tickets.Draw(d))
                {
                    int top = 0;   // the member line's first row: above it the two tickets are the same
                    while (Enumerable.Range(0, with.Width).All(x => with.GetPixel(x, top) == without.GetPixel(x, top))) top++;
                    // Checks 16 rows from the first differing row across the right two-thirds of
                    // the ticket, where a value placed beside its key would have drawn.
                    for (int y = top; y < top + 16; y++)
                        for (int x = with.Width / 3; x < with.Width; x++)
                            Assert.Equal(Color.White.ToArgb(), with.GetPixel(x, y).ToArgb());   // nothing beside "Member"
                    Assert.True(with.Height - without.Height > 40);   // key and value take a line each
                }
            }
        }

        [Fact]
        public void Raster_packs_dark_pixels_msb_first_and_caps_the_width()
        {
            using (var bmp = new Bitmap(16, 2))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                bmp.SetPixel(0, 0, Color.Black);
                bmp.SetPixel(9, 1, Color.Black);
                byte[] r = EscPosRaster.FromBitmap(bmp);
                // The bytes are the GS v 0 header, then width in bytes (16 dots / 8 = 2) and row
                // count (2), both low byte first. Row 0 has x=0 set, giving 0x80 0x00. Row 1 has
                // x=9 set, the second bit of its second byte, giving 0x00 0x40.
                Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00, 2, 0, 2, 0, 0x80, 0x00, 0x00, 0x40 }, r);
            }
            using (var wide = new Bitmap(800, 10))
                Assert.Equal(72, EscPosRaster.FromBitmap(wide)[4]);   // 576 dots
        }
    }

    /// <summary>
    /// Checks that a selection made while the list is hidden and unsized is still drawn once the
    /// list is shown and laid out.
    /// </summary>
    public class Lists
    {
        [Fact]
        public void The_store_picked_while_the_list_is_hidden_is_in_view_once_it_is_sized()
        {
            AppState.UiScale = 1f;
            using (var list = new RowList { Visible = false })
            {
                list.SetItems(new List<RowItem> { new RowItem { Title = "Harbour Kitchen" }, new RowItem { Title = "Harbour Kitchen Kowloon" } });
                // Moving by one from the start selects the second row while the list has no size
                // yet.
                list.MoveBy(1);
                list.Visible = true;
                list.SetBounds(0, 0, 400, 122);   // as LoginForm lays out two stores
                using (var bmp = new Bitmap(400, 122))
                {
                    list.DrawToBitmap(bmp, new Rectangle(0, 0, 400, 122));
                    // At y=30 in the first row, the card colour shows that row is not selected.
                    Assert.Equal(Theme.Card.ToArgb(), bmp.GetPixel(1, 30).ToArgb());
                    Assert.Equal(Theme.Blue.ToArgb(), bmp.GetPixel(1, 90).ToArgb());   // the second row's selection bar
                }
            }
        }
    }

    public class DeviceFile
    {
        /// <summary>
        /// Saving writes device.json under AppState.Dir with the password protected by DPAPI, so
        /// the plain text must never appear. Loading must restore both the settings and the
        /// password.
        /// </summary>
        [Fact]
        public void Job11_device_json_keeps_settings_and_a_protected_password()
        {
            AppState.Device = new DeviceConfig { ReceiptPrinter = "PDF", PaperWidth = 58, MenuColumns = 5, UiScale = 1.25f, ScalePort = "COM7" };
            AppState.RememberLogin("cashier", "s3cret-pass");
            AppState.SaveDevice();
            string text = File.ReadAllText(Path.Combine(AppState.Dir, "device.json"));
            Assert.DoesNotContain("s3cret-pass", text);
            Assert.Contains("dpapi:", text);

            AppState.Device = new DeviceConfig();
            AppState.Load();
            Assert.Equal("PDF", AppState.Device.ReceiptPrinter);
            Assert.Equal(58, AppState.Device.PaperWidth);
            Assert.Equal(1.25f, AppState.UiScale);
            // The lookup is by user name regardless of case, so "CASHIER" finds the "cashier"
            // entry.
            Assert.Equal("s3cret-pass", AppState.FindSavedLogin("CASHIER").Password);
        }

        [Fact]
        public void Out_of_range_settings_fall_back_and_the_saved_list_is_capped()
        {
            AppState.Device = new DeviceConfig { PaperWidth = 70, MenuColumns = 9, UiScale = 3f };
            // Fourteen logins plus one more are remembered, but the list keeps twelve. Remembering
            // "USER5" again puts it first under its new casing and does not add a duplicate.
            for (int i = 0; i < 14; i++) AppState.RememberLogin("user" + i, "");
            AppState.RememberLogin("USER5", "x");
            Assert.Equal(12, AppState.Device.SavedLogins.Count);
            Assert.Equal("USER5", AppState.Device.SavedLogins[0].Username);
            AppState.SaveDevice();
            // The out-of-range values fall back on load: paper 70 becomes 80, columns 9 become 4
            // and scale 3 becomes 1.
            AppState.Load();
            Assert.Equal(80, AppState.Device.PaperWidth);
            Assert.Equal(4, AppState.Device.MenuColumns);
            Assert.Equal(1f, AppState.Device.UiScale);
        }
    }

    public class Scale
    {
        /// <summary>
        /// A leading ST means stable and US means unstable, and with no status the stability is
        /// null. Grams become kilograms with three decimals, so 1250.0 g gives 1.250, and a T:
        /// field gives the tare.
        /// </summary>
        [Theory]
        [InlineData("ST,GS,+0001.250kg", "1.250", "", true)]
        [InlineData("US,GS,+0000.800kg", "0.800", "", false)]
        [InlineData("  +01250.0 g", "1.250", "", null)]
        [InlineData("S  0.500 kg T: 0.100", "0.500", "0.100", true)]
        public void Job12_frames_parse_to_kilograms_with_stability_and_tare(string line, string kg, string tare, bool? stable)
        {
            string w, t;
            bool? s;
            Assert.True(ScaleReader.ParseLine(line, out w, out t, out s));
            Assert.Equal(kg, w);
            Assert.Equal(tare, t);
            Assert.Equal(stable, s);
        }

        [Fact]
        public void Noise_and_port_names()
        {
            string w, t;
            bool? s;
            Assert.False(ScaleReader.ParseLine("ERR", out w, out t, out s));
            Assert.False(ScaleReader.ParseLine("", out w, out t, out s));
            // The device prefix and trailing colon are removed and the name is upper-cased.
            Assert.Equal("COM3", ScaleReader.NormalizePort(@"\\.\com3:"));
        }
    }

    public class Pricing
    {
        static Dish Prawns()
        {
            // The Grade group sets a weigh price, so its option replaces the per-unit price. The
            // Cook option adds a flat amount.
            return Dish.From(JObject.Parse(@"{id:1,cpname:'Prawns',price:'40',online_type:1,unit:'斤',option_groups:[
                {name:'Grade',weigh_price:1,exclusive:1,options:[{name:'Jumbo',price:'55'}]},{name:'Cook',options:[{name:'Garlic',price:'5'}]}]}"));
        }

        [Fact]
        public void Weighed_lines_take_the_weigh_price_and_never_merge()
        {
            Dish d = Prawns();
            Assert.Equal(55m, d.ListPrice);
            var picks = new List<PickedOption> { new PickedOption { Group = "Grade", Name = "Jumbo", Price = 55, WeighPrice = true }, new PickedOption { Group = "Cook", Name = "Garlic", Price = 5 } };
            // 750 g is 1.5 jin, because 1000 g gives 2 jin. The line is 55 × 1.5 + 5 = 87.5, and
            // the quantity of 3 passed in is kept as 1 on a weighed line.
            CartItem a = CartMath.Build(d, picks, null, 3, 750, d.Unit, null, "");
            Assert.Equal(87.5m, a.LineTotal);   // 55 × 1.5 jin + 5
            Assert.Equal("jin", a.WeightUnit);
            Assert.Equal(1, a.Qty);
            var cart = new List<CartItem> { a };
            // An identical weighed line is still added as a separate row.
            CartMath.Merge(cart, CartMath.Build(d, picks, null, 1, 750, d.Unit, null, ""));
            Assert.Equal(2, cart.Count);
        }

        [Fact]
        public void Plain_lines_merge_only_when_picks_tags_and_remarks_match()
        {
            Dish d = Dish.From(JObject.Parse("{id:2,cpname:'Tea',price:'4',addons:[{name:'Pearls',price:'1'}]}"));
            var cart = new List<CartItem>();
            CartMath.Merge(cart, CartMath.Build(d, null, null, 1, 0, "", null, ""));
            // A remark of a single space counts as no remark, so this merges with the first line,
            // giving quantity 3.
            CartMath.Merge(cart, CartMath.Build(d, null, null, 2, 0, "", null, " "));
            // Picking the Pearls addon makes a separate line priced 4 + 1 = 5, summarised as
            // "+Pearls".
            CartMath.Merge(cart, CartMath.Build(d, null, d.Addons, 1, 0, "", null, ""));
            CartMath.Merge(cart, CartMath.Build(d, null, null, 1, 0, "", new List<string> { "Iced" }, ""));
            CartMath.Merge(cart, CartMath.Build(d, null, null, 1, 0, "", null, "no ice"));
            Assert.Equal(4, cart.Count);
            Assert.Equal(3, cart[0].Qty);
            Assert.Equal(5m, cart[1].LineTotal);
            Assert.Null(cart[0].Spec);
            Assert.Equal("+Pearls", (string)cart[1].Spec["summary"]);
        }

        [Fact]
        public void Weights_and_money_read_and_round()
        {
            Assert.Equal("jin", Weights.Normalize("斤"));
            Assert.Equal("lb", Weights.Normalize("LBS"));
            // An unknown unit falls back to kg. A negative weight gives 0 grams.
            Assert.Equal("kg", Weights.Normalize("bushel"));
            Assert.Equal(454, Weights.ToGrams(1m, "lb"));
            Assert.Equal(0, Weights.ToGrams(-2m, "kg"));
            Assert.Equal(2m, Weights.FromGrams(1000, "jin"));
            Assert.Equal(0.01m, Weights.Amount(1m, 5, "kg"));   // 0.005 rounds away from zero
            Assert.Equal(1234.5m, Money.Parse("$1,234.50"));
            Assert.Equal(0m, Money.Parse("abc"));
            AppState.Regional = new Regional();
            // With the default Regional, -999.999 rounds to -1000 and is shown with the symbol,
            // grouping and two decimals.
            Assert.Equal("-$1,000.00", Money.Show(-999.999m));
            AppState.Regional = Regional.From(JObject.Parse("{currency_symbol:'¥',decimal_places:'0'}"));
            Assert.Equal("¥1,235", Money.Show(1234.5m));
            // Input gives the rounded number for editing, with no symbol or grouping.
            Assert.Equal("1235", Money.Input(1234.5m));
            AppState.Regional = new Regional();
        }

        [Fact]
        public void Json_readers_take_either_shape()
        {
            // Values arrive either as JSON types or as strings, so each reader accepts both.
            JObject o = JObject.Parse("{a:'',b:' x ',n:'12.9',nil:'<nil>',t:'1',f:'false',odd:'maybe',arr:'[1,2]',obj:{}}");
            // Str returns the first key with non-blank text, trimmed. "<nil>", objects and missing
            // keys all count as empty.
            Assert.Equal("x", J.Str(o, "a", "b"));
            Assert.Equal("", J.Str(o, "nil", "obj", "missing"));
            // 12.9 is truncated to 12, not rounded.
            Assert.Equal(12, J.Long(o, "n"));
            Assert.True(J.Bool(o, "t"));
            Assert.False(J.Bool(o, "f", true));
            // Text that is neither true nor false returns the default given.
            Assert.True(J.Bool(o, "odd", true));
            Assert.Equal(2, J.Arr(o, "arr").Count);
            // Arr parses a string holding a JSON array. Other strings give an empty array, and Obj
            // of a string gives null.
            Assert.Empty(J.Arr(o, "b"));
            Assert.Null(J.Obj(o, "b"));

            OrderLine l = OrderLine.From(JObject.Parse("{id:1,cpname:'Fish',price:'60',quantity:0,goods_weight:'1500',weight_unit:'kg',pay_price:'90',remark_tags:'scan_tea_fee'}"));
            // A quantity of 0 is read as 1. Goods weight in grams is shown in its unit, so 1500 g
            // becomes "1.5 kg". The amount comes from pay_price.
            Assert.Equal(1, l.Qty);
            Assert.Equal("1.5 kg", l.WeightLabel);
            Assert.Equal(90m, l.Amount);
            // The scan_tea_fee tag marks a cover fee and is taken out of the remark tags.
            Assert.True(l.CoverFee);
            Assert.Equal("", l.RemarkTags);
            // A member with only a name, no id or phone, is read as no member.
            Assert.Null(Member.From(JObject.Parse("{name:'nobody'}")));
        }

        [Fact]
        public void Pay_methods_keep_the_supported_kinds()
        {
            Assert.True(PayMethod.From(JObject.Parse("{method_code:'WECHAT'}")).ScanPay);
            Assert.True(PayMethod.From(JObject.Parse("{pay_type:'custom_x'}")).CashLike);
            // An online category is not supported, and the Offline category is matched regardless
            // of case.
            Assert.False(PayMethod.From(JObject.Parse("{pay_type:'paypal',category:'online'}")).Supported);
            Assert.True(PayMethod.From(JObject.Parse("{pay_type:'eftpos',category:'Offline'}")).Supported);
        }
    }

    public class ClickSound
    {
        [Fact]
        public void Job16_the_embedded_click_is_softened_and_ends_silent()
        {
            // Init must load the embedded click into the private clickWav field before any sound
            // is played.
            PosSounds.Init();
            Assert.NotNull(typeof(PosSounds).GetField("clickWav", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));

            MethodInfo soften = typeof(PosSounds).GetMethod("SoftenWav", BindingFlags.NonPublic | BindingFlags.Static);
            // The test builds a minimal 44-byte PCM header followed by 20 samples of -1000. The
            // format chunk is 16 bytes and the data chunk 40 bytes.
            var wav = new byte[44 + 40];
            System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(wav, 0);
            System.Text.Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(wav, 8);
            BitConverter.GetBytes(16).CopyTo(wav, 16);
            System.Text.Encoding.ASCII.GetBytes("data").CopyTo(wav, 36);
            BitConverter.GetBytes(40).CopyTo(wav, 40);
            for (int i = 0; i < 20; i++) BitConverter.GetBytes((short)-1000).CopyTo(wav, 44 + i * 2);
            // At 35 % the first sample becomes -350, and the last sample fades to 0 so the click
            // ends silent.
            byte[] soft = (byte[])soften.Invoke(null, new object[] { wav, 35 });
            Assert.Equal(-350, BitConverter.ToInt16(soft, 44));
            Assert.Equal(0, BitConverter.ToInt16(soft, 44 + 19 * 2));
            Assert.Equal(-1000, BitConverter.ToInt16(wav, 44));   // the original stays as it was
            // At 100 % nothing changes, so the same array is returned rather than a copy.
            Assert.Same(wav, soften.Invoke(null, new object[] { wav, 100 }));
        }
    }
}
