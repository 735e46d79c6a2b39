/*
 * Turns chat results and disconnect codes into localized messages; success yields an empty string,
 * and stop codes 8, 9 and 13 prefer non-empty server text.
 */

namespace AlmeRen;

public static class SocialText
{
    public static string Result(SCodec.Res r)
    {
        if (r.Ok) return "";
        if (r.Rsn == SocialNet.LostCode) return L.T("연결이 바뀌어 처리됐는지 알 수 없습니다. 목록을 보고 다시 해 주세요.");
        if (r.Rsn == SocialNet.NotConnected) return L.T("대화 서버에 연결되어 있지 않습니다. 잠시 뒤 다시 해 주세요.");
        // Reason 3's argument is milliseconds, rounded up to whole seconds: 1001 gives 2.
        var sec = (r.Rsn == SProto.Reason.BUSY ? (r.Arg + 999) / 1000 : r.Arg).ToString();
        // Unknown or blank reasons fall back to reason 2's text.
        return L.T(SProto.ReasonText.TryGetValue(r.Rsn, out var txt) && txt != "" ? txt : SProto.ReasonText[SProto.Reason.ERROR]).Replace("%d", sec).Replace("%s", r.Name);
    }

    public static string Stop(int code, string text) => code switch
    {
        SProto.Deny.VERSION => L.T("런처가 오래되어 대화를 쓸 수 없습니다. 런처를 업데이트해 주세요."),
        SProto.Deny.DUP => L.T("다른 곳에서 런처로 접속해 이 연결이 끊겼습니다."),
        SProto.Deny.MAINT => text != "" ? text : L.T("대화 서버 점검 중입니다."),
        SProto.Deny.ADMIN or SProto.Deny.BAN => text != "" ? text : L.T("운영자가 대화 연결을 끊었습니다."),
        SProto.Deny.BAD or SProto.Deny.FLOOD => L.T("대화 서버와 연결하지 못했습니다. 잠시 뒤 다시 로그인해 주세요."),
        _ => L.T("다시 로그인하면 대화를 쓸 수 있습니다."),
    };
}
