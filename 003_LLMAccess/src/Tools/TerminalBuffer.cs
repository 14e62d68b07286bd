/*
 * Turns a stream of terminal output into styled lines and renders the newest ones as markdown or
 * HTML. Feed scans each chunk character by character: CSI sequences ending in 'm' update the
 * current attribute state, OSC sequences are skipped, and printable text is added to the line
 * being built as runs that share one style. A newline moves that line into a capped history list.
 * ReadLastLinesAsMarkdown then renders the tail of that history, plus the unfinished line. Both
 * public methods lock the same object, so feeding and reading from different threads do not
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace LLMAccess.Tools
{
    /// <summary>
    /// Buffert för terminalutdata som tolkar ANSI-stilkoder och sparar de senaste raderna med styling.
    /// </summary>
    public class TerminalBuffer
    {
        /// <summary>
        /// Upper bound on committed lines kept in history; the constructor never lets it drop below
        /// 10.
        /// </summary>
        private readonly int _maxLines;
        private readonly object _lock = new object();
        private readonly List<StyledLine> _lines = new List<StyledLine>();
        /// <summary>
        /// The line still being written. It is not in _lines until a newline commits it, but
        /// readers still see it when it has text.
        /// </summary>
        private StyledLine _current = StyledLine.Create();
        /// <summary>
        /// SGR attributes in effect; every appended character takes a copy of this state as its
        /// style.
        /// </summary>
        private AttrState _state = AttrState.Default();
        /// <summary>
        /// Holds the tail of an escape sequence that was cut off at the end of a chunk, so that the
        /// next Feed call can complete it.
        /// </summary>
        private readonly StringBuilder _pendingEsc = new StringBuilder();

        public TerminalBuffer(int maxLines)
        {
            // A request for 3 lines yields 10; larger values are used as given.
            _maxLines = Math.Max(10, maxLines);
        }

        public void Feed(string chunk)
        {
            if (string.IsNullOrEmpty(chunk)) return;
            lock (_lock)
            {
                // The leftover partial sequence goes before the new chunk, so an input split as
                // "\x1b[3" then "1m" is parsed as one sequence.
                string s = _pendingEsc.Append(chunk).ToString();
                int i = 0;
                while (i < s.Length)
                {
                    char ch = s[i];
                    if (ch == '\x1b')
                    {
                        // A lone ESC at the end of the input cannot be classified yet, so scanning
                        // stops and the ESC is kept for the next call.
                        if (i + 1 >= s.Length) break;
                        char next = s[i + 1];
                        if (next == '[')
                        {
                            // Scans for the CSI final byte, which lies in the range 0x40 to 0x7E;
                            // everything between "[" and that byte is the parameter string.
                            int j = i + 2;
                            while (j < s.Length)
                            {
                                char cj = s[j];
                                if (cj >= 0x40 && cj <= 0x7E) break;
                                j++;
                            }
                            // With no final byte yet, the sequence is incomplete and is kept from
                            // its ESC onward.
                            if (j >= s.Length) break;
                            char final = s[j];
                            string seq = s.Substring(i + 2, j - (i + 2));
                            // CSI sequences other than SGR, such as cursor moves or erases, are
                            // consumed and dropped without effect.
                            if (final == 'm') ApplySgr(seq);
                            i = j + 1;
                        }
                        else if (next == ']')
                        {
                            // An OSC sequence ends at BEL or at ESC followed by a backslash; its
                            // content is discarded and scanning resumes after the terminator.
                            int k = i + 2;
                            bool ok = false;
                            while (k < s.Length)
                            {
                                char ck = s[k];
                                if (ck == (char)0x07) { k++; ok = true; break; }
                                if (ck == '\x1b' && (k + 1 < s.Length && s[k + 1] == '\\')) { k += 2; ok = true; break; }
                                k++;
                            }
                            if (!ok) break;
                            i = k;
                        }
                        else
                        {
                            // For any other ESC pair, only the ESC is skipped, and the following
                            // character is then handled as ordinary text.
                            i++;
                        }
                    }
                    else
                    {
                        switch (ch)
                        {
                            // A carriage return is ignored instead of returning to the line start,
                            // so "abc\rxy" becomes "abcxy".
                            case '\r':
                                i++; continue;
                            case '\n':
                                CommitLine(); i++; continue;
                            case '\b':
                                _current.Backspace(); i++; continue;
                            // A tab always becomes four spaces, regardless of column.
                            case '\t':
                                AppendText("    "); i++; continue;
                            default:
                                AppendChar(ch); i++; continue;
                        }
                    }
                }
                // Anything left from the index where scanning stopped is saved; when the loop ran
                // to the end, the buffer is left empty.
                _pendingEsc.Clear();
                if (i < s.Length) _pendingEsc.Append(s.AsSpan(i));
            }
        }

        /// <summary>
        /// Läser de senaste <paramref name="n"/> raderna som markdown-text med styling.
        /// Med <c>useInlineHtml = false</c> återges fet, kursiv och understruken text som markdown respektive &lt;u&gt;.
        /// Med <c>useInlineHtml = true</c> återges ANSI-styling som &lt;span&gt; per teckengrupp.
        /// </summary>
        public string ReadLastLinesAsMarkdown(int n, bool useInlineHtml)
        {
            lock (_lock)
            {
                // The unfinished line counts as one extra line only when it has text. Example: 3
                // committed lines, a non-empty current line and n=2 give take=2 and start=2, so
                // _lines[2] and then _current are rendered. A zero or negative n returns an empty
                // string.
                int take = Math.Min(n, _lines.Count + (_current.HasContent ? 1 : 0));
                if (take <= 0) return string.Empty;
                int start = (_lines.Count + (_current.HasContent ? 1 : 0)) - take;
                var sb = new StringBuilder();
                for (int i = 0; i < take; i++)
                {
                    int idx = start + i;
                    StyledLine line = idx < _lines.Count ? _lines[idx] : _current;
                    AppendLineMarkdown(sb, line, useInlineHtml);
                    if (i < take - 1) sb.Append('\n');
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Utan inline-HTML: fet stil **text**, kursiv _text_, understruken &lt;u&gt;text&lt;/u&gt;.
        /// Med inline-HTML: varje teckengrupp med samma stil läggs i en &lt;span&gt; med CSS.
        /// </summary>
        private void AppendLineMarkdown(StringBuilder sb, StyledLine line, bool useInlineHtml)
        {
            // An empty line adds nothing, but the caller still writes its separating newline.
            if (line.Runs.Count == 0) return;
            if (!useInlineHtml)
            {
                foreach (StyledRun run in line.Runs)
                {
                    // Text is HTML-encoded before markers are added, so the markers and the <u>
                    // tag stay literal.
                    string piece = WebUtility.HtmlEncode(run.Text);
                    // Bold is shown only without faint. Wrapping goes bold, then italic, then
                    // underline, so a run with all three renders as "<u>_**x**_</u>". Colors are
                    // not shown in this mode.
                    if (run.Style.Bold && !run.Style.Faint) piece = "**" + piece + "**";
                    if (run.Style.Italic) piece = "_" + piece + "_";
                    if (run.Style.Underline) piece = "<u>" + piece + "</u>";
                    sb.Append(piece);
                }
                return;
            }

            // The style of the span currently open; a new span starts whenever a run's style
            // differs from it.
            AttrState? open = null;
            foreach (StyledRun run in line.Runs)
            {
                if (!open.HasValue || !open.Value.Equals(run.Style))
                {
                    if (open.HasValue) sb.Append("</span>");
                    // The CSS is encoded again for use inside the attribute; a run with no styling
                    // still gets a bare span, so every span stays balanced.
                    string css = BuildCss(run.Style);
                    if (css.Length > 0)
                        sb.Append("<span style=\"").Append(System.Text.Encodings.Web.HtmlEncoder.Default.Encode(css)).Append("\">");
                    else
                        sb.Append("<span>");
                    open = run.Style;
                }
                sb.Append(WebUtility.HtmlEncode(run.Text));
            }
            if (open.HasValue) sb.Append("</span>");
        }

        private void AppendChar(char c) => AppendText(c.ToString());

        private void AppendText(string text)
        {
            if (text.Length == 0) return;
            _current.Append(text, _state);
            // Trims only the committed history.
            TrimIfNeeded();
        }

        private void CommitLine()
        {
            _lines.Add(_current);
            // At most one line is added per commit, so dropping the oldest once keeps the list at
            // _maxLines.
            if (_lines.Count > _maxLines) _lines.RemoveAt(0);
            // The new line starts with no runs; later text picks up the style from _state, since
            // appends read it directly.
            _current = _current.CloneEmptyWithStateCarry(_state);
        }

        private void TrimIfNeeded()
        {
            while (_lines.Count > _maxLines) _lines.RemoveAt(0);
        }

        /// <summary>
        /// Parameters may combine, for example "1;31" gives bold red, and are applied left to
        /// right, so a later "0" clears earlier ones.
        /// </summary>
        private void ApplySgr(string parameters)
        {
            // An empty parameter list, as in ESC[m, resets all attributes, just like 0.
            if (string.IsNullOrWhiteSpace(parameters))
            {
                _state = AttrState.Default();
                return;
            }
            // Empty fields are dropped, so "1;;4" acts as "1;4"; parts that are not numbers are
            // skipped one at a time.
            string[] parts = parameters.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            int j = 0;
            while (j < parts.Length)
            {
                if (!int.TryParse(parts[j], out int p)) { j++; continue; }
                switch (p)
                {
                    case 0: _state = AttrState.Default(); break;
                    case 1: _state.Bold = true; break;
                    case 2: _state.Faint = true; break;
                    case 3: _state.Italic = true; break;
                    case 4: _state.Underline = true; break;
                    case 7: _state.Inverse = true; break;
                    // 21 is handled the same as 22 and clears both bold and faint.
                    case 21:
                    case 22: _state.Bold = false; _state.Faint = false; break;
                    case 23: _state.Italic = false; break;
                    case 24: _state.Underline = false; break;
                    case 27: _state.Inverse = false; break;
                    case 30: case 31: case 32: case 33: case 34: case 35: case 36: case 37:
                        _state.Fg = ColorSpec.FromBasic(p - 30, false); break;
                    case 39: _state.Fg = ColorSpec.None; break;
                    case 90: case 91: case 92: case 93: case 94: case 95: case 96: case 97:
                        _state.Fg = ColorSpec.FromBasic(p - 90, true); break;
                    case 40: case 41: case 42: case 43: case 44: case 45: case 46: case 47:
                        _state.Bg = ColorSpec.FromBasic(p - 40, false); break;
                    case 49: _state.Bg = ColorSpec.None; break;
                    case 100: case 101: case 102: case 103: case 104: case 105: case 106: case 107:
                        _state.Bg = ColorSpec.FromBasic(p - 100, true); break;
                    // Extended foreground: "38;5;n" selects a palette entry and "38;2;r;g;b" a
                    // direct RGB color. The index j is advanced past the consumed parts, and the
                    // shared j++ at the end of the loop then moves to the next parameter.
                    case 38:
                        j++;
                        if (j >= parts.Length || !int.TryParse(parts[j], out int mode)) break;
                        if (mode == 5) { j++; if (j < parts.Length && int.TryParse(parts[j], out int idxF)) _state.Fg = ColorSpec.From256(idxF); }
                        else if (mode == 2) { if (j + 3 <= parts.Length - 1 && int.TryParse(parts[j + 1], out int r) && int.TryParse(parts[j + 2], out int g) && int.TryParse(parts[j + 3], out int b)) { _state.Fg = ColorSpec.FromRgb(r, g, b); j += 3; } }
                        break;
                    // Extended background, parsed the same way as 38 but setting Bg.
                    case 48:
                        j++;
                        if (j >= parts.Length || !int.TryParse(parts[j], out int mb)) break;
                        if (mb == 5) { j++; if (j < parts.Length && int.TryParse(parts[j], out int idxB)) _state.Bg = ColorSpec.From256(idxB); }
                        else if (mb == 2) { if (j + 3 <= parts.Length - 1 && int.TryParse(parts[j + 1], out int r) && int.TryParse(parts[j + 2], out int g) && int.TryParse(parts[j + 3], out int b)) { _state.Bg = ColorSpec.FromRgb(r, g, b); j += 3; } }
                        break;
                    default: break;
                }
                j++;
            }
        }

        /// <summary>
        /// Builds the inline CSS for one style. Inverse swaps foreground and background, so an
        /// unset side stays unset after the swap. When bold and faint are both set, neither weight
        /// nor opacity is emitted.
        /// </summary>
        private static string BuildCss(AttrState s)
        {
            ColorSpec fg = s.Fg;
            ColorSpec bg = s.Bg;
            if (s.Inverse) { var t = fg; fg = bg; bg = t; }
            var sb = new StringBuilder();
            if (fg.IsSet) sb.Append("color:").Append(fg.ToCss()).Append(';');
            if (bg.IsSet) sb.Append("background-color:").Append(bg.ToCss()).Append(';');
            if (s.Bold && !s.Faint) sb.Append("font-weight:bold;");
            if (s.Faint && !s.Bold) sb.Append("opacity:0.75;");
            if (s.Italic) sb.Append("font-style:italic;");
            if (s.Underline) sb.Append("text-decoration:underline;");
            return sb.ToString();
        }

        /// <summary>
        /// A line as an ordered list of runs. Run entries are structs, so each edit reads a copy,
        /// changes it and writes it back into the list.
        /// </summary>
        private struct StyledLine
        {
            public List<StyledRun> Runs;
            public static StyledLine Create()
            {
                return new StyledLine { Runs = new List<StyledRun>() };
            }
            /// <summary>
            /// Only the first run is checked. Appends never add empty runs, and Backspace removes a
            /// run once it is empty.
            /// </summary>
            public bool HasContent { get => (Runs.Count > 0 && Runs[0].Text.Length > 0); }
            public void ResetToStart() { Runs.Clear(); }
            /// <summary>
            /// Removes one character from the last run and drops that run when it becomes empty; it
            /// never reaches into earlier runs.
            /// </summary>
            public void Backspace()
            {
                if (Runs.Count == 0) return;
                StyledRun last = Runs[Runs.Count - 1];
                if (last.Text.Length > 0)
                {
                    last.Text = last.Text.Substring(0, last.Text.Length - 1);
                    if (last.Text.Length == 0) Runs.RemoveAt(Runs.Count - 1); else Runs[Runs.Count - 1] = last;
                }
                else
                {
                    Runs.RemoveAt(Runs.Count - 1);
                }
            }
            public void Append(string text, AttrState style)
            {
                // Text with the same style as the last run extends that run, so runs that follow
                // each other always differ in style unless a backspace makes two of them meet.
                if (Runs.Count > 0 && Runs[Runs.Count - 1].Style.Equals(style))
                {
                    var last = Runs[Runs.Count - 1];
                    last.Text += text;
                    Runs[Runs.Count - 1] = last;
                }
                else
                {
                    Runs.Add(new StyledRun { Text = text, Style = style });
                }
            }
            /// <summary>
            /// Always returns a fresh empty line; the style passed in is not stored on it.
            /// </summary>
            public StyledLine CloneEmptyWithStateCarry(AttrState currentStyle)
            {
                return StyledLine.Create();
            }
        }

        /// <summary>
        /// The full set of SGR attributes. Value equality over every field decides when runs merge
        /// and when spans split.
        /// </summary>
        private struct AttrState
        {
            public bool Bold;
            public bool Faint;
            public bool Italic;
            public bool Underline;
            public bool Inverse;
            public ColorSpec Fg;
            public ColorSpec Bg;
            public static AttrState Default() => new AttrState
            {
                Bold = false,
                Faint = false,
                Italic = false,
                Underline = false,
                Inverse = false,
                Fg = ColorSpec.None,
                Bg = ColorSpec.None,
            };
            public override bool Equals(object obj)
            {
                return obj is AttrState s && Bold == s.Bold && Faint == s.Faint && Italic == s.Italic
                    && Underline == s.Underline && Inverse == s.Inverse && Fg.Equals(s.Fg) && Bg.Equals(s.Bg);
            }
            public override int GetHashCode() => HashCode.Combine(Bold, Faint, Italic, Underline, Inverse, Fg, Bg);
        }

        /// <summary>
        /// An RGB color. IsSet tells an explicit color apart from the terminal default, because
        /// None and an explicit black share components 0,0,0.
        /// </summary>
        private readonly struct ColorSpec
        {
            public readonly bool IsSet;
            public readonly int R;
            public readonly int G;
            public readonly int B;
            private ColorSpec(bool set, int r, int g, int b) { IsSet = set; R = r; G = g; B = b; }
            public static readonly ColorSpec None = new ColorSpec(false, 0, 0, 0);
            public static ColorSpec FromRgb(int r, int g, int b) => new ColorSpec(true, Clamp(r), Clamp(g), Clamp(b));
            /// <summary>
            /// The index is clamped to 0..7 and selects a row of red, green and blue values. The
            /// bright flag picks the second table.
            /// </summary>
            public static ColorSpec FromBasic(int idx, bool bright)
            {
                int[,] basic = new int[,] {
                    {0,0,0},{205,0,0},{0,205,0},{205,205,0},{0,0,238},{205,0,205},{0,205,205},{229,229,229}
                };
                int[,] brightP = new int[,] {
                    {127,127,127},{255,0,0},{0,255,0},{255,255,0},{92,92,255},{255,0,255},{0,255,255},{255,255,255}
                };
                var map = bright ? brightP : basic;
                idx = Math.Max(0, Math.Min(7, idx));
                return new ColorSpec(true, map[idx, 0], map[idx, 1], map[idx, 2]);
            }
            /// <summary>
            /// Values outside 0..255 are first clamped. 0..15 map onto the basic and bright tables,
            /// 16..231 onto a 6x6x6 cube, and the rest onto a grey ramp. Example: 196 gives c=180,
            /// so r=5, g=0, b=0, which is rgb(255,0,0).
            /// </summary>
            public static ColorSpec From256(int n)
            {
                n = Clamp(n);
                if (n < 16)
                {
                    bool bright = n >= 8;
                    return FromBasic(n % 8, bright);
                }
                if (n >= 16 && n <= 231)
                {
                    int c = n - 16;
                    int r = c / 36; c %= 36;
                    int g = c / 6;
                    int b = c % 6;
                    return FromRgb(CubeComponent(r), CubeComponent(g), CubeComponent(b));
                }
                // grayscale ramp 232..255
                int gray = 8 + 10 * (n - 232);
                // The grey value rises by 10 per step: 232 gives 8 and 255 gives 238.
                return FromRgb(gray, gray, gray);
            }
            public string ToCss() => string.Format("rgb({0},{1},{2})", R, G, B);
            /// <summary>
            /// Maps a cube level from 0 to 5 onto the component values 0, 95, 135, 175, 215 and
            /// 255.
            /// </summary>
            private static int CubeComponent(int v) => v == 0 ? 0 : (v == 1 ? 95 : (v == 2 ? 135 : (v == 3 ? 175 : (v == 4 ? 215 : 255))));
            /// <summary>
            /// Keeps each RGB component within 0..255, so "38;2;300;-5;10" becomes rgb(255,0,10).
            /// </summary>
            private static int Clamp(int x) => x < 0 ? 0 : (x > 255 ? 255 : x);
        }

        /// <summary>
        /// A stretch of text that shares one style; Text is never empty while the run is stored in
        /// a line.
        /// </summary>
        private struct StyledRun
        {
            public string Text;
            public AttrState Style;
        }
    }
}
