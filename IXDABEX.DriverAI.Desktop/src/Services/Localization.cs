using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>Idiomas disponibles. «es» es el idioma de desarrollo del código (sin traducción).</summary>
public sealed record LanguageOption(string Code, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Traducción dinámica: las cadenas en español se traducen vía tabla exacta o plantillas con
/// comodines compiladas desde el propio español, y el visor de UI re-traduce los textos que se
/// generan después (datos de BD) escribiendo con SetCurrentValue (ligaduras XAML intactas).
/// </summary>
public static class Loc
{
    /// <summary>Idiomas entregables.</summary>
    public static readonly IReadOnlyList<LanguageOption> Languages =
    [
        new("es", "Español"),
        new("en", "English"),
        new("fr", "Français"),
        new("de", "Deutsch"),
        new("ru", "Русский"),
        new("pt", "Português"),
        new("it", "Italiano"),
    ];

    public static string Current { get; private set; } = "es";

    private static Dictionary<string, string> _exact = new(StringComparer.Ordinal);
    private static List<(Regex Re, string Tpl, int Params)> _patterns = [];
    private static List<(string Prefix, string Dest)> _prefixes = [];
    private static bool _installed;

    /// <summary>True si la UI está traducida (cualquier cosa que no sea «es» con datos cargados).</summary>
    public static bool IsActive => Current != "es" && _exact.Count > 0;

    // ---------------------------------------------------------------- carga

    public static void Load(string code)
    {
        // Unknown codes fall back to "es". All three tables are cleared before loading, so a
        // failed load never leaves the previous language's entries behind.
        Current = Languages.Any(l => l.Code == code) ? code : "es";
        _exact = new(StringComparer.Ordinal);
        _patterns = [];
        _prefixes = [];
        if (Current == "es") return;

        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"i18n.{Current}.json");
        // With no embedded resource, Current keeps the requested code but IsActive stays false
        // because _exact is empty.
        if (stream == null) return;
        var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        foreach (var (es, dest) in dict)
        {
            if (string.IsNullOrEmpty(dest)) continue;
            // Counts every single-digit placeholder occurrence, {0} to {9}. A key with none is
            // treated as an exact entry.
            var n = Regex.Matches(es, @"\{(\d)\}").Count;
            if (n > 0)
            {
                // Plantilla con comodines ({0}, {1}…): cada comodín del patrón ya escapado pasa
                // a ser un grupo de captura, de modo que «Alarma 3000 rpm» encaja con «Alarma {0} rpm»
                // incluso aunque la variable sea numérica.
                var patSrc = "^" + Regex.Replace(Regex.Escape(es), @"\\\{(\d)\}", m => $"(?<p{m.Groups[1].Value}>.+?)") + "$";
                // Singleline lets a capture span line breaks inside the translated text.
                _patterns.Add((new Regex(patSrc, RegexOptions.Singleline | RegexOptions.CultureInvariant), dest, n));
            }
            else
            {
                _exact[es] = dest;
                // Prefijos "clave/valor-forma": «Plan activo: X» → «Active plan: X».
                if (es.EndsWith(": ", StringComparison.Ordinal) || es.EndsWith("· ", StringComparison.Ordinal))
                    _prefixes.Add((es, dest));
            }
        }
        // Los patrones y prefijos más específicos (más largos) ganan.
        _patterns = _patterns.OrderByDescending(p => p.Re.ToString().Length).ToList();
        // The first match wins in Translate, so longer sources are tried first. For example, "Plan
        // activo: " is tried before a shorter prefix it starts with.
        _prefixes = _prefixes.OrderByDescending(p => p.Prefix.Length).ToList();
    }

    // ---------------------------------------------------------------- traducción

    /// <summary>Marca XAML rápida: <c>{loc:T Texto en español}</c>. Con «es» o sin entrada, devuelve el original.</summary>
    public static string T(string text)
        => text is null ? "" : Translate(text, 0) ?? text;

    /// <summary>Traduce o devuelve null si no hay ninguna entrada (o no es traducible). Acotado.</summary>
    private static string? Translate(string text, int depth)
    {
        // The depth cap bounds the recursion through captures, prefixes and lines to three levels.
        // One-character strings are never translated.
        if (!IsActive || text.Length < 2 || depth > 2) return null;
        if (_exact.TryGetValue(text, out var dest)) return dest;

        // Texto con espacios de borde: clave recortada → se respeta el borde.
        var trimmed = text.Trim();
        // Edge whitespace is kept. For example, "  Guardar " becomes "  " + translation + " ".
        if (trimmed.Length != text.Length && trimmed.Length > 1 && _exact.TryGetValue(trimmed, out var core))
            return text[..text.IndexOf(trimmed[0])] + core + text[(text.IndexOf(trimmed[0]) + trimmed.Length)..];

        // Solo intenta con candidatos que contengan letras (evita costes absurdos).
        if (!text.Any(char.IsLetter)) return null;

        // Only the first matching pattern is used, which is the one with the longest regex source.
        foreach (var (re, tpl, count) in _patterns)
        {
            var m = re.Match(text);
            if (!m.Success) continue;
            var result = tpl;
            for (var i = 0; i < count; i++)
            {
                var v = m.Groups["p" + i].Value;
                // Each captured value is translated too, or kept as is. In "Alarma 3000 rpm",
                // "3000" has no letters and stays "3000".
                result = result.Replace("{" + i + "}", Translate(v, depth + 1) ?? v);
            }
            return result;
        }
        foreach (var (prefix, destPfx) in _prefixes)
        {
            // Only the first, longest matching prefix is applied, and the remainder is translated
            // recursively.
            if (!text.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rest = text[prefix.Length..];
            return destPfx + (Translate(rest, depth + 1) ?? rest);
        }
        if (text.Contains('\n'))
        {
            // Each line is translated on its own. Lines without an entry keep their original text,
            // including any '\r'. Returns null only if no line matched.
            var lines = text.Split('\n');
            var any = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var t = Translate(lines[i].TrimEnd('\r'), depth + 1);
                if (t != null) { lines[i] = t; any = true; }
            }
            return any ? string.Join("\n", lines) : null;
        }
        return null;
    }

    // ---------------------------------------------------------------- visor de UI

    /// <summary>Instala el hook global: al cargar cada ventana (y al cambiar el visual tree) se
    /// traduce su texto. Seguro con ligaduras XAML: escribe con SetCurrentValue, sin romper enlaces.</summary>
    public static void InstallHook()
    {
        // No-op until a translation is active. It runs only once because class handlers cannot be
        // unregistered.
        if (_installed || !IsActive) return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is not Window w) return;
            if (Translate(w.Title, 0) is { } wt) w.SetCurrentValue(Window.TitleProperty, wt);
            // Removing before adding keeps a window that loads again from holding two
            // subscriptions.
            w.LayoutUpdated -= OnLayoutUpdated;   // evita suscripciones dobles (recarga de ventana)
            w.LayoutUpdated += OnLayoutUpdated;
            WalkAll();     // contenido ya construido (re-abrir ventana / idioma cambiado en caliente)
        }));
    }

    private static bool _walkPending;
    private static DateTime _lastWalk;

    /// <summary>El visual tree cambia continuamente durante las animaciones y cada LayoutUpdated
    /// re-caminaría toda la interfaz. Se agrupa a ~8 recorridos/s: los textos nuevos siguen
    /// apareciendo, sin saturar.</summary>
    private static void OnLayoutUpdated(object? sender, EventArgs e)
    {
        // Coalesces bursts of LayoutUpdated into a single pending walk, which WalkAll clears.
        if (_walkPending) return;
        _walkPending = true;
        // This is the rest of a 120 ms window since the last walk. For example, a walk 50 ms ago
        // gives a 70 ms wait, so there are at most about 8 walks per second.
        var wait = TimeSpan.FromMilliseconds(120) - (DateTime.UtcNow - _lastWalk);
        if (wait > TimeSpan.Zero)
        {
            var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = wait };
            // Stopped on its first tick, so each timer fires exactly once.
            timer.Tick += (_, _) => { timer.Stop(); WalkAll(); };
            timer.Start();
        }
        else
        {
            Application.Current?.Dispatcher.BeginInvoke((Action)WalkAll, DispatcherPriority.Render);
        }
    }

    private static void WalkAll()
    {
        _walkPending = false;
        _lastWalk = DateTime.UtcNow;
        // Covers every open window and popup root, not only the one that raised the event.
        foreach (PresentationSource src in PresentationSource.CurrentSources)
        {
            if (src.RootVisual is { } root) Walk(root);
        }
    }

    /// <summary>
    /// Espejo de Text: al cambiar el texto de un TextBlock ya visitado (p. ej. datos generados
    /// después del render inicial) se vuelve a traducir.
    /// </summary>
    private static readonly DependencyProperty MirrorProperty = DependencyProperty.RegisterAttached(
        "Mirror", typeof(string), typeof(Loc),
        new PropertyMetadata(null, (d, _) => { if (!_applying && d is TextBlock tb) Apply(tb); }));

    private static void Walk(DependencyObject node)
    {
        if (node is TextBlock tb) Hook(tb);
        // VisualTreeHelper only accepts Visual or Visual3D, so other nodes end the descent.
        if (node is not (System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)) return;
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++) Walk(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
    }

    private static void Hook(TextBlock tb)
    {
        // Cada TextBlock se engancha una sola vez: el binding OneWay a su propio Text
        // mantiene la retraducción.
        if (BindingOperations.IsDataBound(tb, MirrorProperty)) return;
        // Translates before binding, so the mirror's first value is already the translated text.
        Apply(tb);
        BindingOperations.SetBinding(tb, MirrorProperty, new Binding("Text") { Source = tb, Mode = BindingMode.OneWay });
    }

    private static bool _applying;

    /// <summary>Traduce un TextBlock preservando su composición: con varios Runs (p. ej. dos
    /// colores en una línea) traduce cada Run por separado. Re-entrante: las escrituras se
    /// marcan para que el espejo de Text no re-dispare.</summary>
    private static void Apply(TextBlock tb)
    {
        // Reset in finally so a throwing write cannot leave the mirror callback muted for good.
        _applying = true;
        try
        {
            var runs = tb.Inlines.OfType<System.Windows.Documents.Run>().ToList();
            // Several inlines are translated Run by Run to keep their formatting. Non-Run inlines
            // are left untouched, and a single inline is handled through Text.
            if (tb.Inlines.Count > 1 && runs.Count > 0)
            {
                foreach (var r in runs)
                    if (Translate(r.Text, 0) is { } t) r.SetCurrentValue(System.Windows.Documents.Run.TextProperty, t);
            }
            else if (Translate(tb.Text, 0) is { } src)
            {
                tb.SetCurrentValue(TextBlock.TextProperty, src);
            }
        }
        finally
        {
            _applying = false;
        }
    }
}
