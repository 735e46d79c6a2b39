/*
 * The shell's link object (CLSID_ShellLink), made through COM; Setup.Shortcut casts it to the
 * link and persist-file interfaces that it declares.
 */
using System.Runtime.InteropServices;

namespace AlmeRen;

[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink { }
