/*
 * Defines the data records a catering client works with: currency and shop settings, members,
 * tables and their open sessions, dishes with option groups and add-ons, cart lines, server order
 * lines, checkout previews, payment methods, tenders and closed bills. The static From methods
 * build each record from a JSON token by passing the field's key names to J. They then fill
 * defaults and drop fragments they cannot use, such as unnamed options or a member with neither id
 * nor phone. Derived properties answer the later questions: what a line costs, whether it may be
 * cancelled, how a weight reads and which label a payment method shows. Parsing nests, so table
 * boards and checkout previews build Members, and checkout previews and bill details build
 * OrderLines. Every record holds public mutable fields and shares no static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace DalriBex.Catering {
    /// <summary>
    /// Currency display settings, starting as USD, "$" and two decimals, and From keeps each
    /// default when the token is null or the value is blank.
    /// </summary>
    internal sealed class Regional {
        public string Code = "USD";
        public string Symbol = "$";
        public int Decimals = 2;

        public static Regional From(JToken t) {
            var r = new Regional();
            if (t == null) return r;
            string code = J.Str(t, "currency_code"); if (code.Length > 0) r.Code = code;
            string sign = J.Str(t, "currency_symbol"); if (sign.Length > 0) r.Symbol = sign;
            int d;
            // Decimal places are taken only when the text parses as an integer from 0 to 3, so
            // "4", "-1" or "two" all leave the default of 2.
            if (int.TryParse(J.Str(t, "decimal_places"), out d) && d >= 0 && d <= 3) r.Decimals = d;
            return r;
        }
    }

    /// <summary>
    /// Shop identity and receipt texts, where the receipt-specific values override the plain shop
    /// name and phone on printouts.
    /// </summary>
    internal sealed class ShopInfo {
        public long Id;
        public string Uid = "";
        public string Name = "";
        public string Phone = "";
        public string Address = "";
        public string ReceiptName = "";
        public string Hotline = "";
        public string Notes = "";
        public string Thanks = "";
        public string Mode = "";

        /// <summary>What the receipt head should read, in priority order.</summary>
        public string PrintName { get { return ReceiptName.Length > 0 ? ReceiptName : Name; } }
        /// <summary>
        /// Same rule as PrintName: the receipt hotline wins when non-empty, otherwise the shop's
        /// own phone is printed.
        /// </summary>
        public string PrintPhone { get { return Hotline.Length > 0 ? Hotline : Phone; } }

        public static ShopInfo From(JToken t) {
            return new ShopInfo {
                Id = J.Long(t, "id"),
                Uid = J.Str(t, "shopuid"),
                Name = J.Str(t, "name"),
                Phone = J.Str(t, "phone"),
                Address = J.Str(t, "address"),
                ReceiptName = J.Str(t, "receipt_shop_name"),
                Hotline = J.Str(t, "receipt_hotline"),
                Notes = J.Str(t, "receipt_notes"),
                Thanks = J.Str(t, "receipt_thank_you"),
                Mode = J.Str(t, "business_mode"),
            };
        }
    }

    /// <summary>
    /// A loyalty member as the server reports it; From returns null rather than an empty record, so
    /// callers treat "no member" as a null check.
    /// </summary>
    internal sealed class Member {
        public long Id;
        public string Name = "";
        public string Phone = "";
        public int Score;
        public decimal Balance;
        public string Level = "";
        public string Email = "";
        public string Birthday = "";
        public string CardNo = "";
        public string Remark = "";
        public List<string> Tags = new List<string>();
        /// <summary>
        /// Masks up to four leading characters and keeps the last four, e.g. "13812345678" (11
        /// chars) gives Min(4, 7) = 4 bullets + "5678", and "123456" gives 2 bullets + "3456"; four
        /// or fewer characters come back unmasked.
        /// </summary>
        public string MaskedPhone { get {
            string p = Phone ?? ""; if (p.Length <= 4) return p;
            return new string('•', Math.Min(4, p.Length - 4)) + p.Substring(p.Length - 4);
        } }

        /// <summary>
        /// Anything that is not a JSON object, including a null token or an array, yields null
        /// before any field is read; phone is requested under both "phone" and "mobile".
        /// </summary>
        public static Member From(JToken t) {
            if (t == null || t.Type != JTokenType.Object) return null;
            var m = new Member {
                Id = J.Long(t, "id"), Name = J.Str(t, "name"),
                Phone = J.Str(t, "phone", "mobile"), Score = J.Int(t, "score"),
                Balance = J.Dec(t, "balance"), Level = J.Str(t, "level_name"),
                Email = J.Str(t, "email"), Birthday = J.Str(t, "birthday"),
                CardNo = J.Str(t, "card_no"), Remark = J.Str(t, "remark"),
            };
            // Tags are trimmed and blank ones skipped, so [" vegan ", ""] becomes just "vegan".
            foreach (var x in J.Arr(t, "preference_tags")) {
                string s = x.ToString().Trim(); if (s.Length > 0) m.Tags.Add(s);
            }
            if (m.Id <= 0 && m.Phone.Length <= 0) return null;        // a shell with no handle on it is not a member
            return m;
        }
    }

    internal sealed class Zone { public long Id; public string Name = ""; }

    internal sealed class TableInfo {
        public long Id;
        public long ZoneId;
        public string Name = "";
        public int Seats;
        public int SeatStatus = 1;
        /// <summary>
        /// SeatStatus is forced to at least 1, so a missing, zero or negative status reads as 1,
        /// the same as the field's starting value.
        /// </summary>
        public static TableInfo From(JToken t) {
            return new TableInfo {
                Id = J.Long(t, "id"), ZoneId = J.Long(t, "zone_id"),
                Name = J.Str(t, "name"), Seats = J.Int(t, "seat_capacity"),
                SeatStatus = Math.Max(1, J.Int(t, "seat_status")),
            };
        }
    }

    /// <summary>
    /// Snapshot of one table's open session for the floor view; Member is whatever Member.From
    /// returns, so it is null when the session has no usable member.
    /// </summary>
    internal sealed class TableBoard {
        public long TableId;
        public long SessionId;
        public string SessionSn = "";
        public int Guests;
        public string GuestName = "";
        public string Elapsed = "";
        public int ElapsedMinutes;
        public string Note = "";
        public decimal Total;
        public int UnpaidLines;
        public int Lines;
        public string Billing = "";
        public bool KitchenOverdue;
        public string Source = "";
        public string Platform = "";
        public string ShortOrderId = "";
        public string OpenedAt = "";
        public string KitchenLevel = "";
        public Member Member;

        /// <summary>Minutes the table has been here as of now, measured from the timestamp rather than trusting the label.</summary>
        public int Minutes {
            // When OpenedAt parses, minutes since then are computed against local DateTime.Now,
            // truncated and floored at 0 (a timestamp 12.9 minutes ago gives 12, one in the future
            // gives 0); otherwise the server's elapsed_minutes is used.
            get {
                if (TimeText.Parse(OpenedAt) is DateTime d) return (int)Math.Max(0, (DateTime.Now - d).TotalMinutes);
                return ElapsedMinutes;
            }
        }

        public static TableBoard From(JToken t) {
            return new TableBoard {
                TableId = J.Long(t, "table_id"), SessionId = J.Long(t, "session_id"),
                SessionSn = J.Str(t, "session_sn"), Guests = J.Int(t, "guest_count"),
                GuestName = J.Str(t, "guest_name"), Elapsed = J.Str(t, "elapsed_label"),
                ElapsedMinutes = J.Int(t, "elapsed_minutes"), Note = J.Str(t, "note"),
                Total = J.Dec(t, "total_amount"), UnpaidLines = J.Int(t, "unpaid_line_count"),
                Lines = J.Int(t, "order_line_count"), Billing = J.Str(t, "billing_status"),
                KitchenOverdue = J.Bool(t, "has_overdue_kitchen"),
                OpenedAt = J.Str(t, "opened_at"), KitchenLevel = J.Str(t, "kitchen_alert_level"),
                Source = J.Str(t, "source"), Platform = J.Str(t, "platform"),
                ShortOrderId = J.Str(t, "short_order_id"),
                Member = Member.From(J.Obj(t, "member")),
            };
        }
    }

    internal sealed class Visit {
        public long SessionId;
        public long TableId;
        public string SessionSn = "";
        public string TableName = "";
        public string ZoneName = "";
        public int Guests;
        public string Note = "";
        public Member Member;
        /// <summary>
        /// Zone prefix appears only when a zone name exists, e.g. zone "Hall" and table "5" read
        /// "Hall · Table 5" in English, and just "Table 5" without a zone.
        /// </summary>
        public string Title { get { return (ZoneName.Length > 0 ? ZoneName + " · " : "") + Lang.L("桌 ", "枱 ", "Table ") + TableName; } }
    }

    internal sealed class Category { public long Id; public string Name = ""; public string Colour = ""; }

    /// <summary>One pick inside an option group.</summary>
    internal sealed class OptionItem {
        public string Name = "";
        public decimal Price;
    }

    /// <summary>An option group on a product — 口味, 容量, 甜度.</summary>
    internal sealed class OptionGroup {
        public string Name = "";
        public bool Required = true;
        public bool Multi;
        public bool Exclusive;
        /// <summary>
        /// Marks the group whose first option supplies a weighed dish's list price (see
        /// Dish.ListPrice); also copied onto PickedOption.
        /// </summary>
        public bool WeighPrice;
        public List<OptionItem> Options = new List<OptionItem>();
    }

    /// <summary>Paid add-on.</summary>
    internal sealed class Addon {
        public string Name = "";
        public decimal Price;
    }

    /// <summary>
    /// A menu item with its priced option groups and add-ons, built by From from the catalogue
    /// JSON.
    /// </summary>
    internal sealed class Dish {
        public long Id;
        public string ProductId = "";
        public string Name = "";
        public decimal Price;
        public long CategoryId;
        public string Image = "";
        public int Stock;
        public int OnlineType;             // 1 and 2 are weighed
        public int Course;
        public string Unit = "pcs";
        public string Barcode = "";
        public string Sn = "";
        public string GoodsSn = "";
        public string Color = "";
        public List<OptionGroup> Groups = new List<OptionGroup>();
        public List<Addon> Addons = new List<Addon>();
        /// <summary>
        /// Stock of zero or below counts as sold out, which includes a stock value that came
        /// through as 0.
        /// </summary>
        public bool SoldOut { get { return Stock <= 0; } }
        public bool Weighted { get { return OnlineType == 1 || OnlineType == 2; } }
        public bool HasExtras { get { return Groups.Count > 0 || Addons.Count > 0; } }
        /// <summary>
        /// Identifies the dish by ProductId when present, otherwise by the numeric Id written with
        /// invariant culture so the key is the same on every locale.
        /// </summary>
        public string Key { get { return ProductId.Length > 0 ? ProductId : Id.ToString(CultureInfo.InvariantCulture); } }

        /// <summary>
        /// Weighed dishes take the first option of the first WeighPrice group that has options,
        /// else Price. Other dishes use Price unless it is 0 or less and the first group has
        /// options; then that group's first option price is used. Example: Price 0, first group 容量
        /// with Small 12 and Large 15, gives 12.
        /// </summary>
        public decimal ListPrice {
            get {
                if (Weighted) {
                    foreach (var g in Groups) if (g.WeighPrice && g.Options.Count > 0) return g.Options[0].Price;
                    return Price;
                }
                if (Price > 0 || Groups.Count == 0 || Groups[0].Options.Count == 0) return Price;
                return Groups[0].Options[0].Price;
            }
        }

        public static Dish From(JToken t) {
            var d = new Dish {
                Id = J.Long(t, "id"), ProductId = J.Str(t, "product_id"),
                Name = J.Str(t, "cpname", "title", "name"),
                Price = J.Dec(t, "price"), CategoryId = J.Long(t, "flid"),
                Image = J.Str(t, "thumbnail", "image"),
                Stock = J.Int(t, "vendibility"), OnlineType = J.Int(t, "online_type"), Course = J.Int(t, "course_type"),
                Unit = J.Str(t, "unit"),
                Barcode = J.Str(t, "barcode"), Sn = J.Str(t, "sn"),
                GoodsSn = J.Str(t, "goods_sn"), Color = J.Str(t, "color"),
            };
            // Category id is read from "flid" first and falls back to "category_id" only when that
            // gave 0.
            if (d.CategoryId == 0) d.CategoryId = J.Long(t, "category_id");
            // Unit is reset here because the initializer overwrote the "pcs" field default with
            // whatever was read for "unit".
            if (d.Unit.Length == 0) d.Unit = "pcs";

            // Options with no name are skipped, and a group is kept only if it has a name and at
            // least one surviving option, so an empty or unnamed group never reaches Groups.
            foreach (var g in J.Arr(t, "option_groups")) {
                var grp = new OptionGroup {
                    Name = J.Str(g, "name"), Required = J.Bool(g, "required", true),
                    Multi = J.Bool(g, "multi"), Exclusive = J.Bool(g, "exclusive"),
                    WeighPrice = J.Bool(g, "weigh_price"),
                };
                foreach (var o in J.Arr(g, "options")) {
                    string n = J.Str(o, "name", "value"); if (n.Length <= 0) continue;
                    grp.Options.Add(new OptionItem { Name = n, Price = J.Dec(o, "price") });
                }
                if (grp.Name.Length > 0 && grp.Options.Count > 0) d.Groups.Add(grp);
            }
            foreach (var a in J.Arr(t, "addons")) {
                string n = J.Str(a, "name"); if (n.Length <= 0) continue;
                d.Addons.Add(new Addon { Name = n, Price = J.Dec(a, "price") });
            }
            return d;
        }

        /// <summary>Exact match only.</summary>
        public bool MatchesCode(string code) {
            // Null or empty input returns false up front; otherwise an empty scan would equal the
            // empty Barcode, Sn or GoodsSn of many dishes.
            if (string.IsNullOrEmpty(code)) return false;
            return string.Equals(Barcode, code, StringComparison.OrdinalIgnoreCase) || string.Equals(Sn, code, StringComparison.OrdinalIgnoreCase) || string.Equals(GoodsSn, code, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One chosen option as held on a cart line, carrying its group's name and that group's
    /// Exclusive and WeighPrice flags alongside the option's own name and price.
    /// </summary>
    internal sealed class PickedOption {
        public string Group = "";
        public string Name = "";
        public decimal Price;
        public bool Exclusive;
        public bool WeighPrice;
    }

    /// <summary>One unsent line.</summary>
    internal sealed class CartItem {
        public string Key = "";
        public string ProductId = "";
        public string Name = "";
        public int Qty = 1;
        public string Remarks = "";
        public List<string> Tags = new List<string>();
        public decimal Price;
        public string GoodsWeight = "";
        public string WeightUnit = "";
        public string WeightQty = "";
        public string Signature = "";
        public List<PickedOption> Picked = new List<PickedOption>();
        public List<Addon> Addons = new List<Addon>();
        public string SpecSummary = "";
        public int Course;
        /// <summary>
        /// A cart line counts as weighed purely by having GoodsWeight text, which is what switches
        /// LineTotal to treat Price as the whole line.
        /// </summary>
        public bool Weighted { get { return GoodsWeight.Length > 0; } }

        public decimal CatalogPrice;
        public decimal ExtraPrice;
        /// <summary>What this line costs.
        ///  Weighed: Price is the line total.
        ///  Not weighed: Price is a unit and the quantity is the multiplier.</summary>
        public decimal LineTotal { get { return Weighted ? Price : Price * Qty; } }
        public JObject Spec;
        public Dish Dish;
        /// <summary>
        /// MemberwiseClone is shallow: Tags, Picked, Addons, Spec and Dish stay shared with the
        /// original, so changing those lists on the copy changes the source line too.
        /// </summary>
        public CartItem Copy() { return (CartItem)MemberwiseClone(); }
    }

    /// <summary>A line that exists server-side.</summary>
    internal sealed class OrderLine {
        public long Id;
        public long ProductId;
        public string Name = "";
        public decimal Price;
        public decimal CatalogPrice;
        public int Qty = 1;
        public int KitchenStatus;
        public string Remarks = "";
        public string RemarkTags = "";
        public string OrderedAt = "";
        public string MakeStarted = "";
        public string MakeEnded = "";
        public string Abnormal = "";
        public int DelayState;
        public int LineStatus;
        public string PayPrice = "";
        public int CheckoutStatus = 1;
        public bool Urgent;
        public long CategoryId;
        public string GoodsWeight = "";
        public string WeightUnit = "";
        public string WeightQty = "";
        public string SpecSummary = "";

        /// <summary>
        /// Void, Gift and Hold each accept two encodings, the older abnormal or delay_state value
        /// and the newer line_status, and either one is enough.
        /// </summary>
        public bool Void { get { return Abnormal == "2" || LineStatus == 2; } }
        public bool Gift { get { return Abnormal == "1" || LineStatus == 1; } }
        public bool Hold { get { return DelayState == 1 || LineStatus == 3; } }
        public bool Done { get { return KitchenStatus == 2 || MakeEnded.Length > 0; } }
        /// <summary>
        /// A line stops counting as cooking once it is done, even if kitchen status 1 or a start
        /// time is still present.
        /// </summary>
        public bool Cooking { get { return !Done && (KitchenStatus == 1 || MakeStarted.Length > 0); } }
        public bool Weighed { get { return GoodsWeight.Length > 0 || WeightQty.Length > 0; } }
        public bool Paid { get { return CheckoutStatus == 2; } }

        public bool CoverFee;
        /// <summary>
        /// Void, gifted or paid lines are never cancellable. A cover-fee line (tea or tissue
        /// charge) can always be cancelled otherwise. Any other line only before the kitchen has
        /// taken it, meaning status is neither 1 nor 2 and no start time is recorded.
        /// </summary>
        public bool CanCancel { get { return !Void && !Gift && !Paid && (CoverFee || (KitchenStatus != 1 && KitchenStatus != 2 && MakeStarted.Length == 0)); } }
        /// <summary>
        /// Void lines cost 0. Otherwise a pay_price text wins over Price × Qty, e.g. Price 10, Qty
        /// 2, pay_price "16" gives 16, and without pay_price gives 20.
        /// </summary>
        public decimal Amount { get {
            if (Void) return 0;
            if (PayPrice.Length > 0) return Money.Parse(PayPrice);
            return Price * Qty;
        } }
        /// <summary>
        /// For ordinary lines the original is always Price × Qty, so with the example above
        /// Original 20 against Amount 16 shows the reduction. For weighed lines with a pay_price,
        /// that price is itself the original.
        /// </summary>
        public decimal Original { get { return !Weighed || PayPrice.Length <= 0 ? Price * Qty : Money.Parse(PayPrice); } }

        public string WeightLabel {
            get {
                // Explicit WeightQty wins: "1.5" with unit "kg" reads "1.5 kg", while "1.5kg"
                // already contains letters and is shown as is. Otherwise a positive whole
                // GoodsWeight is formatted with the unit, or "g" when none is given.
                if (WeightQty.Length > 0) return WeightUnit.Length > 0 && IsBareNumber(WeightQty) ? WeightQty + " " + WeightUnit : WeightQty;
                int grams;
                if (int.TryParse(GoodsWeight, out grams) && grams > 0) return Weights.Format(grams, WeightUnit.Length > 0 ? WeightUnit : "g");
                return "";
            }
        }

        /// <summary>
        /// True when the text holds no letters; it is only reached with a non-empty WeightQty, so
        /// the empty-string case never applies.
        /// </summary>
        static bool IsBareNumber(string s) {
            foreach (char c in s) if (char.IsLetter(c)) return false;
            return true;
        }

        public static OrderLine From(JToken t) {
            // Quantity is clamped to at least 1, so a missing or zero quantity still prices as one
            // unit.
            var l = new OrderLine {
                Id = J.Long(t, "id"), ProductId = J.Long(t, "product_id"),
                Name = J.Str(t, "cpname", "name"), Price = J.Dec(t, "price"),
                Qty = Math.Max(1, J.Int(t, "quantity")), KitchenStatus = J.Int(t, "kitchen_status"),
                Remarks = J.Str(t, "remarks"), RemarkTags = TagsText(t),
                OrderedAt = J.Str(t, "ordered_at"),
                MakeStarted = J.Str(t, "make_started_at"), MakeEnded = J.Str(t, "make_ended_at"),
                Abnormal = J.Str(t, "abnormal"),
                DelayState = J.Int(t, "delay_state"), LineStatus = J.Int(t, "line_status"),
                PayPrice = J.Str(t, "pay_price"),
                CheckoutStatus = J.Int(t, "chestatus"),
                Urgent = J.Int(t, "urgent") == 1,
                CategoryId = J.Long(t, "classification_id"),
                GoodsWeight = J.Str(t, "goods_weight"),
                WeightUnit = J.Str(t, "weight_unit"), WeightQty = J.Str(t, "weight_qty"),
                SpecSummary = SpecText(t),
            };
            l.CoverFee = IsCoverFee(t);
            return l;
        }

        /// <summary>
        /// Uses remark_tags as one flat string when that is non-empty, otherwise concatenates the
        /// array elements. A substring match on either fee tag then marks the line as a cover fee
        /// for CanCancel.
        /// </summary>
        static bool IsCoverFee(JToken t) {
            string joined = J.Str(t, "remark_tags"); if (joined.Length == 0) foreach (var x in J.Arr(t, "remark_tags")) joined += x.ToString();
            return joined.Contains("scan_tea_fee") || joined.Contains("scan_tissue_fee");
        }

        // remark_tags arrives as an array of strings OR as one flat tag string
        static string TagsText(JToken t) {
            // Keeps only string elements, trimmed and non-blank, minus the two fee tags, e.g.
            // ["less ice", "scan_tea_fee", "no onion"] gives "less ice · no onion".
            var o = new List<string>();
            foreach (var x in J.Arr(t, "remark_tags")) { string s = x.Type == JTokenType.String ? x.ToString().Trim() : ""; if (s.Length > 0 && s != "scan_tea_fee" && s != "scan_tissue_fee") o.Add(s); }
            string raw = J.Str(t, "remark_tags");
            // Falls back to the flat string only when the array gave nothing. It skips text
            // starting with "[" (array text rather than a tag) and a lone fee tag, so fee lines
            // show no remark.
            if (o.Count == 0 && raw.Length > 0 && !raw.StartsWith("[") && raw != "scan_tea_fee" && raw != "scan_tissue_fee") o.Add(raw);
            return string.Join(" · ", o);
        }
        static string SpecText(JToken t) {
            // A ready spec_summary wins; otherwise gaugejson is parsed only if it starts with "{",
            // and a parse failure yields an empty summary instead of an exception.
            string pre = J.Str(t, "spec_summary"); if (pre.Length > 0) return pre;
            string g = J.Str(t, "gaugejson");
            if (!g.StartsWith("{")) return "";
            try { return J.Str(JObject.Parse(g), "summary"); } catch { return ""; }
        }
    }

    /// <summary>A promotion the server has applied to this bill.</summary>
    internal sealed class Offer { public string Name = ""; public decimal Amount; }

    /// <summary>
    /// Server-computed totals for a bill before payment, plus the offers that explain the discount
    /// and the lines it covers.
    /// </summary>
    internal sealed class CheckoutPreview {
        public decimal SubTotal;
        public decimal ServiceCharge;
        public decimal ServiceRate;
        public decimal Tax;
        public decimal TaxExempt;
        public decimal TaxRate;
        public decimal Discount;
        public decimal Tip;
        public decimal PayAmount;
        public decimal Paid;
        public decimal SuggestedDiscount;
        public Member Member;
        public List<Offer> Offers = new List<Offer>();
        public List<OrderLine> Lines = new List<OrderLine>();

        public static CheckoutPreview From(JToken t) {
            var c = new CheckoutPreview {
                SubTotal = J.Dec(t, "sub_total"), ServiceCharge = J.Dec(t, "service_charge"),
                Tax = J.Dec(t, "tax_amount"),
                TaxExempt = J.Dec(t, "tax_exempt_amount"),
                ServiceRate = J.Dec(t, "service_charge_rate"),
                TaxRate = J.Dec(t, "tax_rate"),
                Discount = J.Dec(t, "discount_amount"),
                Tip = J.Dec(t, "tip"), PayAmount = J.Dec(t, "pay_amount"),
                Paid = J.Dec(t, "paid_amount"), Member = Member.From(J.Obj(t, "member")),
            };
            var m = J.Obj(t, "marketing");
            // SuggestedDiscount starts equal to the applied discount and is replaced only when
            // marketing supplies a non-empty suggested_discount.
            c.SuggestedDiscount = c.Discount;
            if (m != null) {
                if (J.Str(m, "suggested_discount").Length > 0) c.SuggestedDiscount = J.Dec(m, "suggested_discount");
                // A member named inside marketing is used only when the top-level member was
                // missing or unusable.
                if (c.Member == null) c.Member = Member.From(J.Obj(m, "member"));
                decimal lvl = J.Dec(m, "level_discount_amount");
                string lvlName = c.Member == null ? "" : c.Member.Level;
                if (lvl > 0) c.Offers.Add(new Offer { Name = Lang.L("会员价", "會員價", "Member price") + (lvlName.Length > 0 ? " · " + lvlName : ""), Amount = lvl });
                decimal promo = J.Dec(m, "promotion_discount");
                if (promo > 0) {
                    string pn = Lang.L("促销优惠", "推廣優惠", "Promotion");
                    // The promotion is named after the first listed promotion whose discount
                    // equals the total exactly. With total 5 and promotions A = 3 and B = 5 it is
                    // named "B". With A = 3 and B = 2 neither matches, and the generic label
                    // carries 5.
                    foreach (var pr in J.Arr(m, "promotions")) { if (J.Dec(pr, "discount_amount") == promo) { pn = J.Str(pr, "name"); break; } }
                    c.Offers.Add(new Offer { Name = pn, Amount = promo });
                }
                // A coupon becomes an offer only when flagged applicable and worth more than zero;
                // its name gets a "Coupon" prefix in the chosen language.
                foreach (var cp in J.Arr(m, "coupons")) {
                    decimal v = J.Dec(cp, "discount_amount");
                    if (J.Bool(cp, "applicable") && v > 0) c.Offers.Add(new Offer { Name = Lang.L("券 ", "券 ", "Coupon ") + J.Str(cp, "name"), Amount = v });
                }
            }
            foreach (var l in J.Arr(t, "lines")) c.Lines.Add(OrderLine.From(l));
            return c;
        }
    }

    /// <summary>
    /// A tender type offered at checkout; Code drives behaviour and Label is what staff see.
    /// </summary>
    internal sealed class PayMethod {
        public string Code = "";
        public string MethodCode = "";
        public string Name = "";
        public string Category = "";
        public bool Custom;
        public bool Voucher;
        public bool NoChange;
        public List<decimal> Denominations = new List<decimal>();

        public bool ScanPay { get { return Code == "wechat" || Code == "alipay"; } }

        /// <summary>
        /// Cash, any method flagged custom and any code beginning "custom_" are handled like cash.
        /// </summary>
        public bool CashLike { get { return Code == "cash" || Custom || Code.StartsWith("custom_"); } }
        /// <summary>
        /// Usable methods are the two scan-pay codes, cash, member, wallet, custom and voucher
        /// methods, plus any whose category is "offline" in any letter case; everything else is
        /// reported unsupported.
        /// </summary>
        public bool Supported {
            get {
                if (ScanPay) return true;
                if (Code == "cash" || Code == "member" || Code == "wallet") return true;
                if (Custom || Voucher) return true;
                return string.Equals(Category, "offline", StringComparison.OrdinalIgnoreCase);
            }
        }

        public string Label {
            get {
                switch (Code) {
                    case "cash": return Lang.L("现金", "現金", "Cash");
                    case "member": return Lang.L("会员余额", "會員餘額", "Member balance");
                    case "wechat": return Lang.L("微信", "微信", "WeChat Pay");
                    case "alipay": return Lang.L("支付宝", "支付寶", "Alipay");
                    default: return Name.Length > 0 ? Name : Code;
                }
            }
        }

        public static PayMethod From(JToken t) {
            var m = new PayMethod {
                MethodCode = J.Str(t, "method_code", "code"),
                Name = J.Str(t, "name"), Category = J.Str(t, "category"),
                Custom = J.Bool(t, "is_custom"), Voucher = J.Bool(t, "is_voucher"),
                NoChange = J.Bool(t, "no_change"),
            };
            // Code comes from pay_type, else from MethodCode, and is lower-cased so the lower-case
            // comparisons in ScanPay, CashLike, Supported and Label match "CASH" or "WeChat" too.
            m.Code = J.Str(t, "pay_type");
            if (m.Code.Length <= 0) m.Code = m.MethodCode;
            m.Code = m.Code.ToLowerInvariant();
            // Quick-cash denominations keep only values that parse above zero, so blanks, zeros
            // and negatives are dropped.
            foreach (var d in J.Arr(t, "denominations")) { decimal v = Money.Parse(d.ToString()); if (v > 0) m.Denominations.Add(v); }
            return m;
        }
    }

    /// <summary>A tender already received against a bill.</summary>
    internal sealed class Tender {
        public string PayType = "";
        public string Name = "";
        public decimal Amount;
        public decimal Face;
        public decimal Change;

        /// <summary>What the guest actually put down.</summary>
        public decimal Handed { get { return Face > 0 ? Face : Amount; } }

        /// <summary>
        /// Amount falls back to face when amount is 0 or less. For example, amount 47, face 50 and
        /// change 3 gives Handed 50, while a tender with only face 20 records Amount 20.
        /// </summary>
        public static Tender From(JToken t) {
            decimal amount = J.Dec(t, "amount"), face = J.Dec(t, "face");
            return new Tender { PayType = J.Str(t, "pay_type"), Name = J.Str(t, "pay_type_name"), Amount = amount > 0 ? amount : face, Face = face, Change = J.Dec(t, "change") };
        }
    }

    /// <summary>
    /// One row of the closed-bill list: session, table, times, the final pay amount and how it was
    /// paid.
    /// </summary>
    internal sealed class CompletedBill {
        public long SessionId;
        public string SessionSn = "";
        public string OrderSn = "";
        public string TableName = "";
        public string ZoneName = "";
        public int Guests;
        public string GuestName = "";
        public string OpenedAt = "";
        public string ClosedAt = "";
        public decimal PayAmount;
        public string PayType = "";
        public string PayName = "";
        public string Channel = "";

        public static CompletedBill From(JToken t) {
            return new CompletedBill {
                SessionId = J.Long(t, "session_id"), TableName = J.Str(t, "table_name"), ZoneName = J.Str(t, "zone_name"),
                Guests = J.Int(t, "guest_count"), GuestName = J.Str(t, "guest_name"), SessionSn = J.Str(t, "session_sn"), OrderSn = J.Str(t, "order_sn"),
                OpenedAt = J.Str(t, "opened_at"), ClosedAt = J.Str(t, "closed_at"),
                PayAmount = J.Dec(t, "pay_amount"), PayType = J.Str(t, "pay_type"), PayName = J.Str(t, "pay_type_name"), Channel = J.Str(t, "channel"),
            };
        }
    }

    internal sealed class BillDetail {
        public long SessionId;
        public string SessionSn = "";
        public string TableName = "";
        public string ZoneName = "";
        public int Guests;
        public string GuestName = "";
        public string Note = "";
        public string OpenedAt = "";
        public string ClosedAt = "";
        public string OrderSn = "";
        public string PayType = "";
        public string PayName = "";
        public string PaidAt = "";
        public Member Member;
        public decimal SubTotal;
        public decimal Discount;
        public decimal ServiceCharge;
        public decimal Tax;
        public decimal Tip;
        public decimal PayAmount;
        public decimal Received;
        public decimal Change;
        public List<Tender> Tenders = new List<Tender>();
        public List<OrderLine> Lines = new List<OrderLine>();

        public static BillDetail From(JToken t) {
            // Payment fields, including order number, totals, received money, change and tenders,
            // are read from the nested "payment" object. Session and table fields and the lines
            // come from the top level.
            var p = J.Obj(t, "payment");
            var d = new BillDetail {
                SessionId = J.Long(t, "session_id"), SessionSn = J.Str(t, "session_sn"), TableName = J.Str(t, "table_name"),
                ZoneName = J.Str(t, "zone_name"), Guests = J.Int(t, "guest_count"), GuestName = J.Str(t, "guest_name"),
                Note = J.Str(t, "note"), OpenedAt = J.Str(t, "opened_at"), ClosedAt = J.Str(t, "closed_at"),
                Member = Member.From(J.Obj(t, "member")),
                OrderSn = J.Str(p, "order_sn"), PayType = J.Str(p, "pay_type"), PayName = J.Str(p, "pay_type_name"),
                SubTotal = J.Dec(p, "sub_total"), Discount = J.Dec(p, "discount_amount"), ServiceCharge = J.Dec(p, "service_charge"),
                Tax = J.Dec(p, "tax_amount"), Tip = J.Dec(p, "tip"), PayAmount = J.Dec(p, "pay_amount"),
                Received = J.Dec(p, "received_money"), Change = J.Dec(p, "change_money"), PaidAt = J.Str(p, "paid_at"),
            };
            foreach (var x in J.Arr(p, "tenders")) d.Tenders.Add(Tender.From(x));
            foreach (var l in J.Arr(t, "lines")) d.Lines.Add(OrderLine.From(l));
            return d;
        }
    }
}
