/*
 * Describes the social connection's wire vocabulary as data. There are two command tables, one per
 * direction, and each Line gives a command's name, number, kind, required grade, field types and
 * field names; anonymous STRUCT parts are named through the line's own dictionaries. A type string
 * is a primitive spelling, an alias from Types or TypeStructs, or a record name found in Records,
 * which lists each record's field names and types in declared order. The nested Card, Conv,
 * ChatMsg and Group records convert to and from string-keyed dictionaries using exactly those
 * Records field names, so the tables, Records and these records must change together. Constant
 * classes repeat the command numbers and the codes carried in U8 and similar fields, and
 * ReasonText maps every reply code to the Korean text shown to the user.
 */
namespace AlmeRen;

/// <summary>소셜 연결의 커맨드 표와 헤더 <c>lunar_social.h SC_*및WIRE_*</c>에 맞춘 숫자·타입 정의.</summary>
public static class SProto
{
    /// 프로토콜 버전.
    public const int Version = 3;
    /// The minimum acceptable protocol version.
    public const int MinVersion = 3;
    /// 틀 머리말. 0x4C53 'LS'.
    public const int Magic = 0x4C53;
    /// C→S 틀 본체 상한(4KB).
    public const int FrameMaxC2S = 4096;
    /// S→C 틀 본체 상한(64KB).
    public const int FrameMaxS2C = 65536;
    /// 한 번에 묶어 보내는 묶음의 약속.
    public const int BundleOp = 0;
    /// 한 묶음 안의 요청 건수 한계.
    public const int BundleMaxC2S = 16;

    /// 답장 표식의 비트(머리말의 번호칸).
    public const int ReplyBit = 0x8000;

    /// 자료 묶음이 없는 커맨드 — 매번 새로 만들지 않도록 공유하는 빈 사전.
    private static readonly Dictionary<string, string[]> NoStructs = new();

    /// C2S 커맨드 표.
    public static readonly Line[] C2S = {
        // 연결부
        new("conn.ping", 259, LineKind.Notify, new[] { "U32" }, Array.Empty<string>(), Grade.Any,
            new[] { "client_ms" }, Array.Empty<string>(), NoStructs, NoStructs),
        // 세션부
        new("sess.hello", 16385, LineKind.Notify, new[] { "U16", "U8", "U8", "ASC(2048)", "U8", "ASC(16)" }, Array.Empty<string>(), Grade.Auth,
            new[] { "magic", "min_ver", "ver", "token", "client", "server" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("sess.resume", 16386, LineKind.Notify, new[] { "U16", "U8", "U8", "ASC(2048)", "RAW(16)", "U32" }, Array.Empty<string>(), Grade.Auth,
            new[] { "magic", "min_ver", "ver", "token", "sid", "recv" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("sess.ack", 16387, LineKind.Notify, new[] { "U32" }, Array.Empty<string>(), Grade.Any,
            new[] { "recv" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("sess.reauth", 16388, LineKind.Req, new[] { "ASC(2048)" }, Array.Empty<string>(), Grade.Any,
            new[] { "token" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("sess.mode", 16389, LineKind.Req, new[] { "U8" }, Array.Empty<string>(), Grade.Any,
            new[] { "mode" }, Array.Empty<string>(), NoStructs, NoStructs),
        // 대화부.
        new("chat.whisper", 16641, LineKind.Req, new[] { "UID", "STR(32)", "STR(120)" }, new[] { "U64" }, Grade.Any,
            new[] { "uid", "name", "text" }, new[] { "msg_id" }, NoStructs, NoStructs, "write"),
        new("chat.say", 16642, LineKind.Req, new[] { "U8", "STR(120)" }, new[] { "U64" }, Grade.Game,
            new[] { "conv_kind", "text" }, new[] { "msg_id" }, NoStructs, NoStructs, "write"),
        new("chat.hist", 16643, LineKind.Req, new[] { "Conv", "U64", "U8" }, new[] { "BOOL", "ARR(ChatMsg,50)" }, Grade.Any,
            new[] { "conv", "before", "count" }, new[] { "more", "msgs" }, NoStructs, NoStructs, "read"),
        new("chat.whispers", 16644, LineKind.Req, Array.Empty<string>(), new[] { "ARR(STRUCT(UID,U64),200)" }, Grade.Any,
            Array.Empty<string>(), new[] { "convs" }, NoStructs, new() { ["convs"] = new[] { "uid", "last_msg" } }, "read"),
        new("chat.join", 16645, LineKind.Req, Array.Empty<string>(), Array.Empty<string>(), Grade.Game,
            Array.Empty<string>(), Array.Empty<string>(), NoStructs, NoStructs),
        new("chat.leave", 16646, LineKind.Req, Array.Empty<string>(), Array.Empty<string>(), Grade.Game,
            Array.Empty<string>(), Array.Empty<string>(), NoStructs, NoStructs),
        new("chat.report", 16647, LineKind.Req, new[] { "U64", "U8", "STR(120)" }, Array.Empty<string>(), Grade.Any,
            new[] { "msg_id", "why", "note" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        // 친구부.
        new("friend.list", 16897, LineKind.Req, new[] { "U8" }, new[] { "ARR(STRUCT(Card,TS),200)" }, Grade.Any,
            new[] { "rel" }, new[] { "rows" }, NoStructs, new() { ["rows"] = new[] { "card", "since" } }),
        new("friend.search", 16898, LineKind.Req, new[] { "U8", "STR(254)" }, new[] { "UID", "STR(20)", "STR(16)" }, Grade.Any,
            new[] { "search_by", "query" }, new[] { "uid", "social_id", "char_name" }, NoStructs, NoStructs, "read"),
        new("friend.request", 16899, LineKind.Req, new[] { "UID", "STR(32)" }, Array.Empty<string>(), Grade.Any,
            new[] { "uid", "name" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("friend.accept", 16900, LineKind.Req, new[] { "UID" }, Array.Empty<string>(), Grade.Any,
            new[] { "uid" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("friend.remove", 16901, LineKind.Req, new[] { "UID" }, Array.Empty<string>(), Grade.Any,
            new[] { "uid" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("friend.block", 16902, LineKind.Req, new[] { "UID", "STR(32)" }, Array.Empty<string>(), Grade.Any,
            new[] { "uid", "name" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("friend.prefs", 16903, LineKind.Req, Array.Empty<string>(),
            new[] { "BOOL", "U8", "BOOL", "BOOL" }, Grade.Any,
            Array.Empty<string>(), new[] { "email_search", "requests", "appear_offline", "chan_near" }, NoStructs, NoStructs),
        new("friend.prefs_set", 16904, LineKind.Req,
            new[] { "BOOL", "U8", "BOOL", "BOOL" }, Array.Empty<string>(), Grade.Any,
            new[] { "email_search", "requests", "appear_offline", "chan_near" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("friend.steam", 16905, LineKind.Req, new[] { "U8", "U8", "ARR(U64,400)" },
            new[] { "ARR(STRUCT(U64,UID,STR(20),STR(16)),300)" }, Grade.Any,
            new[] { "part", "parts", "steam_ids" }, new[] { "matches" }, NoStructs,
            new() { ["matches"] = new[] { "steam_id", "uid", "social_id", "char_name" } }, "write"),
        new("friend.invite", 16906, LineKind.Req, new[] { "UID", "ASC(32)" }, Array.Empty<string>(), Grade.Game,
            new[] { "uid", "key" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("friend.invite_decline", 16907, LineKind.Req, new[] { "UID" }, Array.Empty<string>(), Grade.Any,
            new[] { "uid" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("friend.near", 16908, LineKind.Req, new[] { "UID" }, Array.Empty<string>(), Grade.Game,
            new[] { "uid" }, Array.Empty<string>(), NoStructs, NoStructs, "read"),
        // 모임부.
        new("group.list", 17153, LineKind.Req, Array.Empty<string>(), new[] { "ARR(Group,24)" }, Grade.Any,
            Array.Empty<string>(), new[] { "groups" }, NoStructs, NoStructs, ""),
        new("group.create", 17154, LineKind.Req, new[] { "U8", "STR(24)" }, new[] { "GID" }, Grade.Any,
            new[] { "kind", "name" }, new[] { "gid" }, NoStructs, NoStructs, "write"),
        new("group.invite", 17155, LineKind.Req, new[] { "GID", "UID" }, Array.Empty<string>(), Grade.Any,
            new[] { "gid", "uid" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("group.accept", 17156, LineKind.Req, new[] { "GID" }, Array.Empty<string>(), Grade.Any,
            new[] { "gid" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("group.leave", 17157, LineKind.Req, new[] { "GID" }, Array.Empty<string>(), Grade.Any,
            new[] { "gid" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("group.kick", 17158, LineKind.Req, new[] { "GID", "UID" }, Array.Empty<string>(), Grade.Any,
            new[] { "gid", "uid" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("group.role", 17159, LineKind.Req, new[] { "GID", "UID", "U8" }, Array.Empty<string>(), Grade.Any,
            new[] { "gid", "uid", "role" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("group.edit", 17160, LineKind.Req, new[] { "GID", "STR(24)", "STR(120)" }, Array.Empty<string>(), Grade.Any,
            new[] { "gid", "name", "notice" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("group.disband", 17161, LineKind.Req, new[] { "GID" }, Array.Empty<string>(), Grade.Any,
            new[] { "gid" }, Array.Empty<string>(), NoStructs, NoStructs, "write"),
        new("group.members", 17162, LineKind.Req, new[] { "GID" }, new[] { "ARR(STRUCT(Card,U8,TS),200)" }, Grade.Any,
            new[] { "gid" }, new[] { "rows" }, NoStructs, new() { ["rows"] = new[] { "card", "role", "since" } }, ""),
        new("group.say", 17163, LineKind.Req, new[] { "GID", "STR(120)" }, new[] { "U64" }, Grade.Any,
            new[] { "gid", "text" }, new[] { "msg_id" }, NoStructs, NoStructs, "write"),
    };

    /// S2C 커맨드 표.
    public static readonly Line[] S2C = {
        new("conn.deny", 258, LineKind.Push, new[] { "U8", "U16", "STR(200)" }, Array.Empty<string>(), Grade.None,
            new[] { "code", "wait_sec", "text" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("conn.pong", 259, LineKind.Push, new[] { "U32", "WT" }, Array.Empty<string>(), Grade.None,
            new[] { "client_ms", "wt" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("sess.welcome", 24577, LineKind.Push, new[] { "U8", "RAW(16)", "Card", "TS", "U8", "U16" }, Array.Empty<string>(), Grade.None,
            new[] { "ver", "sid", "me", "now", "ping_sec", "resume_sec" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("sess.resumed", 24578, LineKind.Push, new[] { "U32", "U16" }, Array.Empty<string>(), Grade.None,
            new[] { "last_seq", "resend" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("chat.msg", 24833, LineKind.Push, new[] { "ChatMsg" }, Array.Empty<string>(), Grade.None,
            new[] { "msg" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("friend.ev", 25089, LineKind.Push, new[] { "U8", "Card" }, Array.Empty<string>(), Grade.None,
            new[] { "rel", "card" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("friend.invite", 25090, LineKind.Push, new[] { "U8", "Card", "ASC(32)", "TS" }, Array.Empty<string>(), Grade.None,
            new[] { "kind", "card", "key", "until" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("group.ev", 25345, LineKind.Push, new[] { "Group" }, Array.Empty<string>(), Grade.None,
            new[] { "group" }, Array.Empty<string>(), NoStructs, NoStructs),
        new("group.member", 25346, LineKind.Push, new[] { "GID", "Card", "U8", "U16" }, Array.Empty<string>(), Grade.None,
            new[] { "gid", "card", "role", "count" }, Array.Empty<string>(), NoStructs, NoStructs),
    };

    /// 타입 별칭. 이름 → 정의.
    public static readonly Dictionary<string, string> Types = new()
    {
        ["EID"] = "U32", ["CID"] = "ASC(24)", ["UUID"] = "RAW(16)", ["IID"] = "RAW(16)", ["DOCID"] = "RAW(16)",
        ["GOLD"] = "U64", ["WT"] = "U32", ["RSN"] = "U16",
        ["RES"] = "STRUCT(RSN,U32,STR(16))", ["Q10"] = "U32", ["TS"] = "U32",
        ["ACT"] = "STRUCT(U8,U32)", ["AKEY"] = "STRUCT(U8,U32)", ["RKEY"] = "STRUCT(U8,U32)",
        ["CONT"] = "STRUCT(U8,ASC(36),U8)", ["UID"] = "U64", ["GID"] = "U64",
    };

    /// STRUCT 별칭의 부품 이름.
    public static readonly Dictionary<string, string[]> TypeStructs = new()
    {
        ["RES"] = new[] { "rsn", "arg", "name" },
        ["ACT"] = new[] { "kind", "ref" },
        ["AKEY"] = new[] { "fam", "key" },
        ["RKEY"] = new[] { "kind", "key" },
        ["CONT"] = new[] { "kind", "owner", "tab" },
    };

    /// 묶음 모양. 이름 → (부품별 발행 이름, 정의) 목록.
    public static readonly Dictionary<string, (string Name, string Type)[]> Records = new()
    {
        ["Card"] = new[]
        {
            ("uid", "UID"), ("tag", "STR(20)"), ("char", "STR(16)"), ("cls", "U8"), ("lvl", "U16"),
            ("st", "U8"), ("away", "BOOL"), ("server", "ASC(16)"), ("where", "ASC(48)"), ("chan", "U8"),
        },
        ["Conv"] = new[] { ("kind", "U8"), ("peer", "UID") },
        ["ChatMsg"] = new[]
        {
            ("id", "U64"), ("kind", "U8"), ("peer", "UID"), ("from", "UID"), ("tag", "STR(20)"),
            ("char", "STR(16)"), ("text", "STR(120)"),
        },
        ["Group"] = new[]
        {
            ("gid", "GID"), ("kind", "U8"), ("name", "STR(24)"), ("notice", "STR(120)"),
            ("role", "U8"), ("n", "U16"), ("by", "UID"),
        },
    };

    /// 답장 문제 번호 → 사용자에게 보일 글.
    public static readonly Dictionary<int, string> ReasonText = new()
    {
        [Reason.OK] = "",
        [Reason.BAD] = "잘못된 요청입니다.",
        [Reason.ERROR] = "잠시 뒤에 다시 시도해 주세요.",
        [Reason.BUSY] = "지금은 할 수 없습니다. 잠시 뒤에 다시 해 주세요.",
        [Reason.DEAD] = "쓰러진 상태에서는 할 수 없습니다.",
        [Reason.FAR] = "너무 멉니다. 더 가까이 가야 합니다.",
        [Reason.NONE] = "그런 대상이 없습니다.",
        [Reason.NOT_HERE] = "여기서는 할 수 없습니다.",
        [Reason.NO_GOLD] = "금화가 모자랍니다. %d 필요합니다.",
        [Reason.BAG_FULL] = "가방이 가득 찼습니다.",
        [Reason.NOT_LEADER] = "파티장만 할 수 있습니다.",
        [Reason.LOW_LEVEL] = "레벨 %d 부터 할 수 있습니다.",
        [Reason.LOW_SKILL] = "숙련이 모자랍니다.",
        [Reason.UNID] = "감정하지 않은 장비입니다.",
        [Reason.BOUND] = "넘길 수 없는 물건입니다.",
        [Reason.NO_MATS] = "재료가 모자랍니다.",
        [Reason.REQ] = "요구 레벨이나 능력치가 모자랍니다.",
        [Reason.CLOSED] = "이곳에서는 쓸 수 없는 기능입니다.",
        [Reason.STATE] = "지금은 할 수 없습니다.",
        [Reason.SOCIAL_OFFLINE] = "상대가 접속 중이 아닙니다.",
        [Reason.SOCIAL_MUTED] = "대화가 금지된 상태입니다. %d초 뒤에 다시 말할 수 있습니다.",
        [Reason.SOCIAL_NOT_MEMBER] = "그 대화에 들어가 있지 않습니다.",
        [Reason.SOCIAL_TEXT] = "글이 비었거나 너무 깁니다.",
        [Reason.SOCIAL_LIMIT] = "더 늘릴 수 없습니다. 최대 %d명까지입니다.",
        [Reason.SOCIAL_ALREADY] = "이미 그렇게 되어 있습니다.",
        [Reason.SOCIAL_AMBIGUOUS] = "같은 이름이 여러 서버에 있습니다. 이름 뒤에 @서버를 붙여 다시 보내 주세요.",
        [Reason.SOCIAL_TOKEN] = "접속 확인이 끝나 다시 확인하는 중입니다.",
        [Reason.SOCIAL_ROLE] = "지금 직책으로는 할 수 없습니다.",
    };

    /// 커맨드 한 줄: 이름 · 번호 · 종류 · 요청 칸 타입 · 답장 칸 타입 · 등급 · 요청 칸 이름 · 답장 칸 이름 ·
    /// 요청 묶음별 부품 이름 · 답장 묶음별 부품 이름 · 읽기/쓰기 구분(off).
    public sealed record Line(string Name, int Op, LineKind Kind, string[] Req, string[] Body, Grade Grade,
        string[] Cols, string[] BodyCols, Dictionary<string, string[]> Structs, Dictionary<string, string[]> BodyStructs,
        string Off = "");

    /// 커맨드 종류.
    public enum LineKind
    {
        /// <summary>
        /// Every Notify and Push line in the tables has an empty Body, so only Req lines define
        /// reply fields. A Req line may still leave Body empty, as chat.join and friend.accept do.
        /// </summary>
        Req = 0,
        /// <summary>
        /// Notify appears only in the C2S table, on conn.ping, sess.hello, sess.resume and
        /// sess.ack.
        /// </summary>
        Notify = 1,
        /// <summary>
        /// Push appears only in the S2C table, and every S2C line uses it.
        /// </summary>
        Push = 2,
    }

    /// 커맨드를 보낼 수 있는 등급.
    public enum Grade
    {
        /// <summary>
        /// Every S2C line carries None, and no C2S line does.
        /// </summary>
        None = 0,
        /// <summary>
        /// Auth is given only to sess.hello and sess.resume, the two lines that send magic, version
        /// bytes and an ASC(2048) token.
        /// </summary>
        Auth = 1,
        /// <summary>
        /// Any covers most C2S lines, including chat.whisper, chat.hist and group.say.
        /// </summary>
        Any = 2,
        /// <summary>
        /// Game is set only on chat.say, chat.join, chat.leave, friend.invite and friend.near.
        /// </summary>
        Game = 3,
    }

    /// C2S 커맨드 번호.
    public static class OpC2S
    {
        /// <summary>
        /// Each constant repeats the Op of the matching C2S line with no compile-time link, so
        /// changing one means changing the other. ConnPing shares 259 with OpS2C.ConnPong, so an op
        /// number picks a line only once the direction is known. Every number here and in OpS2C is
        /// below ReplyBit (0x8000 = 32768), so no op number has that bit set on its own.
        /// </summary>
        public const int ConnPing = 259;
        /// <summary>
        /// C2S sections start in 256-wide blocks: session at 16385 (0x4001), chat at 16641
        /// (0x4101), friend at 16897 (0x4201) and group at 17153 (0x4301). Inside a block, numbers
        /// rise by one in table order.
        /// </summary>
        public const int SessHello = 16385;
        public const int SessResume = 16386;
        /// <summary>
        /// sess.ack sends a U32 named recv, the same name and type that sess.resume carries.
        /// </summary>
        public const int SessAck = 16387;
        /// <summary>
        /// sess.reauth sends one ASC(2048) token, the same type as the token in sess.hello, and
        /// unlike hello it is a Req at Any grade.
        /// </summary>
        public const int SessReauth = 16388;
        public const int SessMode = 16389;
        /// <summary>
        /// The request names the peer by both UID and a STR(32) name. The reply carries one U64
        /// msg_id, the same reply shape as chat.say and group.say.
        /// </summary>
        public const int ChatWhisper = 16641;
        public const int ChatSay = 16642;
        /// <summary>
        /// The conv request field is the Conv record from Records, which SProto.Conv mirrors. The
        /// reply holds a BOOL named more and at most 50 ChatMsg records.
        /// </summary>
        public const int ChatHist = 16643;
        /// <summary>
        /// Each reply entry is an anonymous STRUCT(UID,U64). Its part names, uid and last_msg, come
        /// from BodyStructs under the field name convs, and the array holds at most 200 entries.
        /// </summary>
        public const int ChatWhispers = 16644;
        public const int ChatJoin = 16645;
        public const int ChatLeave = 16646;
        public const int ChatReport = 16647;
        /// <summary>
        /// Each reply row pairs a Card with a TS named since, up to 200 rows, and the part names
        /// come from BodyStructs under rows.
        /// </summary>
        public const int FriendList = 16897;
        /// <summary>
        /// Search sends a U8 search_by and a STR(254) query, and its reply has one uid, social_id
        /// and char_name rather than an array.
        /// </summary>
        public const int FriendSearch = 16898;
        /// <summary>
        /// request and block carry a uid together with a STR(32) name, while accept and remove
        /// carry only the uid.
        /// </summary>
        public const int FriendRequest = 16899;
        public const int FriendAccept = 16900;
        public const int FriendRemove = 16901;
        public const int FriendBlock = 16902;
        /// <summary>
        /// friend.prefs returns the same four field names and types that friend.prefs_set sends, so
        /// the two lines must stay in step.
        /// </summary>
        public const int FriendPrefs = 16903;
        public const int FriendPrefsSet = 16904;
        /// <summary>
        /// At most 400 Steam ids fit in one request, split by the part and parts bytes; for
        /// example, 1000 ids need at least three requests (400, 400, 200). Each reply lists up to
        /// 300 matches, whose four part names come from BodyStructs.
        /// </summary>
        public const int FriendSteam = 16905;
        /// <summary>
        /// Both tables hold a line named friend.invite, numbered 16906 here and 25090 in S2C and
        /// with different fields, so names are unique only within one direction.
        /// </summary>
        public const int FriendInvite = 16906;
        public const int FriendInviteDecline = 16907;
        public const int FriendNear = 16908;
        /// <summary>
        /// The reply holds up to 24 Group records. Off is passed as an empty string, which matches
        /// the default.
        /// </summary>
        public const int GroupList = 17153;
        public const int GroupCreate = 17154;
        public const int GroupInvite = 17155;
        public const int GroupAccept = 17156;
        public const int GroupLeave = 17157;
        public const int GroupKick = 17158;
        public const int GroupRole = 17159;
        public const int GroupEdit = 17160;
        public const int GroupDisband = 17161;
        /// <summary>
        /// Each reply row pairs a Card with a U8 role and a TS named since, up to 200 rows, with
        /// part names from BodyStructs.
        /// </summary>
        public const int GroupMembers = 17162;
        /// <summary>
        /// group.say needs only the Any grade, while chat.say requires Game.
        /// </summary>
        public const int GroupSay = 17163;
    }

    /// S2C 커맨드 번호.
    public static class OpS2C
    {
        /// <summary>
        /// 258 is used only in S2C, and no C2S command carries this number.
        /// </summary>
        public const int ConnDeny = 258;
        public const int ConnPong = 259;
        /// <summary>
        /// S2C blocks start at 24577 (0x6001), with chat, friend and group at 24833, 25089 and
        /// 25345, each in its own 256-wide block. The welcome's RAW(16) sid has the same type and
        /// name as the sid that sess.resume sends.
        /// </summary>
        public const int SessWelcome = 24577;
        public const int SessResumed = 24578;
        /// <summary>
        /// This constant shares its name with the SProto.ChatMsg record. Written unqualified inside
        /// SProto, ChatMsg means the record, so the op number must be spelled OpS2C.ChatMsg there.
        /// </summary>
        public const int ChatMsg = 24833;
        public const int FriendEv = 25089;
        public const int FriendInvite = 25090;
        /// <summary>
        /// group.ev carries one whole Group record, which Group.Of can rebuild from its decoded
        /// fields.
        /// </summary>
        public const int GroupEv = 25345;
        /// <summary>
        /// group.member carries the group id, the member's Card, a U8 role and a U16 count.
        /// </summary>
        public const int GroupMember = 25346;
    }

    /// 사용자 카드.
    public sealed record Card(ulong Uid, string Tag, string Char, int Cls, int Lvl, int St, bool Away, string Server, string Where, int Chan)
    {
        /// 필드 사전에서 만든다. 정수 칸은 Int32로 맞춘다.
        public static Card Of(IReadOnlyDictionary<string, object> f) => new(
            Convert.ToUInt64(f["uid"]), (string)f["tag"], (string)f["char"],
            Convert.ToInt32(f["cls"]), Convert.ToInt32(f["lvl"]), Convert.ToInt32(f["st"]),
            (bool)f["away"], (string)f["server"], (string)f["where"], Convert.ToInt32(f["chan"]));

        /// <summary>
        /// Reverses Of by producing the same ten keys that Records["Card"] lists, with Uid boxed as
        /// ulong and the numeric fields as int, so Card.Of(c.Fields()) equals c under record
        /// equality. A key renamed here must also be renamed in Of and Records. Of reads numbers
        /// through Convert but casts strings and the bool directly, so those values must already
        /// have those types.
        /// </summary>
        public Dictionary<string, object> Fields() => new()
        {
            ["uid"] = Uid, ["tag"] = Tag, ["char"] = Char, ["cls"] = Cls, ["lvl"] = Lvl, ["st"] = St,
            ["away"] = Away, ["server"] = Server, ["where"] = Where, ["chan"] = Chan,
        };
    }

    /// Card.st 값 — 접속 상태.
    public static class CardSt
    {
        /// <summary>
        /// A Card's St holds one of these, and Offline is 0, so a Card built with zero St reads as
        /// offline.
        /// </summary>
        public const int Offline = 0;
        public const int Launcher = 1;
        public const int Game = 2;
        public const int Web = 3;
    }

    /// 대화 종류(chat.say의 conv_kind).
    public static class SocialConv
    {
        /// <summary>
        /// Codes start at 1, and no kind is defined as 0.
        /// </summary>
        public const int Whisper = 1;
        public const int Party = 2;
        public const int Local = 3;
        public const int Zone = 4;
        public const int World = 5;
        public const int Group = 6;
    }

    /// 대화 지정(종류·상대).
    public sealed record Conv(int Kind, ulong Peer)
    {
        /// <summary>
        /// Reads kind and peer through Convert, so any numeric box works; for example, a byte 1 and
        /// a ulong 42 give Conv(1, 42). A missing key throws KeyNotFoundException, and a negative
        /// peer throws OverflowException.
        /// </summary>
        public static Conv Of(IReadOnlyDictionary<string, object> f) => new(
            Convert.ToInt32(f["kind"]), Convert.ToUInt64(f["peer"]));

        /// <summary>
        /// Emits the two keys that Records["Conv"] names, so Conv.Of(c.Fields()) returns an equal
        /// record.
        /// </summary>
        public Dictionary<string, object> Fields() => new() { ["kind"] = Kind, ["peer"] = Peer };
    }

    /// 클라이언트 종류.
    public static class SocialKind
    {
        /// <summary>
        /// The order here differs from CardSt: Game is 1 and Launcher is 2, while CardSt has
        /// Launcher 1 and Game 2, so a value from one class can't stand in for the other.
        /// </summary>
        public const int Game = 1;
        public const int Launcher = 2;
        public const int Web = 3;
    }

    /// 보이기 방식.
    public static class SocialMode
    {
        /// <summary>
        /// Values run from 1 to 3, and 0 is not one of them.
        /// </summary>
        public const int Shown = 1;
        public const int Away = 2;
        public const int Hidden = 3;
    }

    /// 대화 메시지.
    public sealed record ChatMsg(ulong Id, int Kind, ulong Peer, ulong From, string Tag, string Char, string Text)
    {
        /// <summary>
        /// Numbers go through Convert, but tag, char and text use a (string) cast. A non-string
        /// value therefore throws InvalidCastException instead of converting, while a null value
        /// passes through as a null string.
        /// </summary>
        public static ChatMsg Of(IReadOnlyDictionary<string, object> f) => new(
            Convert.ToUInt64(f["id"]), Convert.ToInt32(f["kind"]), Convert.ToUInt64(f["peer"]),
            Convert.ToUInt64(f["from"]), (string)f["tag"], (string)f["char"], (string)f["text"]);

        /// <summary>
        /// Keys follow Records["ChatMsg"] in the same order, so ChatMsg.Of(m.Fields()) returns an
        /// equal record.
        /// </summary>
        public Dictionary<string, object> Fields() => new()
        {
            ["id"] = Id, ["kind"] = Kind, ["peer"] = Peer, ["from"] = From,
            ["tag"] = Tag, ["char"] = Char, ["text"] = Text,
        };
    }

    /// <summary>
    /// Field order follows Records["Group"]; N comes from a U16, and Gid and By come from aliases
    /// that Types maps to U64.
    /// </summary>
    public sealed record Group(ulong Gid, int Kind, string Name, string Notice, int Role, int N, ulong By)
    {
        /// <summary>
        /// As with Card, name and notice are cast directly while numbers convert. A boxed uint n of
        /// 70000 still fits Int32, but a negative long gid or by throws OverflowException.
        /// </summary>
        public static Group Of(IReadOnlyDictionary<string, object> f) => new(
            Convert.ToUInt64(f["gid"]), Convert.ToInt32(f["kind"]), (string)f["name"], (string)f["notice"],
            Convert.ToInt32(f["role"]), Convert.ToInt32(f["n"]), Convert.ToUInt64(f["by"]));

        /// <summary>
        /// Emits the seven keys that Records["Group"] names, so Group.Of(g.Fields()) equals g.
        /// </summary>
        public Dictionary<string, object> Fields() => new()
        {
            ["gid"] = Gid, ["kind"] = Kind, ["name"] = Name, ["notice"] = Notice,
            ["role"] = Role, ["n"] = N, ["by"] = By,
        };
    }
    /// 친구 관계(friend.list의 rel).
    public static class SocialRel
    {
        /// <summary>
        /// Friend is 0, so a zero rel reads as a friendship. None uses 255, the largest U8 value,
        /// so it still fits the U8 rel field of friend.list and friend.ev.
        /// </summary>
        public const int Friend = 0;
        public const int Sent = 1;
        public const int Recv = 2;
        public const int Blocked = 3;
        public const int None = 255;
    }

    /// 모임 종류.
    public static class GroupKind
    {
        /// <summary>
        /// Values start at 1, so 0 names no group kind.
        /// </summary>
        public const int Meet = 1;
        public const int Guild = 2;
    }

    /// S2C friend.invite의 kind 값.
    public static class SocialInvite
    {
        /// 초대를 받음.
        public const int Got = 1;

        /// 초대가 사라짐.
        public const int Gone = 2;

        /// 초대가 거절됨.
        public const int Declined = 3;
    }

    /// 모임 안의 직책.
    public static class GroupRole
    {
        /// 초대받음 — 아직 멤버 아님.
        public const int Invited = 0;

        /// 일반 멤버.
        public const int Member = 1;

        /// 임원.
        public const int Officer = 2;

        /// 모임장.
        public const int Owner = 3;

        /// 직책 없음.
        public const int None = 255;
    }

    /// 답장의 문제 번호.
    public static class Reason
    {
        /// <summary>
        /// Every code in this class has a ReasonText entry, and OK maps to an empty string.
        /// Indexing ReasonText with a code that has no entry throws KeyNotFoundException, so each
        /// new code needs text there. General codes run from 0 to 18, and social codes run from
        /// 4000 to 4008.
        /// </summary>
        public const int OK = 0;                      // I_NONE — 문제의 틀로는 나타나지 않는다
        public const int BAD = 1;                     // I_BADREQ — 보낸 내용은 문법상 유효하지 않다
        public const int ERROR = 2;                   // I_ERROR — 말로 옮길수 없는 서버 문제
        public const int BUSY = 3;                    // I_BUSY — 지금 못함, 뒤에 다시
        public const int DEAD = 4;                    // I_DEAD — 쓰러진 상태에서는 못함
        public const int FAR = 5;                     // I_FAR — 너무 멂
        public const int NONE = 6;                    // I_NONE_BY_ID — 그런 목표 없음
        public const int NOT_HERE = 7;                // I_NOT_HERE — 이곳·이 판에서는 못함
        /// <summary>
        /// Its ReasonText holds a C-style %d placeholder, as do LOW_LEVEL, SOCIAL_MUTED and
        /// SOCIAL_LIMIT. string.Format ignores %d, so the number must be put in by replacing that
        /// token; for example, 500 turns "%d 필요합니다." into "500 필요합니다.".
        /// </summary>
        public const int NO_GOLD = 8;                 // I_NO_GOLD — 돈 모자람(필요 수 동반)
        public const int BAG_FULL = 9;                // I_BAG_FULL — 자루 가득 참
        public const int NOT_LEADER = 10;             // I_NOT_LEADER — 대장만 할 수 있음
        public const int LOW_LEVEL = 11;              // I_LOW_LEVEL — 등급 모자람(필요 수 동반)
        public const int LOW_SKILL = 12;              // I_LOW_SKILL — 솜씨 부족
        public const int UNID = 13;                   // I_UNID — 아직 알아보지 않은 물건(감정 마치기 필요)
        public const int BOUND = 14;                  // I_BOUND — 묶임이라 넘길 수 없음
        public const int NO_MATS = 15;                // I_NO_MATS — 재료 모자람
        public const int REQ = 16;                    // I_REQ — 능력치 조건 못 채움
        public const int CLOSED = 17;                 // I_CLOSED — 닫힘
        public const int STATE = 18;                  // I_STATE — 지금은 할 수 없는 일
        public const int SOCIAL_OFFLINE = 4000;       // 상대가 접속 중 아님
        public const int SOCIAL_MUTED = 4001;         // 말하기 막힘
        public const int SOCIAL_NOT_MEMBER = 4002;    // 들어가 있지 않은 대화
        public const int SOCIAL_TEXT = 4003;          // 빈 글·한계 넘긴 글
        public const int SOCIAL_LIMIT = 4004;         // 한도의 사람 수
        public const int SOCIAL_ALREADY = 4005;       // 이미 그렇게 되어 있음(요청·친구)
        /// <summary>
        /// Its text tells the user to resend the name with @ and a server appended.
        /// </summary>
        public const int SOCIAL_AMBIGUOUS = 4006;     // 같은 이름이 여럿
        public const int SOCIAL_TOKEN = 4007;         // 접속 확인 다시 하는 중
        public const int SOCIAL_ROLE = 4008;          // 직책 맞지 않음
    }

    /// conn.deny의 code 값.
    public static class Deny
    {
        /// <summary>
        /// The codes are not contiguous, since 3, 6, 10 and 11 are unused here. All of them fit the
        /// U8 code field of conn.deny, which also carries a U16 wait_sec and a STR(200) text.
        /// </summary>
        public const int VERSION = 1;   // C_VERSION
        public const int TOKEN = 2;     // C_TOKEN
        public const int DUP = 4;       // C_DUP
        public const int BAD = 5;       // C_BAD
        public const int FLOOD = 7;     // C_FLOOD
        public const int MAINT = 8;     // C_MAINT
        public const int ADMIN = 9;     // C_ADMIN
        public const int NOSESSION = 12; // C_NOSESSION — sess.resume 대상 세션 없음
        public const int BAN = 13;      // C_BAN — 계정 정지
    }
}
