/*
 * Shows whether the signed-in account has a Steam identity and offers one button that links or
 * unlinks it, plus a second button that closes the dialog or stops a link in progress. Once the
 * form is shown it asks auth for the account's identities, which sets known and linked. SetButtons
 * then derives both button labels, and whether ok is enabled, from known, linked and waiting.
 * Linking hands off to SteamLink.LinkAsync under the waiting token source, which is tied to life,
 * so closing the form cancels it. A Reauth result calls the supplied relogin callback once and
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlmeRen;

/// <summary>Links or unlinks the Steam account of the signed-in user.</summary>
public sealed class SteamDialog : DarkDialog
{
    readonly Auth auth;
    readonly Action<string> openBrowser;
    readonly Func<IWin32Window, string, bool> relogin;
    /// <summary>
    /// Set after the first successful relogin, so a second Reauth result falls through to the plain
    /// warning instead of prompting again; nothing resets it for the dialog's life.
    /// </summary>
    bool retried;
    /// <summary>
    /// Non-null only while a link attempt runs; SetButtons and the alt handler read it to tell a
    /// wait from the resting state.
    /// </summary>
    CancellationTokenSource waiting;
    /// <summary>
    /// known stays false until identities load successfully, and ok stays disabled while it is
    /// false.
    /// </summary>
    bool linked, known;

    /// <summary>True when the account has to sign in again before this will work.</summary>
    public bool NeedLogin { get; private set; }

    readonly Label title = new(), state = new(), note = new(), msg = new();
    readonly GfxButton ok = new() { Action = true };
    readonly GfxButton alt = new();
    /// <summary>
    /// Cancelled on closing; every auth call and the link's wait token derive from it.
    /// </summary>
    readonly CancellationTokenSource life = new();

    public SteamDialog(Auth a, Action<string> openBrowser,
        Func<IWin32Window, string, bool> relogin) : base(440, 410)
    {
        auth = a;
        this.openBrowser = openBrowser;
        this.relogin = relogin;

        title.Font = Fonts.Bold(22); title.ForeColor = Theme.Tx; title.AutoSize = false;
        title.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        title.SetBounds(36, 66, 368, 34);
        title.Text = L.T("스팀 연결");

        state.Font = Fonts.Medium(13); state.ForeColor = Theme.Tx; state.AutoSize = false;
        state.SetBounds(36, 114, 368, 48);

        note.Font = Fonts.Medium(12); note.ForeColor = Theme.GoldHi; note.AutoSize = false;
        note.SetBounds(36, 170, 368, 92);
        note.Text = L.T("런처로 쓰던 이 계정을 스팀판에서도 쓰려면 스팀판을 처음 켜기 전에 연결해 두세요. "
            + "연결하지 않고 스팀판을 먼저 켜면 스팀판 계정이 따로 생기고, 두 계정은 하나로 합칠 수 없습니다.");

        msg.Font = Fonts.Medium(12); msg.ForeColor = Theme.Tx2; msg.AutoSize = false;
        msg.SetBounds(36, 270, 368, 58);

        ok.Font = Fonts.Bold(16); ok.BackColor = Bg;
        ok.SetBounds(36, 336, 180, 48);
        // OkAsync rechecks ok.Enabled itself, so a click that races a disable does nothing.
        ok.Click += async (_, _) => await OkAsync();
        alt.Font = Fonts.Medium(13); alt.BackColor = Bg;
        alt.SetBounds(224, 336, 180, 48);
        alt.Click += (_, _) =>
        {
            // While a link is waiting, this button only cancels it, which makes LinkAsync return
            // Canceled; the dialog stays open.
            if (waiting != null) { waiting.Cancel(); return; }
            Close();
        };
        Controls.AddRange(new Control[] { title, state, note, msg, ok, alt });

        // Cancels both sources so a pending accept or auth call ends, and the IsDisposed checks
        // after each await then stop work on the gone form.
        FormClosing += (_, _) => { waiting?.Cancel(); life.Cancel(); };
        // The first status call runs once the form is visible; the text set below shows until it
        // returns.
        Shown += async (_, _) => await RefreshAsync();
        Say(L.T("연결 상태를 확인하고 있습니다."));
        SetButtons();
    }

    void Say(string s, bool warn = false)
    {
        msg.Text = s;
        msg.ForeColor = warn ? Theme.RedTx : Theme.Tx2;
    }

    void SetButtons()
    {
        ok.Text = linked ? L.T("연결 해제") : L.T("스팀 연결");
        // Example: while identities are unknown or a wait is running, ok is disabled whatever
        // linked says.
        ok.Enabled = known && waiting == null;
        alt.Text = waiting != null ? L.T("기다림 멈추기") : L.T("닫기");
    }

    async Task RefreshAsync(string? after = null, bool warn = false)
    {
        // ids is only read after r is Ok.
        var (r, ids) = await auth.IdentitiesAsync(life.Token);
        if (IsDisposed) return;
        if (r != Auth.LinkResult.Ok)
        {
            known = false;
            Fail(r);
            SetButtons();
            return;
        }
        // Only the first identity whose provider is exactly "steam" counts, and its Sub is the ID
        // shown.
        var s = ids.FirstOrDefault(i => i.Provider == "steam");
        known = true;
        linked = s != null;
        state.Text = linked
            ? string.Format(L.T("스팀 계정이 연결되어 있습니다.\n스팀 ID {0}"), s!.Sub)
            : L.T("연결된 스팀 계정이 없습니다.");
        // A caller's message in after replaces the default hint, so a result stays visible after
        // the refresh.
        Say(after ?? (linked
            ? L.T("해제하면 스팀판은 이 계정으로 들어오지 않습니다.")
            : L.T("연결을 누르면 브라우저에서 스팀 로그인 화면이 열립니다.")), warn);
        SetButtons();
    }

    void Fail(Auth.LinkResult r)
    {
        // NeedLogin stays true once set; nothing in the dialog clears it.
        if (r == Auth.LinkResult.NeedLogin) NeedLogin = true;
        Say(SteamLink.Text(r), warn: true);
    }

    async Task OkAsync()
    {
        if (!ok.Enabled) return;
        if (linked)
        {
            // The default button is No, so pressing Enter leaves the link in place.
            if (MessageBox.Show(this, L.T("스팀 연결을 해제할까요? 해제한 뒤 스팀판을 켜면 이 계정이 아닌 새 계정으로 들어갑니다."),
                Brand.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // Re-enabled by SetButtons on failure or by RefreshAsync on success.
            ok.Enabled = false;
            var un = await auth.UnlinkSteamAsync(life.Token);
            if (IsDisposed) return;
            if (un != Auth.LinkResult.Ok) { Fail(un); SetButtons(); return; }
            await RefreshAsync(L.T("스팀 연결을 해제했습니다."));
            return;
        }

        waiting = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
        SetButtons();
        Say(L.T("브라우저에서 스팀 로그인을 마쳐 주세요. 마치면 여기로 돌아옵니다."));
        Auth.LinkResult r;
        try
        {
            r = await SteamLink.LinkAsync(auth, openBrowser, SteamLink.Wait, waiting.Token);
        }
        finally
        {
            // Runs even if LinkAsync throws, so waiting is cleared and the buttons return to rest.
            waiting.Dispose();
            waiting = null;
        }
        if (IsDisposed) return;
        // Brings the dialog forward again after the browser held focus.
        Activate();
        if (r == Auth.LinkResult.Ok) { await RefreshAsync(SteamLink.Text(r)); return; }
        if (r == Auth.LinkResult.NeedLogin)
        {
            Fail(r);
            SetButtons();
            return;
        }
        // Example: a first Reauth calls relogin; if it returns true, retried is set and OkAsync
        // runs again from the top, so a second Reauth reaches the refresh below as a warning.
        if (r == Auth.LinkResult.Reauth && !retried)
        {
            Say(SteamLink.Text(r), warn: true);
            if (!relogin(this, SteamLink.Text(r))) { SetButtons(); return; }
            retried = true;
            Say(L.T("다시 로그인했습니다. 스팀 연결을 이어 갑니다."));
            SetButtons();
            // linked is unchanged, so the re-entry takes the link path again.
            await OkAsync();
            return;
        }
        await RefreshAsync(SteamLink.Text(r), warn: true);
    }
}
