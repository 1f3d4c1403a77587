/*
 * Contains a modal dialog that waits for a customer to confirm a scan payment, and a static reader
 * for a serial weighing scale. The dialog asks Api.QueryScan every two seconds for up to 30 tries.
 * Every exit other than a confirmed payment goes through Fail, which can revoke the trade in the
 * background before Finish closes the form. ScaleReader opens the configured port in Start and
 * runs a background loop that may poll the scale and splits incoming bytes into lines. Accept
 * parses the newest numeric line with ParseLine, publishes the reading in volatile statics and
 * raises Changed when weight or stability changes.
 */
namespace DalriBex.Catering
{
    using System;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Can only be closed through Finish, because FormClosing cancels every close until done is
    /// set. DialogResult is OK exactly when Confirmed holds a result.
    /// </summary>
    internal sealed class ScanWaitDialog : PosDialog
    {
        readonly PayMethod method;
        readonly Api.PayResult pending;
        readonly Label status;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// tries counts queries started; with a 2-second timer, 30 tries make up the 60-second
        /// window shown in the countdown.
        /// </summary>
        int tries;
        /// <summary>
        /// querying stops a tick from starting a second query while one is pending; once done is
        /// set, later callbacks and actions do nothing.
        /// </summary>
        bool querying;
        bool done;
        /// <summary>
        /// Set only from a Done result, with any empty trade numbers filled in from pending.
        /// </summary>
        public Api.PayResult Confirmed;
        /// <summary>
        /// Message from the failure, timeout or cancel that ended the dialog; it stays empty on
        /// success.
        /// </summary>
        public string Error = "";

        public ScanWaitDialog(PayMethod method, Api.PayResult pending)
            : base(Lang.L("等待顾客付款", "等待顧客付款", "Waiting for the customer"), 460, 300)
        {
            this.method = method;
            this.pending = pending;
            // With the close button hidden, the user leaves the dialog through Cancel and its
            // confirmation.
            CloseButton.Visible = false;

            Label tip = Ui.Label(Lang.L("请顾客在 ", "請顧客喺 ", "Ask the customer to confirm in ")
                + method.Label + Lang.L(" 里确认付款（可能需要输入密码）",
                    " 入面確認付款（可能要輸入密碼）", " (they may need to enter a PIN)."),
                11.5f, FontStyle.Regular, Theme.Ink2);
            tip.SetBounds(24, 8, 412, 56);
            tip.TextAlign = ContentAlignment.TopLeft;
            Body.Controls.Add(tip);

            status = Ui.Label("", 10.5f, FontStyle.Bold, Theme.Blue);
            status.SetBounds(24, 74, 412, 28);
            Body.Controls.Add(status);

            AddAction(Lang.L("取消收款", "取消收款", "Cancel payment"), Tone.Danger, delegate { Cancel(); });

            timer.Interval = 2000;
            timer.Tick += delegate { Query(); };
            // The countdown shows 60s at once; the first query waits for the first tick, two
            // seconds later.
            Shown += delegate { ShowCountdown(); timer.Start(); };
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (!done) e.Cancel = true; };
            FormClosed += delegate { timer.Stop(); };
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape is routed to Cancel, so it asks for confirmation and revokes the trade
            // instead of just closing.
            if (e.KeyCode == Keys.Escape) { e.Handled = true; Cancel(); return; }
            base.OnKeyDown(e);
        }

        void ShowCountdown()
        {
            // Remaining seconds are 60 minus two per try, floored at 0; after 5 tries it shows
            // 50s.
            status.Text = Lang.L("正在确认… ", "正在確認… ", "Checking… ")
                + Math.Max(0, 60 - tries * 2).ToString() + "s";
        }

        /// <summary>
        /// Any method code other than "alipay" is queried and revoked on the wechat channel.
        /// </summary>
        string Channel { get { return method.Code == "alipay" ? "alipay" : "wechat"; } }

        void Query()
        {
            if (querying || done) return;
            // Checked before incrementing, so the 31st tick, about 62 seconds after the dialog
            // appears, gives up and revokes.
            if (tries >= 30)
            {
                Fail(Lang.L("顾客没有在 60 秒内确认，已撤销这笔交易", "顧客未喺 60 秒內確認，已撤銷呢筆交易",
                    "No confirmation within 60 seconds. The payment was cancelled."), true);
                return;
            }
            tries++;
            ShowCountdown();
            querying = true;
            string ch = Channel;
            // A query that throws only shows its message; the timer keeps polling, and the try
            // still counts toward the limit.
            Bg.Run(this, delegate { return Api.QueryScan(ch, pending.OutTradeNo, pending.OrderSn); },
                delegate(Api.PayResult r)
                {
                    querying = false;
                    // The dialog may have ended while this query was in flight; a late result is
                    // then dropped.
                    if (done) return;
                    // States other than Done and Failed leave the dialog waiting for the next
                    // tick.
                    if (r.State == Api.PayState.Done)
                    {
                        // When the query result has empty trade numbers, the pending ones fill the
                        // gaps so the caller gets both.
                        if (r.OrderSn.Length == 0) r.OrderSn = pending.OrderSn;
                        if (r.OutTradeNo.Length == 0) r.OutTradeNo = pending.OutTradeNo;
                        Confirmed = r;
                        Finish();
                    }
                    else if (r.State == Api.PayState.Failed)
                    {
                        Fail(r.Message.Length > 0 ? r.Message
                            : Lang.L("付款失败", "付款失敗", "Payment failed"), true);
                    }
                },
                delegate(Exception ex) { querying = false; status.Text = ex.Message; });
        }

        void Cancel()
        {
            if (done) return;
            // Asks before giving up, because cancelling also revokes the trade with the payment
            // channel.
            if (!Ui.Confirm(this, Lang.L("撤销这笔付款码交易？", "撤銷呢筆付款碼交易？",
                "Cancel this scan payment?"), true)) return;
            Fail(Lang.L("已取消收款", "已取消收款", "Payment cancelled"), true);
        }

        void Fail(string message, bool revoke)
        {
            if (done) return;
            Error = message;
            timer.Stop();
            if (revoke)
            {
                string ch = Channel;
                string no = pending.OutTradeNo;
                // The revoke runs on the thread pool and is not awaited, so the dialog closes at
                // once; its outcome is not checked.
                ThreadPool.QueueUserWorkItem(delegate { Api.CancelScan(ch, no); });
            }
            Finish();
        }

        void Finish()
        {
            done = true;
            timer.Stop();
            DialogResult = Confirmed != null ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>在副线程读写串口，界面只读最近一次解析好的读数。</summary>
    internal static class ScaleReader
    {
        /// <summary>
        /// Matches one decimal reading with an optional sign and spaces, such as "+ 12.345"; whole
        /// numbers without a decimal point do not match.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Number =
            new System.Text.RegularExpressions.Regex(@"[-+]?\s*\d{1,5}\.\d{1,4}",
                System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// ParseLine tests unstable markers before stable ones, so a line that has both counts as
        /// unstable.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Unstable =
            new System.Text.RegularExpressions.Regex(@"\bUS\b|UNST|MOTION|不稳定",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        static readonly System.Text.RegularExpressions.Regex StableMark =
            new System.Text.RegularExpressions.Regex(@"\bST\b|STAB|稳定|^\s*S[\s,]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Grams means a digit followed by g. Lines that also mention kilograms stay in kilograms.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Grams =
            new System.Text.RegularExpressions.Regex(@"\d\s*g\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        static readonly System.Text.RegularExpressions.Regex Kilo =
            new System.Text.RegularExpressions.Regex(@"kg|千克|公斤",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Tare is a signed decimal after "tare" or a standalone T, with an optional colon or
        /// equals sign before it.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex TareMark =
            new System.Text.RegularExpressions.Regex(@"(?:tare|\bT)\s*[:=]?\s*(-?\d+\.\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        static System.IO.Ports.SerialPort port;
        static System.Threading.Thread thread;
        /// <summary>
        /// Each Start and each Stop increments generation, so a loop whose captured gen no longer
        /// matches exits after its current read.
        /// </summary>
        static volatile bool run;
        static int generation;
        public static event Action Changed;

        /// <summary>最近一帧解析出来的读数。空串 = 尚未收到或已丢失。</summary>
        public static volatile string Weight = "";
        public static volatile string Tare = "";
        public static volatile string LastLine = "";
        public static volatile string Status = "未连接";
        public static volatile bool Stable;
        /// <summary>
        /// Written with Interlocked so Fresh reads the 64-bit tick value whole.
        /// </summary>
        public static long LastFrameTicks;

        public static bool Connected { get { return run && port != null; } }
        public static bool Fresh
        {
            // A reading counts as fresh only when a frame arrived within the last 1.5 seconds.
            get { return Weight.Length > 0
                && DateTime.UtcNow.Ticks - Interlocked.Read(ref LastFrameTicks) < 1500 * TimeSpan.TicksPerMillisecond; }
        }

        public static void Start()
        {
            // Stop first retires any previous loop and closes its port before the new port opens.
            Stop();
            string name = NormalizePort(AppState.Device.ScalePort);
            Weight = ""; Stable = false; lastNotified = "";
            lastValue = -1;
            if (name.Length == 0)
            {
                Status = "未选择串口";
                Notify();
                return;
            }
            try
            {
                int baud = AppState.Device.ScaleBaud <= 0 ? 9600 : AppState.Device.ScaleBaud;
                System.IO.Ports.SerialPort p = new System.IO.Ports.SerialPort(name, baud,
                    System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                p.Handshake = System.IO.Ports.Handshake.None;
                p.DtrEnable = true;
                p.RtsEnable = true;
                // The short read timeout makes the loop wake up often to send polls and notice
                // Stop.
                p.ReadTimeout = 60;
                p.WriteTimeout = 200;
                p.ReadBufferSize = 4096;
                p.Encoding = System.Text.Encoding.ASCII;
                p.Open();
                // Bytes received before the open are discarded so the first frame is current.
                try { p.DiscardInBuffer(); } catch { }
                port = p;
                run = true;
                Status = name;
                int gen = Interlocked.Increment(ref generation);
                thread = new System.Threading.Thread(delegate() { Loop(p, gen); });
                thread.IsBackground = true;
                thread.Priority = System.Threading.ThreadPriority.AboveNormal;
                thread.Name = "ScaleReader";
                thread.Start();
            }
            catch (Exception ex)
            {
                Status = "打开失败";
                AppState.Log("scale " + ex.Message);
                Notify();
            }
        }

        public static void Stop()
        {
            run = false;
            // Incrementing generation ends the old loop even if a new Start sets run back to true
            // before that loop checks it.
            Interlocked.Increment(ref generation);
            System.IO.Ports.SerialPort p = port;
            port = null;
            // Closing the port makes a blocked Read throw; the stale loop then sets no status and
            // exits once it sees the port is closed.
            try { if (p != null) p.Close(); } catch { }
        }

        public static string NormalizePort(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = raw.Trim();
            if (s.EndsWith(":")) s = s.Substring(0, s.Length - 1);
            // For example, " \\.\com3: " becomes "COM3": trimmed, trailing colon removed, device
            // prefix stripped, then upper-cased.
            if (s.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase)) s = s.Substring(4);
            return s.ToUpperInvariant();
        }

        static byte[] PollBytes()
        {
            string p = (AppState.Device.ScalePoll ?? "").Trim().ToUpperInvariant();
            // Empty or NONE disables polling. ENQ sends that single byte, and any other text is
            // sent followed by CR LF, so "p" sends "P\r\n".
            if (p.Length == 0 || p == "NONE") return null;
            if (p == "ENQ") return new byte[] { 0x05 };
            return System.Text.Encoding.ASCII.GetBytes(p + "\r\n");
        }

        static bool IsDelimiter(char c)
        {
            // Carriage return, line feed, the control bytes 0x02 and 0x03, and '=' each end a
            // frame.
            return c == '\r' || c == '\n' || c == 0x02 || c == 0x03 || c == '=';
        }

        static void Loop(System.IO.Ports.SerialPort p, int gen)
        {
            byte[] buffer = new byte[512];
            System.Text.StringBuilder line = new System.Text.StringBuilder(64);
            byte[] poll = PollBytes();
            // nextPoll holds the time of the last poll. Starting at 0 sends the first poll
            // immediately, and after that at most one goes out every 120 ms.
            long nextPoll = 0;
            while (run && gen == generation)
            {
                if (poll != null)
                {
                    long now = DateTime.UtcNow.Ticks;
                    if (now - nextPoll > 120 * TimeSpan.TicksPerMillisecond)
                    {
                        nextPoll = now;
                        try { p.Write(poll, 0, poll.Length); } catch { }
                    }
                }
                int n;
                try { n = p.Read(buffer, 0, buffer.Length); }
                catch (TimeoutException) { continue; }
                catch (Exception ex)
                {
                    // A loop already retired by Stop or a newer Start does not overwrite the
                    // status.
                    if (run && gen == generation)
                    {
                        Status = "读取失败";
                        AppState.Log("scale read " + ex.Message);
                        Notify();
                    }
                    System.Threading.Thread.Sleep(200);
                    // The loop ends once the port is closed; otherwise it retries after a 200 ms
                    // pause.
                    if (!p.IsOpen) break;
                    continue;
                }
                // Only the newest complete numeric line in this read is accepted; earlier frames
                // in the same chunk are dropped.
                string last = null;
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buffer[i];
                    if (c == 0) continue;
                    if (IsDelimiter(c))
                    {
                        if (line.Length > 0)
                        {
                            string s = line.ToString();
                            // Lines without a decimal number are discarded.
                            if (Number.IsMatch(s)) last = s;
                            line.Length = 0;
                        }
                        continue;
                    }
                    line.Append(c);
                    if (line.Length > 96)
                    {
                        // 没见到结尾符：只截数字段，免得内存被噪声冲大。
                        string s = line.ToString();
                        System.Text.RegularExpressions.MatchCollection all = Number.Matches(s);
                        // With two or more numbers, last becomes the text from the second-last
                        // number up to the last one, and the buffer keeps the rest. For example,
                        // "...1.20 kg 1.25" yields "1.20 kg " and keeps "1.25". Otherwise only the
                        // last 32 characters remain.
                        if (all.Count >= 2)
                        {
                            System.Text.RegularExpressions.Match first = all[all.Count - 2],
                                second = all[all.Count - 1];
                            last = s.Substring(first.Index, second.Index - first.Index);
                            line.Remove(0, second.Index);
                        }
                        else line.Remove(0, line.Length - 32);
                    }
                }
                if (last != null) Accept(last);
            }
        }

        static string lastNotified = "";
        static decimal lastValue = -1;
        static long sameSince;

        static void Accept(string line)
        {
            string weight, tare;
            bool? stable;
            if (!ParseLine(line, out weight, out tare, out stable)) return;
            decimal value = decimal.Parse(weight, System.Globalization.CultureInfo.InvariantCulture);
            long now = DateTime.UtcNow.Ticks;
            // 没带稳定标志的秤看不见那个 S/US 位，只能看数有没有连续几帧不变。
            if (value != lastValue) { lastValue = value; sameSince = now; }
            // Example: a scale without flags that keeps reading 1.250 is reported stable once 350
            // ms have passed since that value first appeared.
            bool ok = stable.HasValue ? stable.Value : now - sameSince >= 350 * TimeSpan.TicksPerMillisecond;
            Weight = weight;
            Tare = tare ?? "";
            Stable = ok;
            // Only the last 80 characters are kept for display.
            LastLine = line.Length > 80 ? line.Substring(line.Length - 80) : line;
            Interlocked.Exchange(ref LastFrameTicks, now);
            // A good frame puts the port name back as the status, replacing an earlier
            // read-failure text.
            if (Status != NormalizePort(AppState.Device.ScalePort))
                Status = NormalizePort(AppState.Device.ScalePort);
            // Notifies only when the formatted weight or the stability changes, not on every
            // identical frame.
            string key = weight + "|" + (ok ? "1" : "0");
            if (key != lastNotified)
            {
                lastNotified = key;
                Notify();
            }
        }

        static void Notify()
        {
            Action h = Changed;
            // Handler exceptions are swallowed so a subscriber cannot end the reader loop.
            if (h != null) try { h(); } catch { }
        }

        /// <summary>拆出读数。克统一换算成千克；认得 ST/US，不带标志的稳定状态留空。</summary>
        public static bool ParseLine(string line, out string weight, out string tare, out bool? stable)
        {
            weight = ""; tare = ""; stable = null;
            if (string.IsNullOrWhiteSpace(line)) return false;
            line = line.Trim();
            if (Unstable.IsMatch(line)) stable = false;
            else if (StableMark.IsMatch(line)) stable = true;
            System.Text.RegularExpressions.Match m = Number.Match(line);
            if (!m.Success) return false;
            decimal value;
            if (!decimal.TryParse(m.Value.Replace(" ", "").Replace("+", ""),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) return false;
            // The range check applies to the raw number before gram conversion, so 99999 g passes
            // and becomes 99.999 kg.
            if (value < -99 || value > 99999) return false;
            bool grams = Grams.IsMatch(line) && !Kilo.IsMatch(line);
            if (grams) value /= 1000m;
            // Example: "ST,GS,  250.0 g" gives stable true and weight "0.250". A bare "1.250"
            // gives stable null, which leaves stability to Accept's timing rule.
            weight = value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
            System.Text.RegularExpressions.Match tm = TareMark.Match(line);
            // Tare is copied as written and converted below only when the line is in grams.
            if (tm.Success) tare = tm.Groups[1].Value;
            if (tm.Success && grams)   // tare in kilograms too
                tare = (decimal.Parse(tare, System.Globalization.CultureInfo.InvariantCulture) / 1000m).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
    }
}
