/*
 * Debounces one raw guard observation (a debugger, a listed module or program). A sighting counts
 * only from the second one in a row, so a single glitch never sets a beat's bit.
 */
namespace AlmeRen;

/// <summary>규칙: 두 번 연달아 보이면 참이고, 한 번이라도 안 보이면 처음부터 다시 센다.</summary>
sealed class Streak {
    const int Need = 2;
    int run;

    /// <summary>Feeds one raw observation; true while it has been seen Need times in a row.</summary>
    public bool See(bool raw) => (run = raw ? Math.Min(run + 1, Need) : 0) >= Need;
}
