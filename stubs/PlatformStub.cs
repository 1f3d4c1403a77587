// Stand-in for the catering platform that DalriBex Catering talks to (Api.cs). The real
// platform can't be had here; this small HttpListener server answers the calls the program
// makes, from state seeded out of seed.json and changed by every call that follows. It is
// not the platform: no persistence, one floor for every store, no kitchen display.
//
//   mono PlatformStub.exe PORT [seed.json]     listens on http://127.0.0.1:PORT/
//
// The customer's phone for scan-to-pay is the one call of its own:
//   POST /stub/customer?out_trade_no=…&action=pay|decline

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DalriBex.PlatformStub
{
    public sealed class Refused : Exception { public Refused(string m) : base(m) { } }

    public sealed class Server
    {
        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly JObject seed;
        readonly string photos;
        readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();
        readonly Dictionary<long, JObject> dishes = new Dictionary<long, JObject>();
        readonly List<JObject> sessions = new List<JObject>();
        readonly List<JObject> lines = new List<JObject>();
        readonly Dictionary<string, JObject> trades = new Dictionary<string, JObject>();
        readonly Dictionary<string, JObject> seen = new Dictionary<string, JObject>();
        long nextId = 1;
        int places = 2;   // the decimal places of the calling shop's currency

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8400;
            string seedPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            Start(port, seedPath);
            Console.WriteLine("Platform stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Start(int port, string seedPath)
        {
            var s = new Server(seedPath);
            s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            s.listener.Start();
            new Thread(s.Loop) { IsBackground = true, Name = "PlatformStub" }.Start();
            return s;
        }

        public void Stop() { try { listener.Stop(); } catch { } }

        Server(string seedPath)
        {
            seed = JObject.Parse(File.ReadAllText(seedPath));
            photos = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(seedPath)), "photos");
            foreach (JObject d in seed["dishes"]) dishes[(long)d["id"]] = d;
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(ctx); });
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path.StartsWith("/photos/"))
                {
                    string file = Path.Combine(photos, Path.GetFileName(path));
                    if (File.Exists(file)) { Reply(ctx, "image/png", File.ReadAllBytes(file)); return; }
                    ctx.Response.StatusCode = 404; ctx.Response.Close(); return;
                }
                string text;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                JObject body = text.TrimStart().StartsWith("{") ? JObject.Parse(text) : Form(text);
                foreach (string k in ctx.Request.QueryString.AllKeys) if (k != null) body[k] = ctx.Request.QueryString[k];
                JObject answer;
                lock (gate) answer = Answer(path, body, ctx.Request.Headers["token"], ctx.Request.Url.GetLeftPart(UriPartial.Authority));
                Reply(ctx, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer.ToString(Newtonsoft.Json.Formatting.None)));
            }
            catch (Exception ex)
            {
                try { Reply(ctx, "application/json", Encoding.UTF8.GetBytes(new JObject { ["code"] = 0, ["msg"] = ex.Message }.ToString())); } catch { }
            }
        }

        static void Reply(HttpListenerContext ctx, string type, byte[] data)
        {
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        static JObject Form(string text)
        {
            var o = new JObject();
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string k = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                o[k] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return o;
        }

        static JObject Ok(JToken data) { return new JObject { ["code"] = 1, ["msg"] = "", ["data"] = data }; }

        JObject Answer(string path, JObject b, string token, string site)
        {
            if (path == "/stub/customer") return Customer(b);
            const string cat = "/api/catering/v1";
            if (path == cat + "/auth/login") return Login(b);
            JObject user;
            if (string.IsNullOrEmpty(token) || !tokens.TryGetValue(token, out user)) return new JObject { ["code"] = 2, ["msg"] = "" };
            places = (int)Regional(b)["decimal_places"];
            try
            {
                if (path.StartsWith(cat)) return Catering(path.Substring(cat.Length), b, site);
                return Retail(path.Substring("/api".Length).ToLowerInvariant(), b);
            }
            catch (Refused r) { return new JObject { ["code"] = 0, ["msg"] = r.Message }; }
        }

        // ---------------------------------------------------------------- sign in

        JObject Login(JObject b)
        {
            JObject user = seed["users"].Cast<JObject>().FirstOrDefault(u => (string)u["username"] == Str(b, "username"));
            if (user == null || (string)user["password"] != Str(b, "password"))
                return new JObject { ["code"] = 0, ["msg"] = "Wrong account or password" };
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = user;
            var shops = new JArray(seed["shops"].Cast<JObject>().Where(s => user["shops"].Any(id => (long)id == (long)s["id"]))
                .Select(s => { var c = (JObject)s.DeepClone(); c.Remove("regional"); return c; }));
            return Ok(new JObject
            {
                ["userinfo"] = new JObject
                {
                    ["user_id"] = user["user_id"], ["token"] = token, ["nickname"] = user["nickname"],
                    ["username"] = user["username"], ["role"] = user["role"], ["regional"] = seed["regional"]
                },
                ["shops"] = shops
            });
        }

        // ---------------------------------------------------------------- catering

        // The shop's currency settings; a call names its shop by id, or by uid for the retail calls.
        JToken Regional(JObject b)
        {
            JObject shop = seed["shops"].Cast<JObject>().FirstOrDefault(s => Str(s, "id") == Str(b, "shop_id") || Str(s, "shopuid") == Str(b, "shop_id"));
            return (shop != null ? shop["regional"] : null) ?? seed["regional"];
        }

        JObject Catering(string p, JObject b, string site)
        {
            switch (p)
            {
                case "/shop/regional-settings":
                    return Ok(Regional(b));
                case "/shop/operation-mode": return Ok(new JObject { ["tip_enabled"] = seed["tip_enabled"] });
                case "/shop/void-reasons": return Ok(new JObject { ["reasons"] = seed["void_reasons"] });
                case "/reserve/listnone": return Ok(new JArray(seed["labels"].Select(l => new JObject { ["name"] = l })));
                case "/table/zones/list": return Ok(seed["zones"]);
                case "/table/list":
                    return Ok(new JArray(seed["tables"].Cast<JObject>().Select(t =>
                    {
                        var c = (JObject)t.DeepClone();
                        c["seat_status"] = OpenOn((long)t["id"]) != null ? 2 : 1;
                        return c;
                    })));
                case "/table/floor-board": return Ok(Board());
                case "/table/floor-stats":
                    return Ok(new JObject { ["completed"] = sessions.Count(s => (string)s["status"] == "settled" && Day(s) == Today) });
                case "/session/open": return Ok(Open(b));
                case "/session/clear":
                    {
                        JObject s = Session(Long(b, "session_id")) ?? OpenOn(Long(b, "table_id"));
                        if (s == null || (string)s["status"] != "open") throw new Refused("The table has no open session");
                        foreach (JObject l in LinesOf(s)) if (!Paid(l)) { l["abnormal"] = "2"; l["line_status"] = 2; }
                        s["status"] = "cleared";
                        s["closed_at"] = Now();
                        return Ok(null);
                    }
                case "/session/change-table":
                    {
                        JObject s = OpenSession(Long(b, "session_id"));
                        long to = Long(b, "table_id");
                        if (Table(to) == null) throw new Refused("No such table");
                        if (OpenOn(to) != null) throw new Refused("That table is occupied");
                        s["table_id"] = to;
                        s["table_name"] = Table(to)["name"];
                        s["zone_name"] = ZoneOf(Table(to));
                        return Ok(null);
                    }
                case "/session/update-note":
                    {
                        JObject s = OpenSession(Long(b, "session_id"));
                        s["note"] = Str(b, "note");
                        s["note_tags"] = b["note_tags"] ?? new JArray();
                        return Ok(null);
                    }
                case "/food/categories": return Ok(seed["categories"]);
                case "/food/products":
                    return Ok(new JArray(dishes.Values.Where(d => d["temporary"] == null).Select(d => Product(d, site))));
                case "/order/temporaryDishes":
                    {
                        decimal price = Dec(b, "price");
                        if (Str(b, "name").Length == 0 || price <= 0) throw new Refused("Name and price are required");
                        long id = 900000 + nextId++;
                        var d = new JObject { ["id"] = id, ["cpname"] = Str(b, "name"), ["price"] = Money(price), ["temporary"] = true, ["online_type"] = 0 };
                        dishes[id] = d;
                        return Ok(new JArray(new JObject { ["id"] = id, ["product_id"] = id.ToString(), ["cpname"] = d["cpname"], ["price"] = d["price"] }));
                    }
                case "/order/add": return Ok(AddOrder(b));
                case "/order/list": return Ok(new JArray(LinesOf(OpenSession(Long(b, "session_id")))));
                case "/order/void": { JObject l = Line(b); l["abnormal"] = "2"; l["line_status"] = 2; l["void_reason"] = Str(b, "reason"); return Ok(null); }
                case "/order/gift": { JObject l = Line(b); l["abnormal"] = "1"; l["line_status"] = 1; l["gift_reason"] = Str(b, "reason"); return Ok(null); }
                case "/order/urgent": Line(b)["urgent"] = Long(b, "urgent") == 1 ? 1 : 0; return Ok(null);
                case "/order/fire-hold": Line(b)["delay_state"] = 2; return Ok(null);
                case "/order/fire-hold-all":
                    foreach (JObject l in LinesOf(OpenSession(Long(b, "session_id")))) if (!Paid(l)) l["delay_state"] = 2;
                    return Ok(null);
                case "/member/search":
                    {
                        string k = Str(b, "keyword").ToLowerInvariant();
                        if (k.Length == 0) return Ok(new JArray());
                        return Ok(new JArray(seed["members"].Cast<JObject>().Where(m => ((string)m["phone"]).Contains(k)
                            || ((string)m["card_no"]).ToLowerInvariant() == k || ((string)m["name"]).ToLowerInvariant().Contains(k))));
                    }
                case "/member/save-profile":
                    {
                        JObject s = OpenSession(Long(b, "session_id"));
                        JObject m = seed["members"].Cast<JObject>().FirstOrDefault(x => (long)x["id"] == Long(b, "member_id") || (string)x["phone"] == Str(b, "phone"));
                        if (m == null)
                        {
                            if (Str(b, "phone").Length == 0) throw new Refused("A phone number is required");
                            m = new JObject { ["id"] = 600 + nextId++, ["name"] = Str(b, "name"), ["phone"] = Str(b, "phone"), ["score"] = 0, ["balance"] = "0.00",
                                ["level_name"] = "", ["level_discount"] = 0, ["email"] = Str(b, "email"), ["birthday"] = Str(b, "birthday"),
                                ["card_no"] = Str(b, "card_no"), ["remark"] = Str(b, "remark"), ["preference_tags"] = b["preference_tags"] ?? new JArray() };
                            ((JArray)seed["members"]).Add(m);
                        }
                        s["member_id"] = m["id"];
                        return Ok(m);
                    }
                case "/checkout/preview": return Ok(Preview(OpenSession(Long(b, "session_id"))));
                case "/checkout/payment-methods":
                    return Ok(new JObject { ["methods"] = seed["payment_methods"], ["quick_discounts"] = seed["quick_discounts"], ["quick_amounts"] = seed["quick_amounts"] });
                case "/checkout/pay":
                    {
                        string key = Str(b, "client_key");
                        JObject before;
                        if (key.Length > 0 && seen.TryGetValue("pay:" + key, out before)) return before;
                        JObject answer = Ok(Pay(b));
                        if (key.Length > 0) seen["pay:" + key] = answer;
                        return answer;
                    }
                case "/session/list-completed":
                    {
                        string day = Str(b, "date_str").Length > 0 ? Str(b, "date_str") : Today;
                        return Ok(new JArray(sessions.Where(s => (string)s["status"] == "settled" && Day(s) == day).Select(s =>
                        {
                            JObject pay = (JObject)s["payment"];
                            return new JObject
                            {
                                ["session_id"] = s["session_id"], ["session_sn"] = s["session_sn"], ["order_sn"] = pay["order_sn"],
                                ["table_name"] = s["table_name"], ["zone_name"] = s["zone_name"], ["guest_count"] = s["guests"],
                                ["guest_name"] = s["guest_name"], ["opened_at"] = s["opened_at"], ["closed_at"] = s["closed_at"],
                                ["pay_amount"] = pay["pay_amount"], ["pay_type"] = pay["pay_type"], ["pay_type_name"] = pay["pay_type_name"], ["channel"] = "pos"
                            };
                        })));
                    }
                case "/session/completed-detail":
                    {
                        JObject s = Session(Long(b, "session_id"));
                        if (s == null || (string)s["status"] != "settled") throw new Refused("No such closed bill");
                        return Ok(new JObject
                        {
                            ["session_id"] = s["session_id"], ["session_sn"] = s["session_sn"], ["table_name"] = s["table_name"],
                            ["zone_name"] = s["zone_name"], ["guest_count"] = s["guests"], ["guest_name"] = s["guest_name"], ["note"] = s["note"],
                            ["opened_at"] = s["opened_at"], ["closed_at"] = s["closed_at"], ["member"] = MemberOf(s),
                            ["payment"] = s["payment"], ["lines"] = new JArray(LinesOf(s))
                        });
                    }
                case "/kitchen/productStatistics": return Ok(Stock(b));
                case "/kitchen/updateVendibility":
                    {
                        long v = Long(b, "vendibility");
                        if (v < 0) throw new Refused("Stock cannot be negative");
                        Dish(Long(b, "product_id"))["vendibility"] = v;
                        return Ok(null);
                    }
                case "/kitchen/updateSiteswitch":
                    Dish(Long(b, "product_id"))["siteswitch"] = Long(b, "siteswitch") == 2 ? 2 : 1;
                    return Ok(null);
            }
            throw new Refused("Unknown call " + p);
        }

        JObject Board()
        {
            var board = new JObject();
            foreach (JObject s in sessions.Where(x => (string)x["status"] == "open"))
            {
                List<JObject> ls = LinesOf(s);
                DateTime opened = DateTime.Parse((string)s["opened_at"], CultureInfo.InvariantCulture);
                board[((long)s["table_id"]).ToString(CultureInfo.InvariantCulture)] = new JObject
                {
                    ["table_id"] = s["table_id"], ["session_id"] = s["session_id"], ["session_sn"] = s["session_sn"],
                    ["guest_count"] = s["guests"], ["guest_name"] = s["guest_name"], ["note"] = s["note"], ["opened_at"] = s["opened_at"],
                    ["elapsed_minutes"] = (int)(DateTime.Now - opened).TotalMinutes,
                    ["total_amount"] = Money(SubTotal(s)),
                    ["order_line_count"] = ls.Count(l => !Void(l)),
                    ["unpaid_line_count"] = ls.Count(l => !Void(l) && !Gift(l) && !Paid(l)),
                    ["has_overdue_kitchen"] = ls.Any(l => !Void(l) && (long)l["delay_state"] == 2
                        && DateTime.Now - DateTime.Parse((string)l["ordered_at"], CultureInfo.InvariantCulture) > TimeSpan.FromMinutes(20)),
                    ["member"] = MemberOf(s)
                };
            }
            return board;
        }

        JObject Open(JObject b)
        {
            string key = Str(b, "idempotency_key");
            JObject before;
            if (key.Length > 0 && seen.TryGetValue("open:" + key, out before)) return before;
            JObject table = Table(Long(b, "table_id"));
            if (table == null) throw new Refused("No such table");
            if (OpenOn((long)table["id"]) != null) throw new Refused("Table " + table["name"] + " is occupied");
            long guests = Long(b, "guests");
            if (guests <= 0) throw new Refused("Guest count must be at least 1");
            long id = nextId++;
            string zone = ZoneOf(table);
            var s = new JObject
            {
                ["session_id"] = id, ["session_sn"] = "S" + DateTime.Now.ToString("yyMMdd") + id.ToString("0000"),
                ["table_id"] = table["id"], ["table_name"] = table["name"], ["zone_name"] = zone, ["guests"] = guests,
                ["guest_name"] = "", ["note"] = "", ["note_tags"] = new JArray(), ["opened_at"] = Now(), ["closed_at"] = "",
                ["status"] = "open", ["member_id"] = 0, ["paid"] = "0.00", ["tenders"] = new JArray()
            };
            sessions.Add(s);
            var answer = new JObject { ["session_id"] = id, ["session_sn"] = s["session_sn"], ["zone_name"] = zone };
            if (key.Length > 0) seen["open:" + key] = answer;
            return answer;
        }

        JToken AddOrder(JObject b)
        {
            string key = Str(b, "client_key");
            if (key.Length > 0 && seen.ContainsKey("order:" + key)) return null;
            JObject s = OpenSession(Long(b, "session_id"));
            JArray rows = JArray.Parse(Str(b, "orderjson"));
            if (rows.Count == 0) throw new Refused("Nothing to order");
            var made = new List<JObject>();
            var take = new Dictionary<long, long>();
            foreach (JObject row in rows)
            {
                JObject d = Dish(Long(row, "product_id") != 0 ? Long(row, "product_id") : Long(row, "id"));
                bool weighed = Long(d, "online_type") == 1 || Long(d, "online_type") == 2;
                long qty = Math.Max(1, Long(row, "value"));
                long grams = Long(row, "goods_weight");
                if (weighed && grams <= 0) throw new Refused((string)d["cpname"] + " needs a weight");

                // Priced from the catalogue, the way CartMath.Build prices a line.
                decimal basePrice = Dec(d, "price"), extra = 0;
                JObject spec = row["gaugejson"] as JObject;
                var names = new List<string>();
                if (spec != null)
                {
                    foreach (JObject o in spec["options"] ?? new JArray())
                    {
                        JObject g = (d["option_groups"] ?? new JArray()).Cast<JObject>().FirstOrDefault(x => (string)x["name"] == Str(o, "group"));
                        JToken opt = g == null ? null : g["options"].FirstOrDefault(x => (string)x["name"] == Str(o, "name"));
                        if (opt == null) throw new Refused((string)d["cpname"] + " has no option " + Str(o, "name"));
                        names.Add(Str(o, "name"));
                        if (weighed && (bool?)g["weigh_price"] == true) basePrice = Dec((JObject)opt, "price"); else extra += Dec((JObject)opt, "price");
                    }
                    foreach (JObject a in spec["addons"] ?? new JArray())
                    {
                        JToken add = (d["addons"] ?? new JArray()).FirstOrDefault(x => (string)x["name"] == Str(a, "name"));
                        if (add == null) throw new Refused((string)d["cpname"] + " has no add-on " + Str(a, "name"));
                        names.Add("+" + Str(a, "name"));
                        extra += Dec((JObject)add, "price");
                    }
                }
                string unit = Str(row, "weight_unit").Length > 0 ? Str(row, "weight_unit") : "kg";
                long id = (long)d["id"];
                if (d["temporary"] == null)
                {
                    if (Long(d, "siteswitch") == 2) throw new Refused((string)d["cpname"] + " is sold out");
                    long need = (take.ContainsKey(id) ? take[id] : 0) + (weighed ? grams : qty);
                    if (need > Long(d, "vendibility")) throw new Refused("Not enough stock for " + d["cpname"]);
                    take[id] = need;
                }
                made.Add(new JObject
                {
                    ["id"] = nextId++, ["session_id"] = s["session_id"], ["product_id"] = id, ["cpname"] = d["cpname"],
                    ["price"] = Money(weighed ? basePrice : basePrice + extra), ["quantity"] = weighed ? 1 : qty,
                    ["kitchen_status"] = 0, ["remarks"] = Str(row, "remarks"), ["remark_tags"] = row["nonejson"] ?? new JArray(),
                    ["ordered_at"] = Now(), ["make_started_at"] = "", ["make_ended_at"] = "", ["abnormal"] = "",
                    ["delay_state"] = Long(row, "delay_state") == 1 ? 1 : 2, ["line_status"] = 0,
                    ["pay_price"] = weighed ? Money(Round(basePrice * grams / GramsPer(unit)) + extra) : "",
                    ["chestatus"] = 1, ["urgent"] = Long(row, "urgent") == 1 ? 1 : 0, ["classification_id"] = d["flid"] ?? 0,
                    ["goods_weight"] = weighed ? grams.ToString() : "", ["weight_unit"] = weighed ? unit : "",
                    ["weight_qty"] = weighed ? Str(row, "weight_qty") : "", ["spec_summary"] = string.Join(" ", names)
                });
            }
            foreach (KeyValuePair<long, long> t in take) dishes[t.Key]["vendibility"] = Long(dishes[t.Key], "vendibility") - t.Value;
            lines.AddRange(made);
            if (key.Length > 0) seen["order:" + key] = null;
            return null;
        }

        static decimal GramsPer(string unit)
        {
            switch (unit)
            {
                case "g": return 1m;
                case "oz": return 28.349523125m;
                case "lb": return 453.59237m;
                case "jin": return 500m;
                case "liang": return 50m;
                case "catty": return 604.78982m;
                case "tael": return 37.799366256m;
                default: return 1000m;
            }
        }

        JObject Preview(JObject s)
        {
            List<JObject> ls = LinesOf(s);
            decimal sub = SubTotal(s);
            JObject member = MemberOf(s);
            decimal level = member == null ? 0 : Round(sub * Dec(member, "level_discount") / 100m);
            decimal net = Math.Max(0, sub - level);
            decimal service = Round(net * (decimal)seed["service_rate"] / 100m), tax = Round(net * (decimal)seed["tax_rate"] / 100m);
            decimal paid = Dec(s, "paid");
            return new JObject
            {
                ["sub_total"] = Money(sub), ["service_charge"] = Money(service), ["service_charge_rate"] = seed["service_rate"],
                ["tax_amount"] = Money(tax), ["tax_rate"] = seed["tax_rate"], ["tax_exempt_amount"] = "0.00",
                ["discount_amount"] = Money(level), ["tip"] = "0.00", ["paid_amount"] = Money(paid),
                ["pay_amount"] = Money(Math.Max(0, net + service + tax - paid)), ["member"] = member,
                ["marketing"] = new JObject { ["suggested_discount"] = Money(level), ["level_discount_amount"] = Money(level), ["member"] = member },
                ["lines"] = new JArray(ls)
            };
        }

        JObject Pay(JObject b)
        {
            JObject s = OpenSession(Long(b, "session_id"));
            string type = Str(b, "pay_type");
            JObject method = seed["payment_methods"].Cast<JObject>().FirstOrDefault(m => (string)m["pay_type"] == type);
            if (method == null) throw new Refused("Unknown payment method " + type);
            decimal sub = SubTotal(s);
            decimal paid = Dec(s, "paid");
            decimal due = Math.Max(0, sub - Dec(b, "discount_amount") + Dec(b, "service_charge") + Dec(b, "tax_amount")
                + Dec(b, "tip") - Dec(b, "round_waiver") - paid);
            decimal received = Dec(b, "received_money");
            decimal take = Math.Min(received > 0 ? received : due, due);
            decimal change = 0;

            if (type == "wechat" || type == "alipay")
            {
                string no = Str(b, "out_trade_no");
                if (no.Length == 0)
                {
                    if (Str(b, "auth_code").Length < 10) throw new Refused("Scan the customer's pay code");
                    no = type.ToUpperInvariant() + DateTime.Now.ToString("yyMMddHHmmss") + nextId++;
                    trades[no] = new JObject { ["out_trade_no"] = no, ["order_sn"] = "P" + no, ["session_id"] = s["session_id"],
                        ["pay_type"] = type, ["amount"] = Money(take), ["state"] = "USERPAYING", ["booked"] = false };
                    Console.WriteLine("Trade " + no + " waits for the customer: POST /stub/customer?out_trade_no=" + no + "&action=pay|decline");
                    return new JObject { ["paying"] = true, ["out_trade_no"] = no, ["order_sn"] = "P" + no };
                }
                JObject trade;
                if (!trades.TryGetValue(no, out trade) || (string)trade["pay_type"] != type) throw new Refused("No such trade " + no);
                if ((string)trade["state"] != "SUCCESS") throw new Refused("The customer has not paid trade " + no);
                if ((bool)trade["booked"]) throw new Refused("Trade " + no + " is already booked");
                trade["booked"] = true;
                take = Math.Min(Dec(trade, "amount"), due);
            }
            else if (type == "member")
            {
                JObject m = seed["members"].Cast<JObject>().FirstOrDefault(x => (string)x["phone"] == Str(b, "member_phone"));
                if (m == null) throw new Refused("No member with that phone");
                if (Dec(m, "balance") < take) throw new Refused("Balance " + m["balance"] + " is less than " + Money(take));
                m["balance"] = Money(Dec(m, "balance") - take);
            }
            else if (type == "cash" || (bool?)method["is_custom"] == true)
                change = Math.Max(0, received - take);

            paid += take;
            s["paid"] = Money(paid);
            ((JArray)s["tenders"]).Add(new JObject { ["pay_type"] = type, ["pay_type_name"] = method["name"], ["amount"] = Money(take),
                ["face"] = Money(take + change), ["change"] = Money(change) });
            decimal remain = due - take;
            if (remain > 0.005m) return new JObject { ["paid_amount"] = Money(paid), ["remain_amount"] = Money(remain) };

            // Settled: the bill closes, its lines are paid and the table is free.
            var tenders = (JArray)s["tenders"];
            string orderSn = "R" + DateTime.Now.ToString("yyMMdd") + ((long)s["session_id"]).ToString("00000");
            s["status"] = "settled";
            s["closed_at"] = Now();
            foreach (JObject l in LinesOf(s)) if (!Void(l)) l["chestatus"] = 2;
            s["payment"] = new JObject
            {
                ["order_sn"] = orderSn, ["pay_type"] = tenders.Count == 1 ? tenders[0]["pay_type"] : "mixed",
                ["pay_type_name"] = string.Join(" + ", tenders.Select(t => (string)t["pay_type_name"])),
                ["sub_total"] = Money(sub), ["discount_amount"] = Money(Dec(b, "discount_amount")), ["service_charge"] = Money(Dec(b, "service_charge")),
                ["tax_amount"] = Money(Dec(b, "tax_amount")), ["tip"] = Money(Dec(b, "tip")), ["pay_amount"] = Money(paid),
                ["received_money"] = Money(tenders.Sum(t => Dec((JObject)t, "face"))), ["change_money"] = Money(tenders.Sum(t => Dec((JObject)t, "change"))),
                ["paid_at"] = s["closed_at"], ["tenders"] = tenders
            };
            return new JObject { ["order_id"] = s["session_id"], ["order_sn"] = orderSn, ["paid_amount"] = Money(paid), ["remain_amount"] = "0.00",
                ["settled"] = true, ["tenders"] = tenders };
        }

        JObject Stock(JObject b)
        {
            int page = (int)Math.Max(1, Long(b, "page")), strip = (int)Math.Max(1, Long(b, "strip"));
            long cat = Long(b, "category_id");
            string st = Str(b, "status_filter");
            List<JObject> all = dishes.Values.Where(d => d["temporary"] == null && (cat == 0 || Long(d, "flid") == cat)
                && (st == "" || (st == "sold_out") == (Long(d, "siteswitch") == 2))).ToList();
            int pages = Math.Max(1, (all.Count + strip - 1) / strip);
            return new JObject
            {
                ["data"] = new JArray(all.Skip((page - 1) * strip).Take(strip).Select(d => new JObject
                {
                    ["id"] = d["id"], ["product_id"] = d["id"].ToString(), ["cpname"] = d["cpname"], ["price"] = d["price"],
                    ["vendibility"] = d["vendibility"], ["siteswitch"] = Long(d, "siteswitch") == 2 ? 2 : 1, ["image"] = "",
                    ["category_id"] = d["flid"], ["online_type"] = d["online_type"], ["unit"] = d["unit"]
                })),
                ["pagination"] = new JObject { ["page"] = page, ["totalpage"] = pages, ["total"] = all.Count }
            };
        }

        JObject Product(JObject d, string site)
        {
            var p = (JObject)d.DeepClone();
            p.Remove("photo");
            p["product_id"] = d["id"].ToString();
            p["thumbnail"] = d["photo"] != null ? site + "/photos/" + d["photo"] : "";
            if (Long(d, "siteswitch") == 2) p["vendibility"] = 0;
            return p;
        }

        // ---------------------------------------------------------------- scan to pay

        JObject Retail(string p, JObject b)
        {
            JObject trade;
            trades.TryGetValue(Str(b, "out_trade_no"), out trade);
            string state = trade == null ? "" : (string)trade["state"];
            switch (p)
            {
                case "/supermarket/fwsgetorderinformation":
                    if (trade == null) return new JObject { ["code"] = 0, ["msg"] = "No such trade" };
                    return new JObject
                    {
                        ["code"] = new JObject { ["trade_state"] = state, ["transaction_id"] = state == "SUCCESS" ? "4200" + trade["out_trade_no"] : "",
                            ["trade_state_desc"] = state == "SUCCESS" ? "Paid" : state == "USERPAYING" ? "Waiting for the customer" : "Closed" }.ToString(),
                        ["msg"] = ""
                    };
                case "/supermarket/queryorder":
                    if (state == "SUCCESS") return new JObject { ["code"] = 1, ["trade_no"] = "2088" + trade["out_trade_no"], ["order_sn"] = trade["order_sn"] };
                    return new JObject { ["code"] = 0, ["msg"] = state == "USERPAYING" ? "USERPAYING" : "Trade closed" };
                case "/supermarket/revokeorder":
                case "/supermarket/fwscancelanorder":
                    if (trade != null && state != "SUCCESS") trade["state"] = "CLOSED";
                    return new JObject { ["code"] = 1, ["msg"] = "" };
            }
            return new JObject { ["code"] = 0, ["msg"] = "Unknown call " + p };
        }

        // The customer's phone: pays or declines a pending trade.
        JObject Customer(JObject b)
        {
            JObject trade;
            if (!trades.TryGetValue(Str(b, "out_trade_no"), out trade) || (string)trade["state"] != "USERPAYING")
                return new JObject { ["code"] = 0, ["msg"] = "No pending trade " + Str(b, "out_trade_no") };
            trade["state"] = Str(b, "action") == "pay" ? "SUCCESS" : "CLOSED";
            return Ok(trade);
        }

        // ---------------------------------------------------------------- lookups

        JObject Table(long id) { return seed["tables"].Cast<JObject>().FirstOrDefault(t => (long)t["id"] == id); }
        JObject Session(long id) { return sessions.FirstOrDefault(s => (long)s["session_id"] == id); }
        JObject OpenOn(long tableId) { return sessions.FirstOrDefault(s => (long)s["table_id"] == tableId && (string)s["status"] == "open"); }
        List<JObject> LinesOf(JObject s) { return lines.Where(l => (long)l["session_id"] == (long)s["session_id"]).ToList(); }
        string ZoneOf(JObject table) { return (string)seed["zones"].First(z => (long)z["id"] == (long)table["zone_id"])["name"]; }

        // What the lines come to: void and comped lines cost nothing.
        decimal SubTotal(JObject s) { return LinesOf(s).Where(l => !Void(l) && !Gift(l)).Sum(Amount); }

        JObject OpenSession(long id)
        {
            JObject s = Session(id);
            if (s == null || (string)s["status"] != "open") throw new Refused("This table's session is closed");
            return s;
        }

        JObject Dish(long id)
        {
            JObject d;
            if (!dishes.TryGetValue(id, out d)) throw new Refused("No such dish " + id);
            return d;
        }

        JObject Line(JObject b)
        {
            JObject l = lines.FirstOrDefault(x => (long)x["id"] == Long(b, "id"));
            if (l == null) throw new Refused("No such line");
            if (Paid(l)) throw new Refused((string)l["cpname"] + " is already paid");
            if (Void(l)) throw new Refused((string)l["cpname"] + " is void");
            return l;
        }

        JObject MemberOf(JObject s)
        {
            long id = Long(s, "member_id");
            return id == 0 ? null : seed["members"].Cast<JObject>().FirstOrDefault(m => (long)m["id"] == id);
        }

        static bool Void(JObject l) { return (string)l["abnormal"] == "2"; }
        static bool Gift(JObject l) { return (string)l["abnormal"] == "1"; }
        static bool Paid(JObject l) { return Long(l, "chestatus") == 2; }
        static decimal Amount(JObject l) { return Str(l, "pay_price").Length > 0 ? Dec(l, "pay_price") : Dec(l, "price") * Long(l, "quantity"); }

        static string Today { get { return DateTime.Now.ToString("yyyy-MM-dd"); } }
        static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
        static string Day(JObject s) { string c = (string)s["closed_at"] ?? ""; return c.Length >= 10 ? c.Substring(0, 10) : ""; }

        static string Str(JObject o, string k) { JToken v = o[k]; return v == null || v.Type == JTokenType.Null ? "" : v.ToString().Trim(); }
        static long Long(JObject o, string k) { decimal d; return decimal.TryParse(Str(o, k), NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? (long)d : 0; }
        static decimal Dec(JObject o, string k) { decimal d; return decimal.TryParse(Str(o, k), NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0; }
        decimal Round(decimal v) { return Math.Round(v, places, MidpointRounding.AwayFromZero); }
        string Money(decimal v) { return Round(v).ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
