namespace AlmeRen.Tests;

/// <summary>SCodec (social codec v3), ServerDir's parse and host check, Log.Redact.</summary>
public class CodecTests
{
    static byte[] H(string h) => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
    static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    static Dictionary<string, object?> D(params (string k, object? v)[] kv) => kv.ToDictionary(p => p.k, p => p.v);

    // Job --sproto-test, run as the user runs it: every frame, record and decode_fail vector holds; one changed
    // digit is caught.
    [Fact]
    public void VectorTest_PassesOnTheVectorsAndFailsOnAChangedDigit()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sproto_vectors.json");
        var text = File.ReadAllText(path);
        var bad = text.Replace("\"hex\": \"030115cd5b07\"", "\"hex\": \"030115cd5b08\"");
        Assert.NotEqual(text, bad);
        var dir = UpdaterTests.Install();
        try
        {
            File.WriteAllText(Path.Combine(dir, "bad.json"), bad);
            Assert.Equal(0, UpdaterTests.Run(dir, $"--sproto-test \"{path}\""));
            Assert.Equal(1, UpdaterTests.Run(dir, "--sproto-test bad.json"));
            Assert.Matches("sproto-test 통과(.|\n)*sproto-test 실패", File.ReadAllText(Path.Combine(dir, "launcher.log")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Split_AndCounted()
    {
        var parts = SCodec.Split(H("0000" + "0600034005000000" + "0600054107000000"));
        Assert.Equal(new[] { "034005000000", "054107000000" }, parts.Select(Hex));
        var one = H("034005000000");
        Assert.Same(one, Assert.Single(SCodec.Split(one)));   // not a bundle: the message itself
        Assert.Empty(SCodec.Split(H("0000")));
        // conn.* and sess.* pushes are not counted; other pushes and every reply are
        Assert.False(SCodec.Counted(0x0102));
        Assert.False(SCodec.Counted(0x6001));
        Assert.True(SCodec.Counted(0x6101));
        Assert.True(SCodec.Counted(0xC005));
    }

    // Decode failures not already in sproto_vectors.json's decode_fail (short input, bad length,
    // unknown C2S opcode, reply to a notify, bad UTF-8, trailing bytes, STR/ARR/ASC limits, BOOL 2 are there).
    [Theory]
    [InlineData("split", "00")]                                        // under 2 bytes
    [InlineData("split", "000006")]                                    // length field cut
    [InlineData("split", "0000010005")]                                // frame shorter than an opcode
    [InlineData("split", "00000600034005")]                            // frame runs past the end
    [InlineData("split", "000002000000")]                              // bundle inside a bundle
    [InlineData("s2c", "9960")]                                        // unknown push opcode
    [InlineData("c2s", "0a4201000000ea0300000000000001007f")]          // ASC byte 0x7f
    public void Decode_RefusesMalformedInput(string what, string hex)
        => Assert.Throws<SCodec.FormatError>(() => what == "split" ? SCodec.Split(H(hex)) : what == "c2s"
            ? SCodec.DecodeC2S(H(hex)) : (object)SCodec.DecodeS2C(H(hex)));

    [Fact]
    public void Encode_Limits()
    {
        byte[] Name(string s) => SCodec.Encode(SCodec.C2S("group.create"), 1, D(("kind", 1), ("name", s)));
        Name(new string('가', 24));                                        // STR(24) counts characters, not bytes (72)
        Name(string.Concat(Enumerable.Repeat("😀", 24)));                  // a surrogate pair is one code point
        // 13 combining pairs: 13 text elements but 26 code points > 24
        Assert.Throws<ArgumentException>(() => Name(string.Concat(Enumerable.Repeat("e\u0301", 13))));

        void Bad(string line, params (string, object?)[] kv) => Assert.Throws<ArgumentException>(() => SCodec.Encode(SCodec.C2S(line), 1, D(kv)));
        byte[] Key(string k) => SCodec.Encode(SCodec.C2S("friend.invite"), 1, D(("uid", 1UL), ("key", k)));
        Key(new string('k', 32));
        Bad("friend.invite", ("uid", 1UL), ("key", new string('k', 33)));   // ASC(32) counts bytes
        Bad("friend.invite", ("uid", 1UL), ("key", "a\tb"));                // ASC: printable only
        byte[] Steam(int n) => SCodec.Encode(SCodec.C2S("friend.steam"), 1, D(("part", 0), ("parts", 1), ("steam_ids", new object[n].Select(_ => (object)7UL).ToArray())));
        Steam(400);
        Assert.Throws<ArgumentException>(() => Steam(401));                 // ARR(U64,400)
        Bad("sess.mode", ("mode", 256));                                     // U8 range, not wrapped
        Bad("sess.mode", ("mode", -1));
        Bad("sess.mode", ("mode", 1), ("extra", 2));                         // field count
        Bad("sess.resume", ("magic", 1), ("min_ver", 3), ("ver", 3), ("token", "t"), ("sid", "0123"), ("recv", 0)); // RAW(16) needs 32 digits
    }

    // ── ServerDir ──
    [Theory]
    [InlineData("https://gameworld.example", true)]
    [InlineData("https://evilgameworld.example", false)]     // a mere suffix of a foreign host
    [InlineData("https://u:p@eu.gameworld.example", false)]  // user info
    [InlineData("eu.gameworld.example", false)]              // not absolute
    public void HostOk(string url, bool ok) => Assert.Equal(ok, ServerDir.HostOk(url, "https", ServerDir.GameDomains));

    const string Dir = """
        {"ver":7,"social":"wss://hub.chat-relay.example:18443/social","realms":[
          {"id":"north","servers":[{"id":"n1","meta":"https://n1.gameworld.example:18443/","mode":"pvp","status":"up","load":40},
                                  {"id":"n2","meta":"https://n2.gameworld.example"},
                                  {"id":"n3","meta":"https://n3.gameworld.example.evil.test"},
                                  {"meta":"https://n4.gameworld.example"}, 5]},
          {"id":"west","servers":[{"id":"w1","meta":"http://w1.gameworld.example"}]},
          {"id":"","servers":[{"id":"x","meta":"https://x.gameworld.example"}]},
          {"id":"east","servers":{}},
          {"id":"south","servers":[{"id":"s1","meta":"https://s1.gameworld.example","load":"9"}]}, 7]}
        """;

    [Fact]
    public void Parse_KeepsGoodEntriesAndDropsTheRest()
    {
        var d = ServerDir.Parse(Dir)!;
        Assert.Equal((7L, "wss://hub.chat-relay.example:18443/social"), (d.Ver, d.Social));
        Assert.Equal(new[] { "north", "south" }, d.Realms.Select(r => r.Id));        // west lost its only server
        Assert.Equal(new[] { new ServerDir.Server("n1", "pvp", "https://n1.gameworld.example:18443", "up", 40),
                             new ServerDir.Server("n2", "", "https://n2.gameworld.example", "down", 0) }, d.Realms[0].Servers);
        Assert.Equal(0, d.Realms[1].Servers[0].Load);                                 // a string load
        // without trust the foreign addresses stay
        var all = ServerDir.Parse(Dir, trust: false)!;
        Assert.Equal(new[] { "north", "west", "south" }, all.Realms.Select(r => r.Id));
        Assert.Equal(3, all.Realms[0].Servers.Count);
        Assert.Equal("", ServerDir.Parse("""{"social":"wss://hub.chat-relay.example.evil.test","realms":[]}""")!.Social);
        Assert.Null(ServerDir.Parse("{"));
        Assert.Null(ServerDir.Parse("""{"realms":{}}"""));
        Assert.Null(ServerDir.Parse("[]"));
    }

    [Fact]
    public void PickFindRealmOf()
    {
        var d = ServerDir.Parse(Dir)!;
        Assert.Equal("south", d.Pick("south"));
        Assert.Equal("north", d.Pick("South"));                     // exact match only, else the first
        Assert.Equal("", new ServerDir().Pick("north"));
        Assert.Equal("south", d.RealmOf("s1"));
        Assert.Null(d.RealmOf("w1"));
        Assert.Null(d.Find("west"));
        Assert.Equal("https://n1.gameworld.example:18443", d.AnyMeta);
    }

    [Fact]
    public void Redact_MasksTheValuesOfSecretFlags()
        => Assert.Equal("game.exe token x --handoff *** --lang en +party *** --Auth-Token *** --key",
            Log.Redact("game.exe token x --handoff abc --lang  en +party K1 --Auth-Token t --key"));
}
