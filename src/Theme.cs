/*
 * Holds the shared colours and corner radii as static values, and builds the UI fonts from TTF
 * files embedded in the assembly. Fonts.Init must run before Medium, Bold or Black can use the
 * embedded faces; before that, or when a face fails, each one falls back to a named system face.
 * Each loaded face is registered both with a PrivateFontCollection and as a GDI memory font, and
 * its memory and collection are held in static lists for the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace AlmeRen;

/// <summary>
/// The dark look shared by every window: gold is the identity, red is the action.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// Corner radii, largest for panels and smallest for slots.
    /// </summary>
    public const float RPanel = 4f;
    public const float RBtn = 3f;
    public const float RSlot = 2f;

    /// <summary>
    /// Example: H(0xECE4D6) gives R 236, G 228, B 214 at alpha 255; a sets alpha separately.
    /// </summary>
    static Color H(int rgb, int a = 255) => Color.FromArgb(a, rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);

    // Ivory, ash and old brass scale; reading on dark even at the faintest step.
    public static readonly Color Tx = H(0xECE4D6);                  // body text
    public static readonly Color Tx2 = H(0xA39B8E);                 // meta and cold text
    public static readonly Color Tx3 = H(0x6F695F);                 // placeholders and captions
    public static readonly Color Gold = H(0xC9A46A);                // identity: frames, lines, rank
    public static readonly Color GoldHi = H(0xE2C48E);              // gold latch and highlight
    // Old bone, not pure white.
    public static readonly Color Bone = H(0xD9C39A);
    public static readonly Color Red = H(0xB8322A);                 // action: play and +1
    public static readonly Color RedHi = H(0xE0483C);               // red highlight
    public static readonly Color RedDk = H(0x6E1612);               // press and shade
    public static readonly Color RedTx = H(0xE58A7F);               // error text
    public static readonly Color Ok = H(0x7FB36A);                  // installed
    public static readonly Color Busy = H(0xD6A443);                // downloading

    /// <summary>
    /// White at low alpha over whatever lies beneath: 0x17 is 23 of 255, about 9%, and Edge2's 0x33
    /// is 51, 20%.
    /// </summary>
    public static readonly Color Edge = Color.FromArgb(0x17, 255, 255, 255);
    public static readonly Color Edge2 = Color.FromArgb(0x33, 255, 255, 255);
    /// <summary>
    /// The inside of every field: black with 0.35 alpha, so a box never reads
    /// lighter than the panel holding it.
    /// </summary>
    public static readonly Color Well = Color.FromArgb(0x59, 0, 0, 0);
    public static readonly Color Rule = Color.FromArgb(0x1F, 255, 255, 255);   // quiet card line
    public static readonly Color RuleGold = Color.FromArgb(0x8C, 0xC9, 0xA3, 0x6B); // header rule, low alpha

    // One card surface: a gradient from PlateTop to PlateBot, shared by every
    // dialog, so only the outer edge is left for the dialog's own look.
    public static readonly Color PlateTop = Color.FromArgb(0xF7, 0x26, 0x22, 0x1D);
    /// <summary>
    /// Alpha 0xF7 is 247 of 255, so both ends are nearly opaque.
    /// </summary>
    public static readonly Color PlateBot = Color.FromArgb(0xF7, 0x0E, 0x0D, 0x0B);

    public static readonly Color Black = Color.FromArgb(0x02, 0x02, 0x02);         // ID stamp ink
    // Resting state of a key and of the button next to it, and where a pressed
    // key sits.
    public static readonly Color KeyBg = H(0xE9E4DA);
    public static readonly Color KeyTx = H(0x1A1714);
    // Play button at rest: this is how the button is drawn by default.
    public static readonly Color PlayTop = H(0xC3372E);
    public static readonly Color PlayBot = H(0xA52A22);
    public static readonly Color PlayEdge = H(0xCF3F35);
}

/// <summary>
/// Korean text needs Hangul glyphs, which GDI+'s generic sans-serif lacks. The
/// faces loaded from memory keep their own family name, so what is asked for
/// is what draws. If loading fails, the named system faces are used.
/// </summary>
internal static class Fonts
{
    /// <summary>
    /// Each stays null until Init loads it; the tuple holds the family and the style to request
    /// from it.
    /// </summary>
    static (FontFamily, FontStyle)? medium, bold, black;
    /// <summary>
    /// Buffers from AllocCoTaskMem are never freed, because the memory fonts point into them.
    /// </summary>
    static readonly List<IntPtr> keep = new();
    static readonly List<PrivateFontCollection> pfcs = new(); // keepalive past init

    [DllImport("gdi32.dll")]
    static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, out uint pcFonts);

    // Idempotent; harmless if missing.
    public static void Init()
    {
        // Only medium is the guard: if its load failed it stays null, so a later Init tries all
        // three again.
        if (medium != null) return;
        medium = Load("GmarketSansTTFMedium.ttf");
        bold = Load("GmarketSansTTFBold.ttf");
        black = Load("PirataOne-Regular.ttf");
    }

    /// <summary>
    /// The font memory and its collection stay referenced for the process life.
    /// </summary>
    static (FontFamily f, FontStyle s)? Load(string res)
    {
        try
        {
            using var st = typeof(Fonts).Assembly.GetManifestResourceStream(res);
            if (st == null) return null;
            var bytes = new byte[st.Length];
            st.ReadExactly(bytes);
            // AddMemoryFont takes a pointer, so the bytes go to unmanaged memory that must outlive
            // the collection.
            IntPtr p = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            keep.Add(p);
            var pfc = new PrivateFontCollection();
            pfcs.Add(pfc); // keepalive after return; see field note
            pfc.AddMemoryFont(p, bytes.Length);
            // Also registers the same bytes as a process-private GDI font; the result and font
            // count are ignored, and a missing entry point is skipped.
            try { AddFontMemResourceEx(p, (uint)bytes.Length, IntPtr.Zero, out _); }
            catch (EntryPointNotFoundException) { }
            // An empty collection throws IndexOutOfRangeException here, which the catch turns into
            // null.
            var fam = pfc.Families[0];
            // A face without a Regular style is requested as Bold, for example a bold-only file.
            var style = fam.IsStyleAvailable(FontStyle.Regular)
                ? FontStyle.Regular : FontStyle.Bold;
            return (fam, style);
        }
        catch (Exception e) when (e is ArgumentException or IOException or ExternalException
            or IndexOutOfRangeException or DllNotFoundException)
        {
            return null;
        }
    }

    // A family that fails to build falls back to the named system face.
    static Font Make((FontFamily f, FontStyle s)? f, float px, string fallback,
        FontStyle fbStyle = FontStyle.Regular)
    {
        // An ArgumentException from the Font constructor, such as an unsupported style, drops
        // through to the system face.
        if (f is { } v)
            try { return new Font(v.f, px, v.s, GraphicsUnit.Pixel); }
            catch (ArgumentException) { }
        // Both paths size the font in pixels, so px means the same either way.
        return new Font(fallback, px, fbStyle, GraphicsUnit.Pixel);
    }

    public static Font Medium(float px) => Make(medium, px, "Malgun Gothic");
    public static Font Bold(float px) => Make(bold, px, "Malgun Gothic", FontStyle.Bold);
    /// <summary>
    /// Falls back with Regular style, unlike Bold's fallback.
    /// </summary>
    public static Font Black(float px) => Make(black, px, "Georgia");
}
