// 소셜 코덱 3판 — 묶음에서 넘어온 소셜 회선의 장부를 읽고 쓴다.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AlmeRen;

/// <summary>
/// 소셜 코덱 3판의 읽기 · 쓰기. 칸·줄·형 정보는 SProto 에서 온다 — 여기엔
/// 코덱 틀(형 코드 · 묶음 표시 · 옵코드 자리 · 응답 틀)만 있다.
/// </summary>
public static class SCodec {
    /// <summary>
    /// Thrown for malformed incoming bytes: short input, bad lengths, unknown opcodes, bad text or
    /// trailing bytes. Bad tables and bad values to write raise ArgumentException instead.
    /// VectorTest's decode_fail check counts only this type as the expected failure.
    /// </summary>
    public sealed class FormatError : Exception { public FormatError(string m) : base(m) {} }

    /// <summary>
    /// Result block carried by every reply. Rsn 0 means success, and only then does a reply carry
    /// its body fields.
    /// </summary>
    public sealed record Res(int Rsn, long Arg, string Name) {
        public bool Ok => Rsn == SProto.Reason.OK;
        public static readonly Res OK = new(0, 0, "");
        /// <summary>
        /// Expects rsn and arg boxed as long and name as a string, the shapes Rd returns for
        /// integer and text fields; any other shape throws InvalidCastException.
        /// </summary>
        public static Res Of(IReadOnlyDictionary<string, object?> f)
            => new((int)(long)f["rsn"]!, (long)f["arg"]!, (string)f["name"]!);
        public Dictionary<string, object?> Fields() => new() {
            ["rsn"] = Rsn, ["arg"] = Arg, ["name"] = Name };
    }
    /// <summary>
    /// One shared empty dictionary stands for "no fields" in error replies and null structs.
    /// Callers must not add to it, because every user of it would see the change.
    /// </summary>
    public static readonly Dictionary<string, object?> NoArgs = new();

    // ── 코덱 틀 ─────────────────────────────────────────────────────
    private static readonly Dictionary<int, SProto.Line> c2sOp = new(), s2cOp = new();
    /// <summary>
    /// Both directions are indexed by opcode for decoding and by name for encoding. The static
    /// constructor fills them once, and after that they are only read.
    /// </summary>
    private static readonly Dictionary<string, SProto.Line> c2sName = new(), s2cName = new();
    public static SProto.Line C2S(string name) => c2sName.TryGetValue(name, out var l)
        ? l : throw new ArgumentException("소셜 C2S 표에 없는 줄 " + name);
    public static SProto.Line S2C(string name) => s2cName.TryGetValue(name, out var l)
        ? l : throw new ArgumentException("소셜 S2C 표에 없는 줄 " + name);

    /// <summary>
    /// A later line with the same opcode or name overwrites an earlier one in these maps, so each
    /// opcode and name should appear once per table.
    /// </summary>
    static SCodec() {
        foreach (var l in SProto.C2S) { c2sOp[l.Op] = l; c2sName[l.Name] = l; }
        foreach (var l in SProto.S2C) { s2cOp[l.Op] = l; s2cName[l.Name] = l; }
    }

    /// <summary>
    /// True for any opcode with reply bit 15 set, and for any other opcode whose high byte is
    /// neither 0x01 nor 0x60. For example, 0x0105 and 0x6002 give false, while 0x8105 and 0x0203
    /// give true.
    /// </summary>
    public static bool Counted(int op) =>
        (op & SProto.ReplyBit) != 0 || op >> 8 is not (0x01 or 0x60);

    // ── 형 정보 ─────────────────────────────────────────────────────
    private enum K { U8, U16, U32, U64, Bool, Str, Asc, Raw, Arr, Struct, Rec }
    /// <summary>
    /// Max is the rune limit for Str, the byte limit for Asc, the exact byte length for Raw and the
    /// element limit for Arr. Sub and Names run in parallel for Struct and Rec.
    /// </summary>
    private sealed record Ty(K K, int Max = 0, Ty[]? Sub = null, string Rec = "",
        bool Big = false, string[]? Names = null);
    /// <summary>
    /// Parsed types, keyed by their notation text. Access is guarded by locking the dictionary
    /// itself, because parsing recurses through Type.
    /// </summary>
    private static readonly Dictionary<string, Ty> tys = new();
    private static readonly Dictionary<string, string[]> noStructs = new();

    /// <summary>
    /// path is the column name or dotted path used to look up STRUCT field names in structs. A null
    /// structs falls back to an empty table, so a STRUCT parsed without one throws.
    /// </summary>
    private static Ty Type(string t, string path = "",
        Dictionary<string, string[]>? structs = null) {
        // ★ 이름이 있는 STRUCT는 path에 따라 칸 이름이 달라 캐시하지 않는다.
        bool cache = !t.Contains("STRUCT(");
        // The lock is reentrant, so the recursive Parse → Type calls on the same thread do not
        // deadlock.
        lock (tys) {
            if (cache && tys.TryGetValue(t, out var c)) return c;
            var g = Parse(t, path, structs ?? noStructs);
            if (cache) tys[t] = g;
            return g;
        }
    }

    /// <summary>
    /// Layouts are keyed by the line plus the request/body choice, so each side of a line is
    /// resolved only once.
    /// </summary>
    private static readonly Dictionary<(SProto.Line, bool), (string, Ty)[]> lays = new();
    // 줄의 칸 이름 둘을 맞춘 짝들 — 요청은 Cols · Req, 응답 본문은 BodyCols · Body.
    private static (string, Ty)[] Lay(SProto.Line l, bool body = false) {
        // Lay takes this lock and then Type takes the tys lock, always in that order.
        lock (lays) {
            if (lays.TryGetValue((l, body), out var v)) return v;
            var req = body ? l.Body : l.Req;
            var cols = body ? l.BodyCols : l.Cols;
            var st = body ? l.BodyStructs : l.Structs;
            if (cols.Length != req.Length)
                throw new ArgumentException($"{l.Name}: 칸 이름 {cols.Length} ≠ 칸 {req.Length}");
            // Each column's type is parsed with the column name as its path, which is where named
            // STRUCT fields begin. For example, a column peer of type STRUCT(U32,STR(20)) needs a
            // two-name entry under peer.
            return lays[(l, body)] = req.Select((t, i) => (cols[i], Type(t, cols[i], st))).ToArray();
        }
    }

    // 형 표기 재귀 구문분석.
    // ★ 이름이 있는 STRUCT의 칸 이름은 path.칸 으로 붙여 아래로 내려간다.
    private static Ty Parse(string t, string path, Dictionary<string, string[]> structs) {
        int N(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        // Splits only on commas at depth zero. The inside of ARR(STRUCT(U8,U16),4) becomes
        // STRUCT(U8,U16) and 4.
        List<string> SplitTop(string s) {
            var xs = new List<string>(); int d = 0, start = 0;
            for (int i = 0; i < s.Length; i++) {
                if (s[i] == '(') d++; else if (s[i] == ')') d--;
                else if (s[i] == ',' && d == 0) { xs.Add(s[start..i]); start = i + 1; }
            }
            xs.Add(s[start..]); return xs;
        }
        int i0 = t.IndexOf('(');
        // Only name(...) forms reach the composite switch; anything else is looked up as a plain
        // name below.
        if (i0 > 0 && t.EndsWith(')')) {
            var name = t[..i0]; var g = SplitTop(t[(i0 + 1)..^1]);
            switch (name) {
                case "STR": return new(K.Str, N(g[0]));
                case "ASC": return new(K.Asc, N(g[0]));
                case "RAW": return new(K.Raw, N(g[0]));
                // The element type comes first and the limit second. The path passes down
                // unchanged, so a STRUCT element takes its names from the array column's entry.
                case "ARR": return new(K.Arr, N(g[1]), new[] { Type(g[0], path, structs) });
                case "STRUCT": {
                    // The name count must equal the member count. Members get dotted paths such as
                    // peer.name, so nested named structs need their own entries.
                    if (!structs.TryGetValue(path, out var nm) || nm.Length != g.Count)
                        throw new ArgumentException($"소셜 코덱: 묶음 {path}({t})의 칸 이름이 표에 없음");
                    return new(K.Struct, Sub: g.Select((x, i) => Type(x, path + "." + nm[i], structs)).ToArray(), Names: nm);
                }
            }
            throw new ArgumentException("소셜 코덱: 모르는 형 " + t);
        }
        switch (t) {
            case "U8": return new(K.U8); case "U16": return new(K.U16); case "U32": return new(K.U32);
            case "U64": return new(K.U64, Big: true); case "BOOL": return new(K.Bool);
            // 별칭: 뿌리의 형으로 풀고, UID만 Big 표시를 단다.
            case var _ when SProto.Types.TryGetValue(t, out var root):
                var a = Type(root, t, SProto.TypeStructs);
                return t == "UID" ? a with { Big = true } : a;
            default:
                // Record fields are parsed with no path and the empty struct-name table, so a
                // named STRUCT inside a record field throws.
                if (SProto.Records.TryGetValue(t, out var rc))
                    return new(K.Rec, Sub: rc.Select(f => Type(f.Type)).ToArray(), Rec: t,
                        Names: rc.Select(f => f.Name).ToArray());
                throw new ArgumentException("소셜 코덱: 모르는 형 " + t);
        }
    }

    // 범위 안의 정수 값. bool 은 1/0, null 은 0.
    private static ulong UInt(object? v, ulong max) {
        // Booleans map to 1 and 0, and null maps to 0. Negative signed values and any other type,
        // such as strings or doubles, are rejected as not integers.
        var n = v switch { null => 0ul, bool b => b ? 1ul : 0, ulong u => u, long l when l >= 0 => (ulong)l,
            int i when i >= 0 => (ulong)i, uint u => u, ushort u => u, byte u => u,
            _ => throw new ArgumentException($"정수가 아님 {v}") };
        // For example, 300 given for a U8 field fails here because 300 > 255; it is not wrapped to
        // 44.
        if (n > max) throw new ArgumentException($"범위 밖 {n} > {max}");
        return n;
    }

    // 값 하나 쓰기.
    private static void Wr(W w, Ty t, object? v) {
        switch (t.K) {
            case K.U8: w.B.Add((byte)UInt(v, 0xFF)); break;
            case K.U16: w.U16((int)UInt(v, 0xFFFF)); break;
            case K.U32: w.U32((uint)UInt(v, 0xFFFFFFFF)); break;
            case K.U64: w.U64(UInt(v, ulong.MaxValue)); break;
            // Accepts true, false or null directly; any other value must be an integer equal to 0
            // or 1.
            case K.Bool: w.B.Add(v is true ? (byte)1 : v is null or false ? (byte)0 : (byte)UInt(v, 1)); break;
            case K.Str: {
                string s = v switch { string x => x, null => "", _ => throw new ArgumentException("글이 아님") };
                if (new StringInfo(s).LengthInTextElements > t.Max
                    || s.EnumerateRunes().Count() > t.Max) throw new ArgumentException($"글자 수 상한 {t.Max} 넘음");
                var bytes = Encoding.UTF8.GetBytes(s);   // 한글이 끼이면 바이트 수로 센다
                // The length prefix counts UTF-8 bytes, not characters, so two Hangul syllables
                // give a prefix of 6.
                w.U16(bytes.Length); w.B.AddRange(bytes); break;
            }
            case K.Asc: {
                string s = v switch { string x => x, null => "", _ => throw new ArgumentException("글이 아님") };
                if (s.Length > t.Max) throw new ArgumentException($"바이트 상한 {t.Max} 넘음");
                // Only printable ASCII 0x20–0x7E is allowed. The decoder applies the same range,
                // so control characters never round-trip.
                foreach (var c in s) if (c < ' ' || c > '~') throw new ArgumentException("ASC 범위 밖 글자");
                w.U16(s.Length); foreach (var c in s) w.B.Add((byte)c); break;
            }
            // RAW has no length prefix; its size comes from the type alone.
            case K.Raw: w.B.AddRange(RawOf(t.Max, v)); break;
            case K.Arr: {
                var xs = v switch {
                    System.Collections.IList x => x,
                    null => Array.Empty<object?>(),
                    _ => throw new ArgumentException("배열이 아님") };
                // The count is written as a U16 before the elements. A null value writes an empty
                // array.
                if (xs.Count > t.Max) throw new ArgumentException($"원소 수 상한 {t.Max} 넘음");
                w.U16(xs.Count); foreach (var x in xs) Wr(w, t.Sub![0], x); break;
            }
            case K.Struct: case K.Rec: {
                // Typed records are first flattened to name-to-value dictionaries, so one loop
                // writes both typed values and raw dictionaries. A null value writes every member
                // in its zero or empty form.
                var r = v switch {
                    SProto.Card c => c.Fields(), SProto.Conv c => c.Fields(),
                    SProto.ChatMsg c => c.Fields(), SProto.Group c => c.Fields(),
                    Res r2 => r2.Fields(),
                    IReadOnlyDictionary<string, object?> d => d,
                    _ when v is null => NoArgs,
                    _ => throw new ArgumentException("구조체가 아님(칸 이름 → 값)") };
                // Members are written in type order, not dictionary order. A missing member is
                // written as null, so only top-level fields demand exact keys.
                for (int i = 0; i < t.Sub!.Length; i++)
                    Wr(w, t.Sub[i], r.TryGetValue(t.Names![i], out var f) ? f : null);
                break;
            }
        }
    }

    // RAW(n) 의 입력: 길이 n 의 바이트열이나 16진 글('-' 는 무시).
    // 빈 글 = 그 칸이 비었다(모두 0).
    private static byte[] RawOf(int n, object? v) {
        // A byte array must already be exactly n bytes long.
        if (v is byte[] bs) { if (bs.Length != n) throw new ArgumentException($"RAW({n}) 길이 {bs.Length}"); return bs; }
        var h = (v as string ?? "").Replace("-", "");
        // Null, non-string or dash-only input yields n zero bytes.
        if (h == "") return new byte[n];
        // The hex must give exactly n bytes; RAW(16), for example, needs 32 digits once dashes are
        // removed. Non-hex digits make Convert.FromHexString throw FormatException.
        if (h.Length != n * 2) throw new ArgumentException($"RAW({n}) 글 길이");
        return Convert.FromHexString(h);
    }

    // 128비트 이름표 → 다듬은 글. 모두 0x00 = 빈 글.
    private static string UuidText(byte[] b) {
        if (b.All(x => x == 0)) return "";
        var h = Convert.ToHexString(b).ToLowerInvariant();
        // Groups the 32 lowercase digits as 8-4-4-4-12, a form RawOf accepts back after stripping
        // the dashes.
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }

    // 쓰기 몸통: 칸 이름 → 값 사전.
    private static byte[] Fields(W w, (string, Ty)[] lay, IReadOnlyDictionary<string, object?> args, string name) {
        // The count check plus the per-name lookup means extra, missing or misspelled keys all
        // fail before anything is written.
        if (args.Count != lay.Length) throw new ArgumentException($"{name}: 칸 수 {args.Count} ≠ {lay.Length}");
        foreach (var (k, t) in lay) {
            if (!args.TryGetValue(k, out var v)) throw new ArgumentException(name + ": 칸 " + k + " 가 없음");
            // Rewraps write errors with the line and column name, so a failure points to its
            // field.
            try { Wr(w, t, v); } catch (ArgumentException e) { throw new ArgumentException($"{name} 칸 {k}: {e.Message}"); }
        }
        return w.B.ToArray();
    }

    /// <summary>
    /// Only lines whose name is in the C2S table can be encoded. The result is the opcode, then the
    /// sequence for requests, then the fields in layout order.
    /// </summary>
    public static byte[] Encode(SProto.Line l, uint seq, Dictionary<string, object?> args) {
        if (!c2sName.ContainsKey(l.Name)) throw new ArgumentException("C2S 표에 없는 줄 " + l.Name);
        var w = new W(); w.U16(l.Op);
        if (l.Kind == SProto.LineKind.Req) w.U32(seq);                // 질문만 푯말 4B
        var msg = Fields(w, Lay(l), args, l.Name);
        // This is the same 4096-byte limit that DecodeC2S enforces.
        if (msg.Length > SProto.FrameMaxC2S) throw new ArgumentException($"{l.Name}: 프레임 {msg.Length}B > 4096B");
        return msg;
    }
    /// <summary>
    /// Notifications pass sequence 0; it is written only if the named line is a request.
    /// </summary>
    public static byte[] Notify(string name, Dictionary<string, object?> args) => Encode(C2S(name), 0, args);

    public static byte[] EncodeReply(SProto.Line l, uint seq, Res res, Dictionary<string, object?> body) {
        if (l.Kind != SProto.LineKind.Req) throw new ArgumentException(l.Name + " 은 요청 줄이 아님");
        // A reply reuses the request opcode with bit 15 set, then echoes the request's sequence
        // and writes the result block.
        var w = new W(); w.U16(l.Op | SProto.ReplyBit); w.U32(seq); Wr(w, Type("RES"), res);
        // An error reply ends after the result block, and body is neither checked nor written.
        // This matches DecodeS2C, which reads no body when Rsn is nonzero.
        return res.Ok ? Fields(w, Lay(l, body: true), body, l.Name) : w.B.ToArray();
    }
    public static byte[] EncodePush(string name, Dictionary<string, object?> args) {
        // Pushes carry no sequence: just the opcode, then the fields.
        var l = S2C(name); var w = new W(); w.U16(l.Op);
        return Fields(w, Lay(l), args, l.Name);
    }

    /// <summary>묶음 짐 하나를 프레임들로 나눈다. 묶음이 아니면 그 짐 하나를 그대로 돌려준다.</summary>
    public static List<byte[]> Split(byte[] msg) {
        if (msg.Length < 2) throw new FormatError("모자란 바이트");
        // With a nonzero opcode, the message is a single frame and is returned unchanged.
        if (BinaryPrimitives.ReadUInt16LittleEndian(msg) != SProto.BundleOp) return new() { msg };      // 옵코드 0x0000 = 묶음 표시
        // After the zero marker, a bundle is a repeated [U16 length][frame]. For example, 00 00 03
        // 00 05 01 07 gives one 3-byte frame 05 01 07, and a bare 00 00 gives an empty list.
        var frames = new List<byte[]>(); int i = 2;
        while (i < msg.Length) {
            if (i + 2 > msg.Length) throw new FormatError("묶음 길이 칸이 모자람");
            int n = BinaryPrimitives.ReadUInt16LittleEndian(msg.AsSpan(i)); i += 2;
            // Each frame needs at least its 2-byte opcode and must fit inside the message.
            if (n < 2 || i + n > msg.Length) throw new FormatError("묶음 프레임 길이");
            var f = msg.AsSpan(i, n).ToArray();
            // Nested bundles are rejected, so one split always yields plain frames.
            if (BinaryPrimitives.ReadUInt16LittleEndian(f) == SProto.BundleOp) throw new FormatError("묶음 안의 묶음");
            frames.Add(f); i += n;
        }
        return frames;
    }

    private ref struct R {                          // ref struct: remaining 상태가 값 사본으로 새지 않는다
        private readonly ReadOnlySpan<byte> b; public int I;
        public R(ReadOnlySpan<byte> b) { this.b = b; I = 0; }
        public bool End => I == b.Length;
        /// <summary>
        /// Every read goes through Take, so running past the end raises FormatError rather than a
        /// span index exception.
        /// </summary>
        private ReadOnlySpan<byte> Take(int n) {
            if (I + n > b.Length) throw new FormatError("모자란 바이트");
            var r = b.Slice(I, n); I += n; return r;
        }
        public byte U8() => Take(1)[0];
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public byte[] Bytes(int n) => Take(n).ToArray();
    }

    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, which lets malformed text
    /// surface as FormatError.
    /// </summary>
    private static readonly Encoding strict = new UTF8Encoding(false, true);

    /// <summary>
    /// Reads one value at r's position and advances that position. Integers up to U32 come back
    /// boxed as long and U64 as ulong, the same shapes JTy builds, so SameV can compare them.
    /// </summary>
    private static object? Rd(ref R r, Ty t) {
        switch (t.K) {
            case K.U8: return (long)r.U8();
            case K.U16: return (long)r.U16();
            case K.U32: return (long)r.U32();
            case K.U64: return r.U64();
            // Only 0 and 1 are valid; any other byte fails rather than counting as true.
            case K.Bool: { var v = r.U8(); return v == 0 ? false : v == 1 ? true : throw new FormatError("BOOL 값"); }
            case K.Str: {
                var bytes = r.Bytes(r.U16());
                string s;
                try { s = strict.GetString(bytes); } catch (DecoderFallbackException) { throw new FormatError("UTF-8 아님"); }
                // The limit is checked on runes after decoding, so the byte length may exceed Max.
                if (s.EnumerateRunes().Count() > t.Max) throw new FormatError($"글자 수 상한 {t.Max} 넘음");
                return s;
            }
            case K.Asc: {
                // The length is checked against the limit before the bytes are taken.
                int n = r.U16(); if (n > t.Max) throw new FormatError($"바이트 상한 {t.Max} 넘음");
                var bytes = r.Bytes(n);
                foreach (var c in bytes) if (c < 32 || c > 126) throw new FormatError("ASC 범위 밖 바이트");
                return Encoding.ASCII.GetString(bytes);
            }
            case K.Raw: {
                var bytes = r.Bytes(t.Max);
                return t.Max == 16 ? UuidText(bytes) : bytes;     // 16(이름표) → 다듬은 글, 나머지는 바이트열
            }
            case K.Arr: {
                // The count is limited before allocating, so a large prefix cannot allocate more
                // than Max elements.
                int n = r.U16(); if (n > t.Max) throw new FormatError($"원소 수 상한 {t.Max} 넘음");
                var xs = new object?[n];
                for (int i = 0; i < n; i++) xs[i] = Rd(ref r, t.Sub![0]);
                return xs;
            }
            default: { // Struct / Rec
                var d = new Dictionary<string, object?>(t.Sub!.Length);
                // Members land in a dictionary keyed by the type's names, the shape that Wr and
                // Res.Of accept.
                for (int i = 0; i < t.Sub.Length; i++) d[t.Names![i]] = Rd(ref r, t.Sub[i]);
                return d;
            }
        }
    }
    /// <summary>
    /// Reads the columns in layout order into a name-to-value dictionary, the inverse of Fields.
    /// </summary>
    private static Dictionary<string, object?> RdFields(ref R r, (string, Ty)[] lay) {
        var d = new Dictionary<string, object?>(lay.Length);
        foreach (var (k, t) in lay) d[k] = Rd(ref r, t);
        return d;
    }

    // 받는 쪽 파서. 꼬리 바이트가 남으면 FormatError.
    public sealed record Frame(SProto.Line Line, bool Reply, uint Seq, Res? Res, Dictionary<string, object?> Args);
    public static Frame DecodeS2C(byte[] f) {
        if (f.Length > SProto.FrameMaxS2C) throw new FormatError("프레임 상한(S2C)을 넘음"); // 글자수가 아니라 바이트
        var r = new R(f); int op = r.U16();
        Frame fr;
        // Bit 15 separates replies, which are looked up in the request table, from pushes, which
        // are looked up in the S2C table.
        if ((op & SProto.ReplyBit) != 0) {                   // 응답 틀
            // The opcode with bit 15 cleared must name a request line (Kind 0), so replies to any
            // other kind of line are rejected.
            if (!c2sOp.TryGetValue(op & ~SProto.ReplyBit, out var l) || l.Kind != SProto.LineKind.Req)
                throw new FormatError($"표에 없는 응답 옵코드 0x{op:X4}");
            uint seq = r.U32(); var res = Res.Of((Dictionary<string, object?>)Rd(ref r, Type("RES"))!);
            // Failed results carry no body, so Args is the shared empty NoArgs.
            var body = res.Ok ? RdFields(ref r, Lay(l, body: true)) : NoArgs;
            fr = new(l, true, seq, res, body);
        } else {
            if (!s2cOp.TryGetValue(op, out var l)) throw new FormatError($"표에 없는 옵코드(S2C) 0x{op:X4}");
            fr = new(l, false, 0, null, RdFields(ref r, Lay(l)));
        }
        // Every byte must be consumed, so a frame with padding or extra fields fails.
        if (!r.End) throw new FormatError("꼬리 바이트");
        return fr;
    }
    public static Frame DecodeC2S(byte[] f) {
        if (f.Length > SProto.FrameMaxC2S) throw new FormatError("프레임 상한(C2S)을 넘음");
        var r = new R(f); int op = r.U16();
        // Client frames never have the reply bit set.
        if ((op & SProto.ReplyBit) != 0) throw new FormatError("응답 비트가 켜진 C2S");
        if (!c2sOp.TryGetValue(op, out var l)) throw new FormatError($"표에 없는 옵코드(C2S) 0x{op:X4}");
        // Mirrors Encode: only requests carry the 4-byte sequence, and other kinds report 0.
        uint seq = l.Kind == SProto.LineKind.Req ? r.U32() : 0;
        var args = RdFields(ref r, Lay(l));
        if (!r.End) throw new FormatError("꼬리 바이트");
        return new(l, false, seq, null, args);
    }

    // ── SOCIAL 벡터 점검 ─────────────────────────────────────────────
    public static List<string> VectorTest(string path) {
        // Collects one message per mismatch instead of stopping at the first one. An empty list
        // means every check passed.
        var fails = new List<string>();
        JsonDocument doc;
        // An unreadable file or invalid JSON becomes the only failure reported.
        try { doc = JsonDocument.Parse(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { fails.Add($"벡터 파일 {path}: {e.Message}"); return fails; }
        using (doc) {
            var root = doc.RootElement;
            // Without a social section there is nothing to check, so this is reported alone.
            if (!root.TryGetProperty("social", out var s)) { fails.Add("벡터에 social 칸이 없음"); return fails; }
            // Version 3 and the magic must match. A mismatch is only recorded, and checking
            // continues.
            if (s.GetProperty("version").GetInt32() != SProto.Version || s.GetProperty("magic").GetInt32() != SProto.Magic)
                fails.Add("판 · magic 이 생성물과 다름");
            int frames = 0;
            // Each frame is checked both ways. A c2s frame is encoded from its args and the hex
            // compared, then decoded. An s2c frame is decoded first and its values compared, then
            // encoded again.
            foreach (var fv in s.GetProperty("frames").EnumerateArray()) {
                frames++;
                string dir = fv.GetProperty("dir").GetString()!, line = fv.GetProperty("line").GetString()!;
                string kind = fv.GetProperty("kind").GetString()!, hex = fv.GetProperty("hex").GetString()!;
                string tag = $"{dir} {line} {kind}" + (fv.TryGetProperty("note", out var n2) ? " " + n2.GetString() : "");
                // A failing frame is recorded and the loop goes on; exceptions of any other type
                // still escape VectorTest.
                try {
                    if (dir == "c2s") {
                        var l = C2S(line);
                        var args = JArgs(fv.GetProperty("args"), Lay(l));
                        // The hex is lowercased before comparison, so the vector hex must be
                        // lowercase.
                        string re = Convert.ToHexString(Encode(l, fv.GetProperty("seq").GetUInt32(), args)).ToLowerInvariant();
                        if (re != hex) fails.Add($"{tag}: 인코드 {re} ≠ {hex}");
                        if (!Same(DecodeC2S(Convert.FromHexString(hex)).Args, args)) fails.Add($"{tag}: 디코드한 값이 다름");
                    } else {
                        var got = DecodeS2C(Convert.FromHexString(hex));
                        if (kind == "reply") {
                            var l = C2S(line);                              // 응답 틀은 요청 줄이 쥔다
                            var rv = fv.GetProperty("res");
                            // The result is given as a JSON array of rsn, arg and name, and is
                            // compared with record equality against the decoded Res.
                            var res = new Res(rv[0].GetInt32(), rv[1].GetInt64(), rv[2].GetString()!);
                            var body = res.Ok ? JArgs(fv.GetProperty("args"), Lay(l, body: true)) : NoArgs;
                            if (!(got.Reply && got.Line == l && got.Seq == fv.GetProperty("seq").GetUInt32()
                                  && got.Res == res && Same(got.Args, body))) fails.Add($"{tag}: 디코드한 값이 다름");
                            // Re-encoding uses the decoded sequence, which the check above has
                            // already tied to the vector's seq.
                            string re = Convert.ToHexString(EncodeReply(l, got.Seq, res, body)).ToLowerInvariant();
                            if (re != hex) fails.Add($"{tag}: 다시 인코드 {re} ≠ {hex}");
                        } else {
                            var l = S2C(line); var args = JArgs(fv.GetProperty("args"), Lay(l));
                            if (got.Reply || got.Line != l || !Same(got.Args, args))
                                fails.Add($"{tag}: 디코드한 값이 다름");
                            string re = Convert.ToHexString(EncodePush(line, args)).ToLowerInvariant();
                            if (re != hex) fails.Add($"{tag}: 다시 인코드 {re} ≠ {hex}");
                        }
                    }
                } catch (Exception e) when (e is ArgumentException or FormatError or InvalidOperationException or KeyNotFoundException or FormatException) { fails.Add($"{tag}: " + e.Message); }
            }
            // An empty frame list counts as a failure.
            if (frames == 0) fails.Add("social.frames 가 비었음");
            // ★ 레코드의 바이트 · 복호 점검.
            foreach (var rv in s.GetProperty("records").EnumerateArray()) {
                // Each record vector is written, read back, and then written again from the typed
                // value built from the read result. All three must agree.
                string rec = rv.GetProperty("rec").GetString()!;
                try {
                    // Record args are a JSON object keyed by field name, which JTy's last branch
                    // reads.
                    var args = (Dictionary<string, object?>)JVal(rv.GetProperty("args"), rec)!;
                    var w = new W(); Wr(w, Type(rec), args);
                    string re = Convert.ToHexString(w.B.ToArray()).ToLowerInvariant();
                    if (re != rv.GetProperty("hex").GetString()) fails.Add($"레코드 {rec}: {re} ≠ {rv.GetProperty("hex").GetString()}");
                    var rr = new R(Convert.FromHexString(rv.GetProperty("hex").GetString()!));
                    var back = Rd(ref rr, Type(rec));
                    // The read must consume every byte and give back the same values.
                    if (!rr.End || !SameV(back, args)) fails.Add($"레코드 {rec}: 디코드한 값이 다름");
                    // ★ 복호 값을 형 있는 값으로 다시 씌워 같은 바이트가 나오는지.
                    object typed = rec switch {
                        "Card" => SProto.Card.Of((Dictionary<string, object?>)back!),
                        "Conv" => SProto.Conv.Of((Dictionary<string, object?>)back!),
                        "ChatMsg" => SProto.ChatMsg.Of((Dictionary<string, object?>)back!),
                        "Group" => SProto.Group.Of((Dictionary<string, object?>)back!),
                        _ => throw new ArgumentException("생성물에 형 있는 값이 없는 레코드 " + rec) };
                    var w2 = new W(); Wr(w2, Type(rec), typed);
                    if (!w2.B.SequenceEqual(w.B)) fails.Add($"레코드 {rec}: 형 있는 값으로 다시 쓴 바이트가 다름");
                } catch (Exception e) when (e is ArgumentException or FormatError or InvalidCastException) { fails.Add($"레코드 {rec}: {e.Message}"); }
            }
            // Each decode_fail vector must make the decoder throw FormatError. A clean decode is a
            // failure, and other exceptions are not caught here.
            foreach (var fv in s.GetProperty("decode_fail").EnumerateArray()) {
                var h = Convert.FromHexString(fv.GetProperty("hex").GetString()!);
                try {
                    if (fv.GetProperty("dir").GetString() == "c2s") DecodeC2S(h); else DecodeS2C(h);
                    fails.Add("디코딩 실패여야 함: " + fv.GetProperty("note").GetString());
                } catch (FormatError) { }
            }
        }
        return fails;
    }

    // 벡터의 args(칸 순서 배열) → 칸 이름 사전(형에 맞는 값).
    private static Dictionary<string, object?> JArgs(JsonElement a, (string, Ty)[] lay) {
        // Vector args list their values in column order and are matched by position to the layout.
        var d = new Dictionary<string, object?>(lay.Length);
        if (a.GetArrayLength() != lay.Length)
            throw new ArgumentException($"벡터 칸 수 {a.GetArrayLength()} ≠ {lay.Length}");
        for (int i = 0; i < lay.Length; i++) d[lay[i].Item1] = JTy(a[i], lay[i].Item2, lay[i].Item1);
        return d;
    }
    // 레코드 값 → 칸 이름 사전. 형 보기에 레코드 이름을 넘긴다.
    private static object? JVal(JsonElement e, string t) => JTy(e, Type(t), t);
    // 벡터 값 하나 → 형에 맞는 값.
    private static object? JTy(JsonElement e, Ty t, string name) => t.K switch {
        K.U8 or K.U16 or K.U32 => e.GetInt64(),
        K.U64 => e.GetUInt64(),
        K.Bool => e.GetBoolean(),
        K.Str or K.Asc => e.GetString(),
        K.Raw => t.Max == 16 ? (object?)e.GetString() : Convert.FromHexString(e.GetString()!),
        K.Arr => e.EnumerateArray().Select(x => JTy(x, t.Sub![0], "")).ToArray(),
        K.Struct => e.EnumerateArray().Select((x, i) => (t.Names![i], JTy(x, t.Sub![i], ""))).ToDictionary(p => p.Item1, p => p.Item2),
        _ => t.Names!.Select((nm, i) => (nm, JTy(e.GetProperty(nm), t.Sub![i], ""))).ToDictionary(p => p.Item1, p => p.Item2),
    };
    // 값이 같은지: 사전 · 배열 · 바이트열 · 정수, 그 밖은 Equals.
    private static bool Same(Dictionary<string, object?> a, Dictionary<string, object?> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var w) && SameV(p.Value, w));
    /// <summary>
    /// Integers compare only within the same boxed type, long with long and ulong with ulong.
    /// Anything else falls through to Equals, so strings compare by value.
    /// </summary>
    private static bool SameV(object? a, object? b) => (a, b) switch {
        (Dictionary<string, object?> x, Dictionary<string, object?> y) => Same(x, y),
        (object?[] x, object?[] y) => x.Length == y.Length && x.Zip(y).All(p => SameV(p.First, p.Second)),
        (byte[] x, byte[] y) => x.SequenceEqual(y),
        (long x, long y) => x == y, (ulong x, ulong y) => x == y, _ => Equals(a, b),
    };

    // 쓰기 버퍼. 정수는 LE 로 쓴다.
    private sealed class W {
        /// <summary>
        /// B collects the frame, and t is an 8-byte scratch buffer reused by every write, so one W
        /// must not be shared across threads.
        /// </summary>
        public readonly List<byte> B = new(64);
        private readonly byte[] t = new byte[8];
        /// <summary>
        /// Takes an int and keeps only its low 16 bits; an opcode with bit 15 set, such as 0x8105,
        /// fits unchanged.
        /// </summary>
        public void U16(int v) { BinaryPrimitives.WriteUInt16LittleEndian(t, (ushort)v); B.AddRange(t.AsSpan(0, 2).ToArray()); }
        public void U32(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(t, v); B.AddRange(t.AsSpan(0, 4).ToArray()); }
        public void U64(ulong v) { BinaryPrimitives.WriteUInt64LittleEndian(t, v); B.AddRange(t.AsSpan(0, 8).ToArray()); }
    }
}
