/*
 * Wraps the HTTP calls the catering till makes to its back end. Typed methods build a request
 * body, send it through Post, PostRaw, PostForm or PostRetailForm, and turn the returned JSON into
 * model objects or AppState values. Every path ends in Send, which writes a POST carrying the
 * signed-in user's token header, and then Parse, which requires a JSON object. Post and PostForm
 * accept only code 1 and otherwise throw the ApiException that Fail builds, and a code of 2 from
 * PostRaw or PostForm raises SessionExpired. Login fills AppState.User, which the token header
 * depends on, while the injected shop_id comes from AppState.Shop. Pay, QueryScan and CancelScan
 * share trade numbers to carry a scan payment from its first request to settlement or
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalriBex.Catering
{
    /// <summary>
    /// Apart from the two quick lists and the event the class holds no state, and every method
    /// blocks the calling thread until a response arrives or its timeout passes.
    /// </summary>
    internal static class Api
    {
        /// <summary>
        /// Set only by PayMethods and null until that has run once; it holds percentages strictly
        /// between 0 and 100, in the order the server sent them.
        /// </summary>
        public static List<decimal> QuickDiscounts;
        /// <summary>
        /// Set only by PayMethods: positive amounts, with repeats dropped and at most eight kept.
        /// </summary>
        public static List<decimal> QuickAmounts;

        /// <summary>
        /// Raised on the calling thread by PostRaw and PostForm whenever a response carries code 2,
        /// before the caller sees the result or exception; PostRetailForm never raises it.
        /// </summary>
        public static event Action SessionExpired;

        public static string BaseUrl
        {
            get
            {
                // A missing or blank device setting falls back to the built-in address.
                string b = (AppState.Device.BaseUrl ?? "").Trim();
                if (b.Length == 0) b = "https://goadmin.example/";
                // The trailing slash is forced so that appending "api/..." always yields a
                // separate path segment, e.g. a setting ending in ".../shop" becomes ".../shop/".
                if (!b.EndsWith("/")) b += "/";
                return b;
            }
        }

        /// <summary>
        /// 0 when no shop is selected, which makes PostRaw and PostForm leave shop_id out entirely.
        /// </summary>
        private static long ShopId { get { return AppState.Shop == null ? 0 : AppState.Shop.Id; } }
        /// <summary>
        /// Retail endpoints are keyed by the uid; a shop with an empty uid sends its numeric id as
        /// invariant text, and with no shop selected an empty string is sent.
        /// </summary>
        private static string ShopUid { get { return AppState.Shop == null ? "" : (AppState.Shop.Uid.Length > 0 ? AppState.Shop.Uid : AppState.Shop.Id.ToString(CultureInfo.InvariantCulture)); } }

        // ---------------------------------------------------------------
        // The single call into the platform. POST {base}api/catering/v1{path}
        // with a JSON body. The base must carry its trailing slash so
        // {base}api/... stays clean.
        // ---------------------------------------------------------------
        public static JToken Post(string path, object body, int timeoutMs = 20000)
        {
            // Only code 1 counts as success; the data member is handed back as is and may be an
            // object, an array or null, which is why callers cast with as or wrap it in List.
            JObject root = PostRaw(path, body, timeoutMs);
            if (J.Int(root, "code") == 1) return root["data"];
            throw Fail(root);
        }

        public static JObject PostRaw(string path, object body, int timeoutMs = 20000)
        {
            // The anonymous object's property names, such as table_id, become the JSON keys
            // exactly as written.
            JObject b = body == null ? new JObject() : JObject.FromObject(body);
            // shop_id is injected only when a shop is selected and the caller did not set one, so
            // an explicit shop_id in the body wins.
            if (ShopId > 0 && b["shop_id"] == null) b["shop_id"] = ShopId;

            string url = BaseUrl + PLATFORM + path;
            string text = Send(url, JSON, b.ToString(Formatting.None), timeoutMs);
            JObject root = Parse(text);
            // code 2 = the token stopped being accepted; the login screen must come back
            if (J.Int(root, "code") == 2 && SessionExpired != null) SessionExpired();
            // Unlike Post, the root comes back whatever its code, so Pay can read the failure
            // payload itself.
            return root;
        }

        // Retail ("fws") endpoints are form-encoded and keyed by the shop uid.
        private static JObject PostRetailForm(string path, IDictionary<string, string> fields, int timeoutMs = 20000)
        {
            // Copying leaves the caller's dictionary untouched; shop_id is then overwritten
            // unconditionally with the uid, unlike PostForm, which keeps a caller's value.
            Dictionary<string, string> f = new Dictionary<string, string>(fields);
            f["shop_id"] = ShopUid;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in f)
            {
                if (sb.Length > 0) sb.Append('&');
                // Key and value are both escaped with EscapeDataString, so a space becomes %20
                // rather than +, and a null value is sent as an empty string.
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            // The URL is {base}api{path} without the catering prefix, and the root is returned
            // with no code check or SessionExpired; callers read code and msg themselves.
            return Parse(Send(BaseUrl + "api" + path, FORM, sb.ToString(), timeoutMs));
        }

        /// <summary>
        /// Builds the exception but does not throw it: the server's msg comes first, then a
        /// session-expired text for code 2 with no msg, then a generic failure text; Lang.L picks
        /// one of the three language variants.
        /// </summary>
        private static ApiException Fail(JObject root)
        {
            string msg = J.Str(root, "msg");
            if (J.Int(root, "code") == 2 && msg.Length == 0)
                msg = Lang.L("登录已过期，请重新登录", "登入已過期，請重新登入", "Session expired. Please sign in again.");
            return new ApiException(msg.Length > 0 ? msg : Lang.L("请求失败", "請求失敗", "Request failed"));
        }

        private const string PLATFORM = "api/catering/v1";
        private const string JSON = "application/json; charset=utf-8";
        private const string FORM = "application/x-www-form-urlencoded";

        private static string Send(string url, string contentType, string body, int timeoutMs)
        {
            // Cleared before each request so that a value left over from an earlier call cannot
            // make Explain report a certificate failure for this one.
            NetTrust.FailureKey = null;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            // Timeout bounds getting the request stream and the response, ReadWriteTimeout bounds
            // writing the body and reading the reply, and both get the same budget.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "AlreTia/1.0 (Windows)";
            // The header is sent only once Login has stored a non-empty token, so the login call
            // itself goes without it.
            if (AppState.User != null && AppState.User.Token.Length > 0)
                req.Headers["token"] = AppState.User.Token;

            // ContentLength must equal the UTF-8 byte count, not the character count, because
            // names with non-ASCII characters take several bytes each.
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            req.ContentLength = data.Length;
            try
            {
                using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                // An error status can still deliver a JSON body, and the caller needs
                // that body rather than a transport error.
                HttpWebResponse er = ex.Response as HttpWebResponse;
                // An error body that starts with { is returned as normal text so Parse and the
                // code checks handle it; any other body becomes "HTTP" plus the status number,
                // e.g. an HTML error page with status 502 becomes "HTTP 502".
                if (er != null)
                {
                    using (StreamReader sr = new StreamReader(er.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                    {
                        string text = sr.ReadToEnd();
                        if (text.TrimStart().StartsWith("{")) return text;
                    }
                    throw new ApiException("HTTP " + (int)er.StatusCode);
                }
                // No response at all means a transport failure, which Explain turns into a message
                // for the user.
                throw new ApiException(Explain(ex));
            }
        }

        private static JObject Parse(string text)
        {
            // Blank text and non-JSON text each throw an ApiException with a localised message; a
            // top-level JSON array also lands in the catch, because JObject.Parse accepts only an
            // object.
            if (string.IsNullOrWhiteSpace(text))
                throw new ApiException(Lang.L("服务器没有返回数据", "伺服器沒有返回數據", "Empty response from server"));
            try { return JObject.Parse(text); }
            catch { throw new ApiException(Lang.L("服务器返回的不是 JSON", "伺服器返回的不是 JSON", "Server did not return JSON")); }
        }

        private static string Explain(WebException ex)
        {
            // A certificate failure is reported first, whether NetTrust flagged it during this
            // request or the status says so; the clock is named because a wrong system time makes
            // valid certificates look expired or not yet valid.
            if (!string.IsNullOrEmpty(NetTrust.FailureKey) || ex.Status == WebExceptionStatus.TrustFailure)
                return Lang.L("服务器证书校验失败，请检查系统时间", "伺服器證書校驗失敗，請檢查系統時間",
                              "Server certificate check failed. Check the system clock.");
            if (ex.Status == WebExceptionStatus.SecureChannelFailure)
                return Lang.L("无法建立安全连接。Windows 7 需要安装 TLS 1.2 补丁 KB3140245",
                              "無法建立安全連線。Windows 7 需要安裝 TLS 1.2 補丁 KB3140245",
                              "Secure connection failed. Windows 7 needs the TLS 1.2 update KB3140245.");
            // Name resolution, connect, timeout, send and receive failures share one message; any
            // other status falls through to the framework's own text.
            if (ex.Status == WebExceptionStatus.NameResolutionFailure || ex.Status == WebExceptionStatus.ConnectFailure ||
                ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.SendFailure ||
                ex.Status == WebExceptionStatus.ReceiveFailure)
                return Lang.L("连不上服务器，请检查网络", "連不上伺服器，請檢查網絡", "Cannot reach the server. Check the network.");
            return ex.Message;
        }

        /// <summary>
        /// Any non-array data, null included, becomes an empty array, so list endpoints that return
        /// nothing give empty lists instead of exceptions.
        /// </summary>
        private static JArray List(JToken data) { return data as JArray ?? new JArray(); }

        // ---------------------------------------------------------------
        // Sign in
        // ---------------------------------------------------------------
        public static void Login(string username, string password)
        {
            // A failure code throws from Post here, before anything in AppState has changed.
            JToken data = Post("/auth/login", new { username = username, password = password });
            JObject u = J.Obj(data, "userinfo");
            if (u == null) throw new ApiException(Lang.L("登录返回为空", "登入返回為空", "Empty login response"));

            UserInfo user = new UserInfo
            {
                Id = J.Long(u, "user_id"),
                Token = J.Str(u, "token"),
                Nickname = J.Str(u, "nickname"),
                Username = J.Str(u, "username"),
                Role = J.Str(u, "role"),
            };
            // Some replies carry the user key as id instead of user_id.
            if (user.Id == 0) user.Id = J.Long(u, "id");
            // AppState is written only after the token check passes and the shop list is built, so
            // a failed login leaves the previous user and shops in place.
            if (user.Token.Length == 0) throw new ApiException(Lang.L("登录返回为空", "登入返回為空", "Empty login response"));

            List<ShopInfo> shops = new List<ShopInfo>();
            foreach (JToken item in J.Arr(data, "shops"))
            {
                ShopInfo s = ShopInfo.From(item);
                // Shops without a positive id are dropped.
                if (s.Id > 0) shops.Add(s);
            }

            AppState.User = user;
            AppState.Shops = shops;
            AppState.Regional = Regional.From(J.Obj(u, "regional"));
        }

        public static void LoadRegional()
        {
            // A failure is only logged, so the previous Regional value stays in effect.
            try { AppState.Regional = Regional.From(Post("/shop/regional-settings", null)); }
            catch (Exception ex) { AppState.Log("regional " + ex.Message); }
        }

        // ---------------------------------------------------------------
        // Zones, tables and the floor board
        // ---------------------------------------------------------------
        public static List<Zone> Zones()
        {
            List<Zone> zones = new List<Zone>();
            foreach (JToken item in List(Post("/table/zones/list", null)))
                zones.Add(new Zone { Id = J.Long(item, "id"), Name = J.Str(item, "name") });
            return zones;
        }

        public static List<TableInfo> Tables()
        {
            List<TableInfo> tables = new List<TableInfo>();
            foreach (JToken item in List(Post("/table/list", null)))
                tables.Add(TableInfo.From(item));
            return tables;
        }

        // table id -> board.
        public static Dictionary<long, TableBoard> Board()
        {
            Dictionary<long, TableBoard> map = new Dictionary<long, TableBoard>();
            // The board is an object keyed by table id text rather than an array; any other shape
            // yields an empty map.
            JObject data = Post("/table/floor-board", null) as JObject;
            if (data == null) return map;
            foreach (KeyValuePair<string, JToken> kv in data)
            {
                long id;
                // Keys that do not parse as a long are skipped, and the id is written into each
                // board because TableBoard.From only sees the value.
                if (!long.TryParse(kv.Key, out id)) continue;
                TableBoard b = TableBoard.From(kv.Value);
                b.TableId = id;
                map[id] = b;
            }
            return map;
        }

        public static int CompletedToday()
        {
            return J.Int(Post("/table/floor-stats", null), "completed");
        }

        // ---------------------------------------------------------------
        // Sessions
        // ---------------------------------------------------------------
        public static Visit OpenTable(TableInfo table, int guests, string zoneName)
        {
            // table_type is always 1 here, and the idempotency key is a fresh 32-hex-digit GUID on
            // every call.
            JToken data = Post("/session/open", new
            {
                table_id = table.Id,
                guests = guests,
                table_type = 1,
                idempotency_key = Guid.NewGuid().ToString("N")
            });
            // The reply may be an array of sessions or a single object; for a non-empty array the
            // first element is read, otherwise data itself is read.
            JToken d = data is JArray && ((JArray)data).Count > 0 ? ((JArray)data)[0] : data;
            Visit v = new Visit
            {
                SessionId = J.Long(d, "session_id"),
                SessionSn = J.Str(d, "session_sn"),
                TableId = table.Id,
                TableName = table.Name,
                ZoneName = J.Str(d, "zone_name", "tcname"),
                Guests = guests,
            };
            // reserve_id stands in when session_id is 0, the zone name passed in is used when the
            // reply names none, and a session id that is still 0 after that throws.
            if (v.SessionId == 0) v.SessionId = J.Long(d, "reserve_id");
            if (v.ZoneName.Length == 0) v.ZoneName = zoneName;
            if (v.SessionId == 0) throw new ApiException(Lang.L("开台失败", "開枱失敗", "Could not open the table"));
            return v;
        }

        public static void ClearTable(long tableId, long sessionId)
        {
            JObject body = new JObject();
            body["table_id"] = tableId;
            // session_id is sent only when positive, so a table can be cleared by its table id
            // alone.
            if (sessionId > 0) body["session_id"] = sessionId;
            Post("/session/clear", body);
        }

        public static void ChangeTable(long sessionId, long tableId)
        {
            Post("/session/change-table", new { session_id = sessionId, table_id = tableId });
        }

        // The tags travel as a JSON array in their own field.
        public static void UpdateNote(long sessionId, string note, List<string> tags)
        {
            // A null note or tag list is sent as an empty string or an empty array, never as JSON
            // null.
            Post("/session/update-note", new { session_id = sessionId, note = note ?? "", note_tags = tags ?? new List<string>() });
        }

        // ---------------------------------------------------------------
        // Ordering
        // ---------------------------------------------------------------
        public static List<Category> Categories()
        {
            List<Category> cats = new List<Category>();
            foreach (JToken item in List(Post("/food/categories", null)))
                cats.Add(new Category { Id = J.Long(item, "id"), Name = J.Str(item, "name", "flname"), Colour = J.Str(item, "colour") });
            return cats;
        }

        public static List<Dish> Dishes()
        {
            List<Dish> dishes = new List<Dish>();
            // The product list gets 30 seconds instead of the default 20.
            foreach (JToken item in List(Post("/food/products", null, 30000)))
                dishes.Add(Dish.From(item));
            return dishes;
        }

        // ---------------------------------------------------------------
        // Sales stock board
        // ---------------------------------------------------------------

        // Kitchen flag updates are form-encoded; only the thrown text is localised.
        private static JToken PostForm(string path, IDictionary<string, string> fields, int timeoutMs = 20000)
        {
            // The caller's dictionary is copied and null values become empty strings.
            Dictionary<string, string> p = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in fields) p[kv.Key] = kv.Value ?? "";
            // Unlike PostRetailForm, the numeric shop id is added only when a shop is selected and
            // the caller gave none, and the catering prefix stays in the URL.
            if (ShopId > 0 && !p.ContainsKey("shop_id")) p["shop_id"] = ShopId.ToString(CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in p)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
            }
            JObject root = Parse(Send(BaseUrl + PLATFORM + path, FORM, sb.ToString(), timeoutMs));
            // Same code handling as PostRaw followed by Post: SessionExpired on 2, the data member
            // on 1, an ApiException otherwise.
            if (J.Int(root, "code") == 2 && SessionExpired != null) SessionExpired();
            if (J.Int(root, "code") == 1) return root["data"];
            throw Fail(root);
        }

        public static ProductStatisticsPage ProductStatistics(int page, int pageSize, long categoryId, string statusFilter)
        {
            JObject body = new JObject();
            body["page"] = page;
            // The server calls the page size strip.
            body["strip"] = pageSize;
            if (categoryId > 0) body["category_id"] = categoryId;
            if (!string.IsNullOrEmpty(statusFilter)) body["status_filter"] = statusFilter;

            JObject data = Post("/kitchen/productStatistics", body) as JObject;
            ProductStatisticsPage result = new ProductStatisticsPage();
            // Data that is not an object gives an empty page with ProductStatisticsPage's
            // defaults.
            if (data == null) return result;

            foreach (JToken item in List(data["data"]))
                result.Rows.Add(ProductStockRow.From(item));

            JObject pg = data["pagination"] as JObject;
            if (pg != null)
            {
                // Pagination values are taken only when positive, so a missing or zero field keeps
                // the default.
                if (J.Int(pg, "page") > 0) result.Page = J.Int(pg, "page");
                if (J.Int(pg, "totalpage") > 0) result.TotalPage = J.Int(pg, "totalpage");
                if (J.Int(pg, "total") > 0) result.TotalCount = J.Int(pg, "total");
            }
            // At least one page is always reported. When no total came back and everything fits on
            // one page, the row count becomes the total, e.g. 7 rows and no total give TotalCount
            // 7; with several pages and no total it stays 0.
            if (result.TotalPage < 1) result.TotalPage = 1;
            if (result.TotalCount == 0 && result.Rows.Count > 0 && result.TotalPage == 1)
                result.TotalCount = result.Rows.Count;
            return result;
        }

        public static void UpdateProductVendibility(long productId, int vendibility)
        {
            Dictionary<string, string> f = new Dictionary<string, string>();
            f["product_id"] = productId.ToString(CultureInfo.InvariantCulture);
            f["vendibility"] = vendibility.ToString(CultureInfo.InvariantCulture);
            // Goes through PostForm, so the numeric shop_id is added; the returned data is ignored
            // and only a failure throws.
            PostForm("/kitchen/updateVendibility", f);
        }

        public static void UpdateProductSiteSwitch(long productId, int siteSwitch)
        {
            Dictionary<string, string> f = new Dictionary<string, string>();
            f["product_id"] = productId.ToString(CultureInfo.InvariantCulture);
            f["siteswitch"] = siteSwitch.ToString(CultureInfo.InvariantCulture);
            PostForm("/kitchen/updateSiteswitch", f);
        }

        public static List<string> RemarkLabels()
        {
            List<string> labels = new List<string>();
            foreach (JToken item in List(Post("/reserve/listnone", null)))
            {
                string n = J.Str(item, "name");
                // Labels with a blank name are skipped.
                if (n.Length > 0) labels.Add(n);
            }
            return labels;
        }

        public static List<string> VoidReasons()
        {
            List<string> list = new List<string>();
            foreach (JToken item in J.Arr(Post("/shop/void-reasons", null), "reasons"))
            {
                // Each reason is a plain string under data.reasons; it is trimmed and blanks are
                // dropped.
                string s = item.ToString().Trim();
                if (s.Length > 0) list.Add(s);
            }
            return list;
        }

        public static Dish TempDish(string name, decimal price, int qty)
        {
            // The name, price as Money.Text and quantity as value are sent with the same field
            // names an order row uses; an empty reply throws.
            JArray rows = List(Post("/order/temporaryDishes", new { name = name, price = Money.Text(price), value = qty }));
            if (rows.Count == 0) throw new ApiException(Lang.L("临时菜添加失败", "臨時菜添加失敗", "Could not add the open item"));
            JToken it = rows[0];
            Dish d = new Dish { Id = J.Long(it, "id"), ProductId = J.Str(it, "product_id"), Name = J.Str(it, "cpname", "name"), Price = J.Dec(it, "price"), Stock = 1 };
            // Request values fill gaps in the reply: the product id falls back to the numeric id,
            // the name to the one given, and a price of 0 or less to the price given, e.g. a reply
            // priced 0 for a 12.50 request keeps 12.50.
            if (d.ProductId.Length == 0) d.ProductId = d.Id.ToString(CultureInfo.InvariantCulture);
            if (d.Name.Length == 0) d.Name = name;
            if (d.Price <= 0) d.Price = price;
            return d;
        }

        public static List<OrderLine> OrderLines(long sessionId)
        {
            List<OrderLine> list = new List<OrderLine>();
            foreach (JToken item in List(Post("/order/list", new { session_id = sessionId })))
                list.Add(OrderLine.From(item));
            return list;
        }

        // orderjson is a string, and so is price.
        public static void AddOrder(Visit visit, List<CartItem> cart, bool hold, string clientKey)
        {
            JArray items = new JArray();
            decimal total = 0;
            foreach (CartItem c in cart)
            {
                // The header total sums each item's LineTotal, while every row carries
                // CatalogPrice and ExtraPrice as separate fields.
                total += c.LineTotal;
                long id;
                JObject row = new JObject
                {
                    ["id"] = long.TryParse(c.ProductId, out id) ? (JToken)id : JValue.CreateNull(),
                    ["product_id"] = c.ProductId,
                    ["cpname"] = c.Name,
                    ["name"] = c.Name,
                    ["price"] = Money.Text(c.CatalogPrice),
                    ["value"] = c.Qty,
                    ["remarks"] = c.Remarks ?? "",
                    ["nonejson"] = new JArray(c.Tags.ToArray()),
                    ["delay_state"] = hold ? 1 : 2,
                    ["urgent"] = 0,
                    ["extra_price"] = Money.Text(c.ExtraPrice)
                };
                // The spec and the weight fields are added only when present, so ordinary rows
                // carry no gaugejson or weight keys.
                if (c.Spec != null) row["gaugejson"] = c.Spec;
                if (c.Weighted)
                {
                    row["goods_weight"] = c.GoodsWeight;
                    row["weight_unit"] = c.WeightUnit;
                    row["weight_qty"] = c.WeightQty;
                }
                items.Add(row);
            }
            // orderjson is the item array serialised to one string, not a nested array; the call
            // waits up to 30 seconds, and skip_kitchen_print passes the device setting on.
            Post("/order/add", new
            {
                session_id = visit.SessionId,
                table_id = visit.TableId,
                orderjson = items.ToString(Formatting.None),
                price = Money.Text(total),
                note = visit.Note ?? "",
                note_tags = new JArray(),
                client_key = clientKey,
                skip_kitchen_print = AppState.Device.SkipServerKitchenPrint
            }, 30000);
        }

        // ---------------------------------------------------------------
        // Correcting a line
        // ---------------------------------------------------------------
        public static void VoidLine(long lineId, string reason)
        {
            // A null reason is sent as an empty string.
            Post("/order/void", new { id = lineId, reason = reason ?? "" });
        }

        public static void GiftLine(long lineId, string reason)
        {
            Post("/order/gift", new { id = lineId, reason = reason ?? "" });
        }

        public static void Urgent(long lineId, bool on)
        {
            // on maps to urgent 1 and off to 0.
            Post("/order/urgent", new { id = lineId, urgent = on ? 1 : 0 });
        }

        public static void FireHold(long lineId)
        {
            Post("/order/fire-hold", new { id = lineId });
        }

        public static void FireAllHold(long sessionId)
        {
            Post("/order/fire-hold-all", new { session_id = sessionId });
        }

        // ---------------------------------------------------------------
        // Member
        // ---------------------------------------------------------------
        public static List<Member> SearchMembers(string keyword)
        {
            List<Member> list = new List<Member>();
            foreach (JToken item in List(Post("/member/search", new { keyword = keyword })))
            {
                Member m = Member.From(item);
                // Entries for which Member.From returns null are dropped.
                if (m != null) list.Add(m);
            }
            return list;
        }

        public static Member BindMember(long sessionId, Member m)
        {
            JToken data = Post("/member/save-profile", new
            {
                session_id = sessionId,
                member_id = m.Id,
                phone = m.Phone,
                name = m.Name,
                email = m.Email,
                birthday = m.Birthday,
                card_no = m.CardNo,
                remark = m.Remark,
                preference_tags = new JArray(m.Tags.ToArray())
            });
            Member saved = Member.From(data);
            // When the reply cannot be read as a member, the member passed in is returned
            // unchanged.
            return saved ?? m;
        }

        // ---------------------------------------------------------------
        // Checkout
        // ---------------------------------------------------------------
        public static CheckoutPreview Preview(long sessionId)
        {
            return CheckoutPreview.From(Post("/checkout/preview", new { session_id = sessionId }));
        }

        // The tip field is offered only when the operation settings allow it.
        public static bool TipEnabled()
        {
            // Any failure, an unreachable server included, counts as enabled, and a missing flag
            // defaults to true as well.
            try { return J.Bool(Post("/shop/operation-mode", null), "tip_enabled", true); }
            catch { return true; }
        }

        // Methods that are not ready or not supported are left out.
        public static List<PayMethod> PayMethods()
        {
            JToken data = Post("/checkout/payment-methods", new { scene = "catering" });
            // data may be the method array itself or an object holding it under methods.
            JArray methods = data as JArray ?? J.Arr(data, "methods");
            List<decimal> quick = new List<decimal>();
            foreach (JToken n in J.Arr(data, "quick_discounts"))
            {
                decimal d = Money.Parse(n.ToString());
                // Discounts outside the open range 0 to 100 are dropped, e.g. 0, 100 and 150 are
                // skipped while 95 is kept.
                if (d > 0 && d < 100) quick.Add(d);
            }
            QuickDiscounts = quick;
            List<decimal> amounts = new List<decimal>();
            foreach (JToken n in J.Arr(data, "quick_amounts"))
            {
                decimal a = Money.Parse(n.ToString());
                // Zero, negative and repeated amounts are skipped, and from the ninth accepted
                // amount on nothing more is added.
                if (a > 0 && !amounts.Contains(a) && amounts.Count < 8) amounts.Add(a);
            }
            QuickAmounts = amounts;
            List<PayMethod> result = new List<PayMethod>();
            HashSet<string> seen = new HashSet<string>();
            foreach (JToken item in methods)
            {
                // A missing ready flag counts as ready.
                if (!J.Bool(item, "ready", true)) continue;
                PayMethod p = PayMethod.From(item);
                // A method is dropped when it has no code, has the method code wechat_jsapi, is
                // not supported, or repeats a code already kept; of duplicate codes the first
                // wins.
                if (p.Code.Length == 0 || p.MethodCode == "wechat_jsapi" || !p.Supported || !seen.Add(p.Code)) continue;
                result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Done means settled, Partial leaves an amount to pay, Paying means the outcome is still
        /// open, and Failed ends the attempt.
        /// </summary>
        public enum PayState { Done, Partial, Paying, Failed }

        public sealed class PayResult
        {
            public PayState State;
            public string Message = "";
            public decimal PaidAmount, RemainAmount, PayAmount;
            public string OrderSn = "", OutTradeNo = "", TransactionId = "";
            public List<Tender> Tenders = new List<Tender>();
        }

        public static PayResult Pay(long sessionId, string payType, decimal received,
                                    IDictionary<string, string> opts, string clientKey)
        {
            JObject b = new JObject();
            b["session_id"] = sessionId;
            b["pay_type"] = payType;
            // received_money goes as Money.Text, and site_base is the base address without its
            // trailing slash.
            b["received_money"] = Money.Text(received);
            b["site_base"] = BaseUrl.TrimEnd('/');
            b["return_path"] = "/pos/#/checkout";
            if (!string.IsNullOrEmpty(clientKey)) b["client_key"] = clientKey;
            // Option keys overwrite any field set above, session_id and pay_type included.
            if (opts != null)
                foreach (KeyValuePair<string, string> kv in opts) b[kv.Key] = kv.Value;

            // PostRaw is used so a non-1 code reaches ParsePay instead of throwing; the call
            // allows 60 seconds.
            return ParsePay(PostRaw("/checkout/pay", b, 60000));
        }
        private static PayResult ParsePay(JObject root)
        {
            PayResult r = new PayResult();
            JToken code = root["code"];
            string msg = J.Str(root, "msg");

            int iCode;
            // Success needs a code that parses as an integer and that J.Int reads as 1; a code
            // holding JSON text fails the parse and goes to the failure branch.
            if (code != null && int.TryParse(code.ToString(), out iCode) && J.Int(root, "code") == 1)
            {
                JObject d = root["data"] as JObject;
                // A success without a data object counts as settled.
                if (d == null) { r.State = PayState.Done; return r; }

                r.OrderSn = J.Str(d, "order_sn");
                r.OutTradeNo = J.Str(d, "out_trade_no");
                r.TransactionId = J.Str(d, "transaction_id");
                r.PayAmount = J.Dec(d, "pay_amount");
                r.Message = J.Str(d, "message");
                foreach (JToken t in J.Arr(d, "tenders")) r.Tenders.Add(Tender.From(t));

                // An explicit failed flag overrides every other signal, taking the top-level msg
                // when data has no message.
                if (J.Bool(d, "failed", false)) { r.State = PayState.Failed; if (r.Message.Length == 0) r.Message = msg; return r; }
                string remSt = J.Str(d, "remain_amount");
                string paidSt = J.Str(d, "paid_amount");
                r.PaidAmount = Money.Parse(paidSt);
                r.RemainAmount = Money.Parse(remSt);
                bool paying = J.Bool(d, "paying", false);
                bool paid = J.Bool(d, "paid", false);
                long oid = J.Long(d, "order_id");
                // Checks run in order: paying first; then a remainder above half a cent is Partial
                // only when an order id exists or paid_amount was sent; then settled, paid or an
                // order id means Done. E.g. remain 12.00 with paid 8.00 gives Partial, while
                // remain 0.004 falls through to the Done checks.
                if (paying) { r.State = PayState.Paying; return r; }
                if (remSt.Length > 0 && r.RemainAmount > 0.005m)
                {
                    if (oid > 0 || paidSt.Length > 0)
                    { r.State = PayState.Partial; return r; }
                }
                if (J.Bool(d, "settled", false) || paid || oid > 0) { r.State = PayState.Done; return r; }
                // With none of those signals, an out_trade_no means the scan is still open;
                // without one the payment counts as done.
                r.State = r.OutTradeNo.Length > 0 ? PayState.Paying : PayState.Done;
                return r;
            }

            // "inprocess" and "userpaying" both mean: keep polling - never as failures.
            string low = msg.ToLowerInvariant();
            // The words are matched anywhere in the lower-cased msg.
            bool stillPaying = low.Contains("inprocess") || low.Contains("userpaying");

            // A failed scan pay can carry the out_trade_no JSON *string* in its code field.
            r.OutTradeNo = J.Str(root, "out_trade_no");
            r.OrderSn = J.Str(root, "order_sn");
            // A string code holding JSON fills the trade numbers only where the top level left
            // them empty; plain text in the code fills order_sn if it is still empty.
            if (code != null && code.Type == JTokenType.String)
            {
                string cs = code.ToString().Trim();
                if (cs.StartsWith("{"))
                {
                    try
                    {
                        JObject cj = JObject.Parse(cs);
                        if (r.OutTradeNo.Length == 0) r.OutTradeNo = J.Str(cj, "out_trade_no");
                        if (r.OrderSn.Length == 0) r.OrderSn = J.Str(cj, "order_sn");
                    }
                    catch { /* non-JSON code text */ }
                }
                else if (r.OrderSn.Length == 0 && cs.Length > 0)
                    r.OrderSn = cs;
            }

            // A trade number plus either a still-paying message or a string code gives Paying with
            // the server's message; anything else is Failed, with a fallback text when msg is
            // empty.
            if (r.OutTradeNo.Length > 0 && (stillPaying || (code != null && code.Type == JTokenType.String)))
            {
                r.State = PayState.Paying;
                r.Message = msg;
                return r;
            }

            r.State = PayState.Failed;
            r.Message = msg.Length > 0 ? msg : Lang.L("支付失败", "支付失敗", "Payment failed");
            return r;
        }

        public static PayResult QueryScan(string channel, string outTradeNo, string orderSn)
        {
            // The trade number is sent under both spellings, and order_sn only when given.
            Dictionary<string, string> f = new Dictionary<string, string> { { "out_trade_no", outTradeNo }, { "outTradeNo", outTradeNo } };
            if (!string.IsNullOrEmpty(orderSn)) f["order_sn"] = orderSn;

            PayResult r = new PayResult { OutTradeNo = outTradeNo, OrderSn = orderSn };

            // The wechat channel asks an endpoint whose answer sits as JSON text in code; every
            // other channel uses queryOrder and reads its code and msg.
            if (channel == "wechat")
            {
                // trade_state decides: SUCCESS = settled, USERPAYING = still at the consumer's phone.
                JObject root = PostRetailForm("/Supermarket/fwsgetOrderInformation", f);
                JToken c = root["code"];
                JObject inner = null;
                if (c != null && c.Type == JTokenType.String)
                {
                    try { inner = JObject.Parse(c.ToString()); }
                    catch { /* non-JSON body text */ }
                }
                // A code that is not JSON text counts as Failed with the top-level msg.
                if (inner == null) { r.State = PayState.Failed; r.Message = J.Str(root, "msg"); return r; }
                string ts = J.Str(inner, "trade_state");
                r.TransactionId = J.Str(inner, "transaction_id");
                r.Message = J.Str(inner, "trade_state_desc");
                // Any other trade_state, an empty one included, is Failed.
                r.State = ts == "SUCCESS" ? PayState.Done : ts == "USERPAYING" ? PayState.Paying : PayState.Failed;
                return r;
            }

            JObject q = PostRetailForm("/supermarket/queryOrder", f);
            // Code 1 means settled; trade_no becomes the transaction id, and a returned order_sn
            // replaces the one passed in.
            if (J.Int(q, "code") == 1)
            {
                r.State = PayState.Done;
                r.TransactionId = J.Str(q, "trade_no");
                string osn = J.Str(q, "order_sn");
                if (osn.Length > 0) r.OrderSn = osn;
                return r;
            }
            string m = J.Str(q, "msg");
            string lm = m.ToLowerInvariant();
            // Uses the same still-paying words as ParsePay; any other message fails.
            r.State = lm.Contains("inprocess") || lm.Contains("userpaying") ? PayState.Paying : PayState.Failed;
            r.Message = m;
            return r;
        }

        public static void CancelScan(string channel, string outTradeNo)
        {
            Dictionary<string, string> f = new Dictionary<string, string> { { "out_trade_no", outTradeNo }, { "outTradeNo", outTradeNo } };
            // Errors are only logged, so cancelling never throws to the caller.
            try
            {
                // The alipay channel revokes; every other channel calls the cancel endpoint.
                if (channel == "alipay") PostRetailForm("/supermarket/revokeOrder", f);
                else PostRetailForm("/Supermarket/fwscancelanOrder", f);
            }
            catch (Exception ex) { AppState.Log("cancel scan " + ex.Message); }
        }

        // ---------------------------------------------------------------
        // Closed tabs
        // ---------------------------------------------------------------
        public static List<CompletedBill> Completed(string date)
        {
            List<CompletedBill> list = new List<CompletedBill>();
            // With no date the body is null, so PostRaw sends only shop_id; otherwise date_str
            // carries the text as given.
            object body = string.IsNullOrEmpty(date) ? null : (object)new { date_str = date };
            foreach (JToken item in List(Post("/session/list-completed", body)))
                list.Add(CompletedBill.From(item));
            return list;
        }

        public static BillDetail BillDetail(long sessionId)
        {
            // Fully qualified because inside this class the name BillDetail refers to this method,
            // not the type.
            return DalriBex.Catering.BillDetail.From(Post("/session/completed-detail", new { session_id = sessionId }));
        }
    }
}
