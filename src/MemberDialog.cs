/*
 * Lets staff look up a member by phone, card number or name and returns the chosen one. Each
 * keystroke restarts a 350 ms timer, and when it fires Search runs a background query, but only
 * for keys of at least 3 characters. Results fill the row list, and each row carries its Member in
 * Tag. Activating a row, or pressing the attach button or Enter, stores that member in Picked and
 * closes with OK. The shared seq counter lets late replies from older queries be dropped.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    internal sealed class MemberDialog : PosDialog
    {
        /// <summary>
        /// Set only in Commit, right before DialogResult becomes OK, so it stays null when the
        /// dialog is cancelled.
        /// </summary>
        public Member Picked;

        private readonly InputBox search;
        private readonly RowList list = new RowList();
        private readonly Timer debounce = new Timer();
        /// <summary>
        /// Each Search call increments this, and a reply is applied only if its captured number
        /// still matches.
        /// </summary>
        private int seq;

        public MemberDialog()
            : base(Lang.L("会员", "會員", "Member"), 560, 620)
        {
            search = Ui.Input(Lang.L("手机号、卡号或姓名", "手機號、卡號或姓名", "Phone, card number or name"), "member", 13);
            search.Dock = DockStyle.Top;
            search.Height = 52;
            // Restarting on each keystroke means a query starts only after 350 ms without typing,
            // so typing three digits quickly sends one query, not three.
            search.Box.TextChanged += (a, b) => { debounce.Stop(); debounce.Start(); };
            search.Box.KeyDown += (s, e) =>
            {
                // Arrow keys move the list selection while focus stays in the box, and Handled
                // stops the text box from also acting on them.
                if (e.KeyCode == Keys.Down) { list.MoveBy(1); e.Handled = true; }
                else if (e.KeyCode == Keys.Up) { list.MoveBy(-1); e.Handled = true; }
            };

            Panel gap = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Theme.Card };
            list.Dock = DockStyle.Fill;
            list.Empty = Lang.L("输入至少 3 位开始查找", "輸入至少 3 位開始搜尋", "Type at least 3 characters to search");
            list.Activated += () => Commit();
            // Docked controls added later are laid out first, so search sits at the top, then the
            // gap, and the list fills the rest.
            Body.Controls.Add(list);
            Body.Controls.Add(gap);
            Body.Controls.Add(search);

            debounce.Interval = 350;
            debounce.Tick += (a, b) => { debounce.Stop(); Search(); };
            // Stops a pending tick from starting a query after the dialog has closed.
            FormClosed += (a, b) => debounce.Stop();

            FlatButton attach = AddAction(Lang.L("挂到这桌", "掛到呢枱", "Attach to table"), Tone.Primary, () => Commit());
            AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
            AcceptButton = attach;
            Shown += (a, b) => search.Box.Focus();
        }

        private void Search()
        {
            string key = search.Text.Trim();
            // Incremented before the length check, so shortening the key below 3 also discards the
            // result of an earlier query still in flight.
            int my = ++seq;
            if (key.Length < 3)
            {
                list.Empty = Lang.L("输入至少 3 位开始查找", "輸入至少 3 位開始搜尋", "Type at least 3 characters to search");
                list.SetItems(new List<RowItem>());
                return;
            }
            list.Empty = Lang.L("查找中…", "搜尋中…", "Searching…");
            list.Invalidate();
            Bg.Run(this, () => Api.SearchMembers(key), found =>
            {
                if (my != seq) return; // 後一個輸入嘅查詢已經出咗啦
                List<RowItem> rows = new List<RowItem>();
                foreach (Member m in found)
                {
                    // Empty parts are skipped, so a member with no card but level "Gold" gets the
                    // masked phone, a separator, then "Gold".
                    string sub = m.MaskedPhone
                        + (m.CardNo.Length > 0 ? "  ·  " + m.CardNo : "")
                        + (m.Level.Length > 0 ? "  ·  " + m.Level : "");
                    rows.Add(new RowItem
                    {
                        Title = m.Name.Length > 0 ? m.Name : m.MaskedPhone,
                        Sub = sub,
                        Right = Money.Show(m.Balance),
                        RightSub = m.Score + Lang.L(" 积分", " 積分", " pts"),
                        Tag = m,
                    });
                }
                list.Empty = Lang.L("没有找到会员", "搵唔到會員", "No members found");
                list.SetItems(rows);
            }, ex =>
            {
                // Failures are checked for staleness the same way, then the message is shown in
                // place of rows.
                if (my != seq) return;
                list.Empty = ex.Message;
                list.SetItems(new List<RowItem>());
            });
        }

        private void Commit()
        {
            // With nothing selected the dialog stays open and Picked is unchanged.
            if (list.Selected == null) return;
            Picked = (Member)list.Selected.Tag;
            DialogResult = DialogResult.OK;
        }
    }
}
