/*
 * Loads the two logo images from embedded resources on first use and caches them; a missing or
 * unreadable resource gives null.
 */
using System;
using System.Drawing;
using System.IO;

namespace AlmeRen;

/// <summary>The product name and its logo images, read from embedded resources.</summary>
internal static class Brand
{
    public const string Name = "VALVINIX";

    static Image? sq, wide;

    static Image? Load(string n)
    {
        try
        {
            using Stream? st = typeof(Brand).Assembly.GetManifestResourceStream(n);
            if (st == null) return null;
            using var img = Image.FromStream(st);
            // Copied into a new Bitmap so the returned image no longer depends on the stream,
            // which is disposed on return.
            return new Bitmap(img);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A null result is not cached, so a missing resource is looked up again on every access.
    /// </summary>
    public static Image? Square => sq ??= Load("brand_square.png");
    public static Image? Wide => wide ??= Load("brand_wide.png");
}
