/*
 * Provides console helpers for an interactive setup wizard: colored status lines, prompts with
 * defaults, hidden secret entry, yes/no and numbered choices, and a closing pause. Title, Ok, Warn
 * and Err all go through Color, which puts back the previous foreground color even when the write
 * throws. YesNo and Choose call Ask in a loop until the answer parses. Init should run first so
 * the check marks, crosses and box-drawing rules are written as UTF-8. With redirected input,
 * AskSecret reads a plain line and Pause returns at once.
 */
namespace LordeMex.Agent.Setup;

/// <summary>
/// Kurulum sihirbazının konsol yardımcıları.
/// </summary>
internal static class ConsoleUi
{
    /// <summary>
    /// Any failure to switch encodings is swallowed, so the wizard carries on with the console's
    /// default encoding.
    /// </summary>
    public static void Init()
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.InputEncoding = System.Text.Encoding.UTF8;
        }
        catch { /* Konsol yeniden yönlendirilmiş olabilir */ }
    }

    public static void Title(string s)
    {
        Console.WriteLine();
        // The rule pads the title toward about 60 columns but never drops below three dashes: a
        // 10-character title gets 50 dashes, and a 70-character title gets 3.
        Color(ConsoleColor.Cyan, () => Console.WriteLine("── " + s + " " + new string('─', Math.Max(3, 60 - s.Length))));
    }

    public static void Ok(string s) => Color(ConsoleColor.Green, () => Console.WriteLine("  ✔ " + s));
    public static void Warn(string s) => Color(ConsoleColor.Yellow, () => Console.WriteLine("  ! " + s));
    public static void Err(string s) => Color(ConsoleColor.Red, () => Console.WriteLine("  ✖ " + s));
    public static void Info(string s) => Console.WriteLine("  " + s);

    public static void Color(ConsoleColor c, Action a)
    {
        var prev = Console.ForegroundColor;
        Console.ForegroundColor = c;
        try { a(); } finally { Console.ForegroundColor = prev; }
    }

    public static string Ask(string prompt, string? def = null, bool required = true)
    {
        while (true)
        {
            Console.Write($"  {prompt}" + (string.IsNullOrEmpty(def) ? "" : $" [{def}]") + ": ");
            var v = Console.ReadLine();
            // End of input would otherwise make the loop spin forever, so it is turned into a
            // cancellation for the caller.
            if (v is null) throw new OperationCanceledException("Giriş kapandı");
            v = v.Trim();
            // A non-null default wins on an empty answer even when it is the empty string, so
            // Ask(p, "") returns "" without re-prompting although no brackets are shown.
            if (v.Length == 0 && def is not null) return def;
            if (v.Length > 0 || !required) return v;
        }
    }

    /// <summary>Şifre yankılanmadan okunur.</summary>
    public static string AskSecret(string prompt)
    {
        Console.Write($"  {prompt}: ");
        // ReadKey cannot be used on redirected input, so a whole line is read and trimmed; end of
        // input gives an empty string.
        if (Console.IsInputRedirected) return Console.ReadLine()?.Trim() ?? "";
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            // Each printable key is echoed as a bullet, Backspace erases one bullet with "\b \b",
            // and other control keys are ignored; unlike the redirected path, the result is not
            // trimmed.
            var k = Console.ReadKey(intercept: true);
            if (k.Key == ConsoleKey.Enter) { Console.WriteLine(); return sb.ToString(); }
            if (k.Key == ConsoleKey.Backspace)
            {
                if (sb.Length > 0) { sb.Length--; Console.Write("\b \b"); }
            }
            else if (!char.IsControl(k.KeyChar))
            {
                sb.Append(k.KeyChar);
                Console.Write('•');
            }
        }
    }

    public static bool YesNo(string prompt, bool def = true)
    {
        while (true)
        {
            // The default is passed to Ask as "E" or "H", so pressing Enter picks it, and the
            // capital letter in the hint marks which one it is; Turkish and English answers are
            // accepted, and anything else asks again.
            var v = Ask(prompt + $" ({(def ? "E/h" : "e/H")})", def ? "E" : "H").Trim().ToLowerInvariant();
            if (v is "e" or "evet" or "y" or "yes") return true;
            if (v is "h" or "hayır" or "hayir" or "n" or "no") return false;
        }
    }

    public static int Choose(string prompt, IReadOnlyList<string> options, int def = 0)
    {
        for (var i = 0; i < options.Count; i++) Console.WriteLine($"    {i + 1}) {options[i]}");
        while (true)
        {
            // Options are shown 1-based and the result is 0-based: with three options and def 0,
            // Enter gives "1" and returns 0, while "4" or "x" asks again.
            var v = Ask(prompt, (def + 1).ToString());
            if (int.TryParse(v, out var n) && n >= 1 && n <= options.Count) return n - 1;
        }
    }

    public static void Pause()
    {
        if (Console.IsInputRedirected) return;
        Console.WriteLine();
        Console.Write("  Kapatmak için Enter'a basın…");
        Console.ReadLine();
    }
}
