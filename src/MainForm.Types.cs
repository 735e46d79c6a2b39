/*
 * Nested helper types for the main form: a four-value status, launcher phases, and two plain
 * structs, one with sequential layout.
 */
using System.Windows.Forms;

namespace AlmeRen;

public sealed partial class MainForm : Form
{
    enum FState { Out, Loading, Error, Ok }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct LastInput { public uint Size; public uint Time; }

    enum Phase { Checking, Install, Down, Update, Play, Running }

    struct RECT { public int L, T, R, B; }
}
