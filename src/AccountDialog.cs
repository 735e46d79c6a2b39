/*
 * A single dark dialog switches between three modes: log in, request a reset code, and set a new
 * password. Switch chooses which inputs are visible and lays them out, and it sets the titles, the
 * button captions and the status text. The OK button and the Enter key both go through
 * SubmitAsync. SubmitAsync calls Auth, then shows the result with Say, or calls Switch to move to
 * the next mode. Callers read LoggedIn, Done and Email after the dialog closes. Closing the form
 * cancels cts, so any pending request is abandoned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static AlmeRen.Gfx;

namespace AlmeRen
{
    public sealed class AccountDialog : DarkDialog
    {
        public enum Mode { Login, Forgot, Reset }

        readonly Auth auth;
        readonly string signupUrl;
        readonly Label title = new Label();
        readonly Label msg = new Label();
        readonly RoundInput email = new RoundInput();
        readonly RoundInput pw = new RoundInput();
        readonly RoundInput pw2 = new RoundInput();
        readonly RoundInput code = new RoundInput();
        readonly Dictionary<RoundInput, Label> labels = new Dictionary<RoundInput, Label>();
        readonly GfxButton ok = new GfxButton { Action = true };
        readonly GfxButton alt = new GfxButton();
        readonly CheckBox remember = new CheckBox();
        readonly LinkLabel forgot = new LinkLabel();
        /// <summary>
        /// Cancelled by FormClosing. Every Auth call in SubmitAsync receives its token.
        /// </summary>
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        Mode mode;
        public string Email => email.Text.Trim();
        /// <summary>
        /// Set only after a password reset succeeds. LoggedIn is set only after a successful login,
        /// just before Close.
        /// </summary>
        public bool Done { get; private set; }
        public bool LoggedIn { get; private set; }

        public AccountDialog(Auth a, Mode m, string signupUrl, string emailHint = "")
            : base(440, 464)
        {
            auth = a;
            this.signupUrl = signupUrl;
            title.Font = Fonts.Bold(22); title.ForeColor = Theme.Tx; title.AutoSize = false;
            title.TextAlign = ContentAlignment.MiddleCenter; title.SetBounds(36, 66, 368, 34);
            msg.ForeColor = Theme.Tx2; msg.AutoSize = false; msg.SetBounds(36, 344, 368, 46);
            msg.Font = Fonts.Medium(12);
            // Each tuple gives an input, its hint and whether it is masked. Every box gets a
            // matching caption label in the labels map, and Switch later looks up all four.
            foreach (var (box, hint, pwd) in new[] {
                (email, L.T("이메일"), false), (pw, L.T("비밀번호(8~64자)"), true),
                (pw2, L.T("비밀번호 다시"), true), (code, L.T("메일로 받은 코드"), false) })
            {
                box.Font = Fonts.Medium(14); box.Size = new Size(368, 36);
                box.Placeholder = hint; box.Password = pwd; box.Left = 36;
                box.SetColors(Color.FromArgb(14, 13, 11), Bg); box.LeadColor = Theme.Tx;
                var l = new Label { Text = hint, ForeColor = Theme.Tx2,
                    Font = Fonts.Medium(11.5f), AutoSize = true, Left = 36 };
                labels[box] = l; Controls.Add(l);
            }
            email.Text = emailHint;
            remember.Text = L.T("로그인 유지"); remember.Checked = true; remember.AutoSize = true;
            remember.ForeColor = Theme.Tx2; remember.Font = Fonts.Medium(12); remember.Left = 36;
            Link(forgot, L.T("비밀번호 찾기"), () => Switch(Mode.Forgot));
            ok.Font = Fonts.Bold(16); ok.BackColor = Bg;
            ok.SetBounds(36, 396, 180, 48);
            // Uses an async void handler. A guard at the top of SubmitAsync blocks a second click
            // while a request is running.
            ok.Click += async (_, _) => await SubmitAsync();
            alt.Font = Fonts.Medium(13); alt.BackColor = Bg;
            alt.SetBounds(224, 396, 180, 48);
            // In Login mode this button opens the sign-up page and leaves the mode as it is. From
            // Forgot it moves to Reset, and from Reset back to Forgot to send a new code.
            alt.Click += (_, _) =>
            {
                if (mode == Mode.Login) { OpenSignup(); return; }
                Switch(mode == Mode.Forgot ? Mode.Reset : Mode.Forgot);
            };
            Controls.AddRange(new Control[] { title, msg, email, pw, pw2, code, remember, forgot, ok, alt });
            foreach (var b in new[] { email, pw, pw2, code })
                b.InputKeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SubmitAsync(); } };
            FormClosing += (_, _) => cts.Cancel();
            // Runs last, after every control has been added, because it sets visibility, position
            // and focus on them.
            Switch(m);
        }

        void Link(LinkLabel l, string text, Action onClick)
        {
            l.Text = text; l.AutoSize = true; l.Font = Fonts.Medium(12);
            l.LinkColor = Theme.Tx2; l.ActiveLinkColor = Theme.GoldHi;
            l.VisitedLinkColor = Theme.Tx2; l.LinkBehavior = LinkBehavior.HoverUnderline;
            l.LinkClicked += (_, _) => onClick();
        }

        void Switch(Mode m)
        {
            mode = m;
            var (t, a, b) = m switch
            {
                Mode.Login => (L.T("로그인"), L.T("로그인"), L.T("회원가입")),
                Mode.Forgot => (L.T("비밀번호 찾기"), L.T("코드 받기"), L.T("코드가 있어요")),
                _ => (L.T("새 비밀번호"), L.T("바꾸기"), L.T("코드 다시 받기")),
            };
            title.Text = t; ok.Text = a; alt.Text = b;
            // The chained assignment gives the placeholder and its caption label the same
            // mode-specific text.
            labels[email].Text = (email.Placeholder = m == Mode.Login ? L.T("아이디(이메일)") : L.T("이메일"));
            labels[pw].Text = (pw.Placeholder = m == Mode.Login ? L.T("비밀번호") : L.T("비밀번호(8~64자)"));
            var shown = m switch { Mode.Login => new[] { email, pw },
                Mode.Forgot => new[] { email },
                _ => new[] { code, pw, pw2 } };
            foreach (var x in new[] { email, pw, pw2, code })
                labels[x].Visible = x.Visible = shown.Contains(x);
            // Visible boxes stack from y=140 in 64-pixel steps, and each label sits 21 pixels
            // above its box. For example, in Reset mode code, pw and pw2 land at 140, 204 and 268,
            // with labels at 119, 183 and 247.
            for (int i = 0; i < shown.Length; i++) { shown[i].Top = 140 + i * 64; labels[shown[i]].Top = shown[i].Top - 21; }
            email.Lead = m == Mode.Login ? Ico.User : Ico.Mail;
            pw.Lead = pw2.Lead = Ico.Lock; code.Lead = Ico.Mail;
            // Each box is invalidated so it repaints with its new icon and placeholder.
            foreach (var x in new[] { email, pw, pw2, code }) { x.Font = x.Font; x.Invalidate(); }
            bool login = m == Mode.Login;
            remember.Visible = forgot.Visible = login;
            remember.Top = 266; forgot.Top = 296; forgot.Left = 36;
            // Leaving Reset clears any typed code. Any mode other than Login clears the password
            // box.
            if (m != Mode.Reset) code.Text = "";
            if (m != Mode.Login) pw.Text = "";
            Say(m == Mode.Login ? string.Format(L.T("{0} 계정으로 로그인합니다."), "VALVINIX") :
                m == Mode.Forgot ? L.T("가입한 이메일로 재설정 코드를 보냅니다.") :
                L.T("메일로 받은 코드와 새 비밀번호를 넣어 주세요."));
            (shown.Length > 0 ? shown[0] : email).Focus();
            // In Login mode with an email already filled in, focus moves past the email box to the
            // password box.
            if (login && email.Text != "") pw.Focus();
        }

        void OpenSignup()
        {
            // UseShellExecute lets the shell open the URL in the default handler. When that fails
            // the URL goes to xdg-open, and the hint text below is shown either way.
            try { Process.Start(new ProcessStartInfo(signupUrl) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { MainForm.OpenXdg(signupUrl); }
            Say(L.T("홈페이지 가입 화면을 열었습니다. 가입한 뒤 여기서 로그인해 주세요."));
        }

        void Say(string s, bool warn = false) { msg.Text = s; msg.ForeColor = warn ? Theme.RedTx : Theme.Tx2; }
        /// <summary>
        /// Lets outside code show a message in warning colour.
        /// </summary>
        public void Prompt(string s) => Say(s, true);

        /// <summary>
        /// Maps server error codes from the reset endpoints to localized text. An unknown code is
        /// appended raw to a generic failure message.
        /// </summary>
        static string ErrKo(string e) => e switch
        {
            "bad_email" => L.T("이메일 모양이 맞지 않습니다."),
            "bad_password" => L.T("비밀번호는 8~64자로 해 주세요."),
            "bad_code" => L.T("코드가 맞지 않거나 시간이 지났습니다."),
            "too_many" => L.T("시도가 너무 많습니다. 잠시 뒤 다시 해 주세요."),
            "unreachable" => L.T("로그인 서버에 닿지 않습니다."),
            _ => L.T("처리하지 못했습니다. ") + e,
        };

        /// <summary>
        /// For Banned and BannedMachine, a non-empty server message replaces the default text. For
        /// BannedMachine, an until greater than 0 is read as Unix seconds, shown in local time as
        /// yyyy.MM.dd HH:mm, and appended. With until=0 no time is added.
        /// </summary>
        public static string LoginMsg(Auth.Result r, string serverMsg, long until = 0) => r switch
        {
            Auth.Result.BadCredentials => L.T("아이디 또는 비밀번호가 맞지 않습니다."),
            Auth.Result.Unverified => L.T("이메일 인증이 필요한 계정입니다. 홈페이지에서 인증해 주세요."),
            Auth.Result.TooMany => L.T("시도가 너무 많습니다. 잠시 뒤 다시 해 주세요."),
            Auth.Result.Banned => serverMsg != "" ? serverMsg : L.T("이용이 제한된 계정입니다."),
            Auth.Result.BannedMachine => (serverMsg != "" ? serverMsg : L.T("이 PC 에서는 이용이 제한되었습니다.")) +
                (until > 0 ? " " + string.Format(L.T("{0} 에 풀립니다."), DateTimeOffset.FromUnixTimeSeconds(until).LocalDateTime.ToString("yyyy.MM.dd HH:mm")) : ""),
            Auth.Result.Unreachable => L.T("로그인 서버에 닿지 않습니다."),
            _ => L.T("로그인하지 못했습니다."),
        };

        async Task SubmitAsync()
        {
            // The disabled OK button acts as the busy flag, so Enter presses during a request are
            // ignored.
            if (!ok.Enabled) return;
            // Checked before the buttons are disabled, so an early return here needs no cleanup.
            if (mode == Mode.Reset && pw.Text != pw2.Text) { Say(L.T("두 비밀번호가 다릅니다."), true); return; }
            ok.Enabled = alt.Enabled = false;
            try
            {
                if (mode == Mode.Login)
                {
                    // Returning inside the try still passes through finally, which re-enables the
                    // buttons.
                    if (Email == "" || pw.Text == "") { Say(L.T("아이디와 비밀번호를 넣어 주세요."), true); return; }
                    Say(L.T("로그인하고 있습니다."));
                    var r = await auth.LoginAsync(Email, pw.Text, remember.Checked, cts.Token);
                    // The password is cleared after every attempt, whatever the result.
                    pw.Text = "";
                    if (r == Auth.Result.Ok) { auth.SaveId(Email); LoggedIn = true; Close(); }
                    else Say(LoginMsg(r, auth.LastMessage, auth.BanUntil), true);
                    return;
                }
                // Forgot sends only the email. Reset sends the trimmed code and the password
                // exactly as typed.
                var b = mode == Mode.Forgot
                    ? await auth.PostAsync("/auth/password/forgot", new { email = Email }, cts.Token)
                    : await auth.PostAsync("/auth/password/reset",
                        new { code = code.Text.Trim(), password = pw.Text }, cts.Token);
                if (!b.Ok) { Say(ErrKo(b.Error), true); return; }
                if (mode == Mode.Forgot)
                {
                    Switch(Mode.Reset);
                    // Set after Switch so the filled-in code survives the mode change. A non-empty
                    // DevCode from the server is put into the code box.
                    if (b.DevCode != "") code.Text = b.DevCode;
                    // Replaces the default message that Switch just showed.
                    Say(L.T("가입된 이메일이면 코드를 보냈습니다. 코드와 새 비밀번호를 넣어 주세요."));
                }
                else { Done = true; Switch(Mode.Login); Say(L.T("비밀번호를 바꿨습니다. 새 비밀번호로 로그인하세요.")); }
            }
            finally { if (!IsDisposed) ok.Enabled = alt.Enabled = true; }
        }
    }
}
