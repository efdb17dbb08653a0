/*
 * Translates English source strings into the active language at run time. Loaders pass key/value
 * entries for each language to AddTranslations. Refresh, called directly or through SetLanguage,
 * then builds each table's uppercase map and placeholder patterns, picks the active table and
 * culture, clears the cache and raises Changed. T tries an exact match, then the uppercase form,
 * then curly quotes or a bullet, then placeholder patterns, then separator segments, recursing
 * into pieces up to MaxDepth, and caches the result. F formats the translated string with the
 * active culture. Under English, or a language with no entries, strings pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Assets.Project.Core.Scripts.Localization
{
    public static class Loc
    {
        public sealed class Language
        {
            public string Code { get; }
            public string NativeName { get; internal set; }

            public Language(string code, string nativeName)
            {
                Code = code;
                NativeName = nativeName;
            }
        }

        /// <summary>
        /// DefaultLanguage is the fallback for blank or unknown codes and maps to the pt-BR
        /// culture.
        /// </summary>
        public const string SourceLanguage = "en";
        public const string DefaultLanguage = "pt";

        // The source and the default language are always choosable, with or without a table.
        private static readonly List<Language> _languages = new List<Language> { new Language(SourceLanguage, "English"), new Language(DefaultLanguage, "Português") };
        /// <summary>
        /// Translation tables keyed by canonical language code; TableFor ignores an en table and
        /// empty tables.
        /// </summary>
        private static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>();
        /// <summary>
        /// Maps newline-normalized source text to its result, untranslated results included, for
        /// the active language only; Refresh clears it.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
        private const int CacheLimit = 8192;
        /// <summary>
        /// Recursion limit for Translate: at depth 3 only the exact and uppercase lookups run.
        /// </summary>
        private const int MaxDepth = 3;
        private static readonly string[] Separators = Array.Empty<string>();
        /// <summary>
        /// Null means T returns its input unchanged.
        /// </summary>
        private static Table _table;
        private static CultureInfo _culture;

        public static IReadOnlyList<Language> Languages => _languages;
        public static string Current { get; private set; }
        public static bool IsSource => _table == null;
        /// <summary>
        /// Rises on every Refresh so callers can detect a language or table change.
        /// </summary>
        public static int Version { get; private set; }
        public static CultureInfo Culture => _culture;
        public static event Action Changed;

        public static void SetLanguage(string code)
        {
            string next = Normalize(code);
            // Refresh is skipped only when both the resolved code and the table it would use are
            // unchanged; e.g. a first table arriving for the current language still triggers it.
            if (next == Current && ReferenceEquals(_table, TableFor(next)))
            {
                return;
            }

            Current = next;
            Refresh();
        }

        public static string NativeName(string code)
        {
            Language language = Find(CanonicalCode(code));
            // Unknown codes come back exactly as given, not canonicalized.
            return language != null ? language.NativeName : code;
        }

        public static string T(string source)
        {
            if (_table == null || string.IsNullOrEmpty(source))
            {
                return source;
            }

            source = NormalizeNewlines(source);
            if (Cache.TryGetValue(source, out string cached))
            {
                return cached;
            }

            // A failed translation caches the source itself, so repeated misses skip the whole
            // lookup chain.
            string translated = Translate(source, 0) ?? source;
            // Instead of evicting single entries, the whole cache is dropped once it holds 8192
            // strings.
            if (Cache.Count >= CacheLimit)
            {
                Cache.Clear();
            }
            Cache[source] = translated;
            return translated;
        }

        public static string F(string sourceFormat, params object[] args)
        {
            string translatedFormat = T(sourceFormat);
            // If the translated format has a placeholder the arguments can't fill, the English
            // format is used instead; a bad source format still throws.
            try
            {
                return string.Format(_culture, translatedFormat, args);
            }
            catch (FormatException)
            {
                return string.Format(_culture, sourceFormat, args);
            }
        }

        public static void ClearTables()
        {
            Tables.Clear();
            // Keeps en, pt and any es or zh-Hans entry. The active table and culture stay in use
            // until the next Refresh.
            _languages.RemoveAll(l => !IsBuiltIn(l.Code));
        }

        public static void AddTranslations(string code, IEnumerable<KeyValuePair<string, string>> entries)
        {
            if (string.IsNullOrWhiteSpace(code) || entries == null)
            {
                return;
            }

            // pt-BR folds into pt and zh-CN into zh-Hans, so both spellings share one table;
            // English entries are ignored.
            code = CanonicalCode(code);
            if (string.Equals(code, SourceLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!Tables.TryGetValue(code, out Table table))
            {
                Tables[code] = table = new Table();
            }

            foreach (KeyValuePair<string, string> entry in entries)
            {
                // Empty keys and null values are skipped, and a repeated key overwrites the
                // earlier value.
                if (string.IsNullOrEmpty(entry.Key) || entry.Value == null)
                {
                    continue;
                }
                // Keys starting with @ are metadata rather than text; only @name is used, and it
                // sets the language's shown name.
                if (entry.Key[0] == '@')
                {
                    if (entry.Key == "@name" && entry.Value.Trim().Length > 0)
                    {
                        Register(code, entry.Value.Trim());
                    }
                    continue;
                }

                // Entries are only stored here; the uppercase map and the patterns are built on
                // the next Refresh.
                table.Add(NormalizeNewlines(entry.Key), NormalizeNewlines(entry.Value));
            }

            // A language not yet listed is shown under its code.
            if (Find(code) == null)
            {
                Register(code, code);
            }
        }

        public static void Refresh()
        {
            // Only tables that received entries since their last build are rebuilt.
            foreach (Table table in Tables.Values)
            {
                table.Build();
            }

            // Resolving Current again makes a first call with nothing set fall back to pt. It also
            // moves off a language that ClearTables removed.
            Current = Normalize(Current);
            _table = TableFor(Current);
            _culture = CultureFor(Current);
            Cache.Clear();
            Version++;
            Changed?.Invoke();
        }

        private static string Translate(string source, int depth)
        {
            string text = NormalizeNewlines(source);
            if (_table.Exact.TryGetValue(text, out string translated))
            {
                return translated;
            }

            // The uppercase map is tried only for text with no lowercase letter and at least one
            // uppercase letter, such as a title shown in capitals.
            bool allUpper = IsUpper(text);
            if (allUpper && _table.Upper.TryGetValue(text, out string upper))
            {
                return upper;
            }
            if (depth >= MaxDepth)
            {
                return null;
            }

            // Text wrapped in curly double quotes is translated without them and then rewrapped;
            // the length check requires at least one inner character.
            if (text.Length > 2 && text[0] == '\u201C' && text[text.Length - 1] == '\u201D')
            {
                string inner = Translate(text.Substring(1, text.Length - 2), depth + 1);
                if (inner != null)
                {
                    return "\u201C" + inner + "\u201D";
                }
            }

            // A leading bullet and its space are kept, and only the rest is translated.
            if (text.StartsWith("• ", StringComparison.Ordinal))
            {
                string inner = Translate(text.Substring(2), depth + 1);
                if (inner != null)
                {
                    return "• " + inner;
                }
            }

            // Patterns are sorted longest literal first, so the most specific template wins; e.g.
            // key Found {0} coins with value Encontrou {0} moedas turns Found 3 coins into
            // Encontrou 3 moedas.
            foreach (Pattern pattern in _table.Patterns)
            {
                // For all-caps text, mixed-case patterns are left to their uppercase twins built
                // in Table.Build.
                if (!pattern.Upper && allUpper && pattern.HasLowercase)
                {
                    continue;
                }
                // Multi-line text only matches keys that contain a newline themselves.
                if (text.IndexOf('\n') >= 0 && pattern.Key.IndexOf('\n') < 0)
                {
                    continue;
                }

                bool spanning = false;
                if (pattern.LiteralLength < 5)
                {
                    foreach (string separator in Separators)
                    {
                        if (text.IndexOf(separator, StringComparison.Ordinal) >= 0
                            && pattern.Key.IndexOf(separator, StringComparison.Ordinal) < 0)
                        {
                            spanning = true;
                            break;
                        }
                    }
                }
                if (spanning)
                {
                    continue;
                }

                Match match;
                try
                {
                    match = pattern.Regex.Match(text);
                }
                catch (RegexMatchTimeoutException)
                {
                    // A pattern that exceeds its match timeout is simply passed over.
                    continue;
                }
                if (!match.Success)
                {
                    continue;
                }

                // Each captured value is translated recursively and kept as is when that fails.
                // Placeholder numbers absent from the key get an empty value.
                object[] values = new object[pattern.Count];
                for (int i = 0; i < pattern.Count; i++)
                {
                    string value = match.Groups[pattern.GroupOf(i)].Value;
                    values[i] = value.Length == 0 ? value : (Translate(value, depth + 1) ?? value);
                }
                try
                {
                    // A target that fails to format ends the search with null rather than trying
                    // later patterns.
                    return string.Format(CultureInfo.InvariantCulture, pattern.Target, values);
                }
                catch (FormatException)
                {
                    return null;
                }
            }

            // The text is split on separators only when no pattern matched.
            return TranslateSegments(text, depth);
        }

        private static string TranslateSegments(string text, int depth)
        {
            foreach (string separator in Separators)
            {
                if (text.IndexOf(separator, StringComparison.Ordinal) < 0)
                {
                    continue;
                }

                // Splits on the first separator present, translates each trimmed non-empty segment
                // and puts it back inside its original surrounding whitespace; returns null when
                // no segment changed.
                string[] segments = text.Split(new[] { separator }, StringSplitOptions.None);
                bool changed = false;
                for (int i = 0; i < segments.Length; i++)
                {
                    string segment = segments[i];
                    string trimmed = segment.Trim();
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }

                    string translated = Translate(trimmed, depth + 1);
                    if (translated != null)
                    {
                        int start = segment.IndexOf(trimmed, StringComparison.Ordinal);
                        segments[i] = segment.Substring(0, start) + translated + segment.Substring(start + trimmed.Length);
                        changed = true;
                    }
                }
                return changed ? string.Join(separator, segments) : null;
            }
            return null;
        }

        /// <summary>
        /// True only with no lowercase letter and at least one uppercase letter, so digits or
        /// punctuation alone give false.
        /// </summary>
        private static bool IsUpper(string text)
        {
            bool hasLetter = false;
            foreach (char c in text)
            {
                if (char.IsLower(c))
                {
                    return false;
                }
                if (char.IsUpper(c))
                {
                    hasLetter = true;
                }
            }
            return hasLetter;
        }

        private static string NormalizeNewlines(string text)
        {
            // Only CRLF pairs become LF; a lone carriage return is left as is.
            return text.IndexOf('\r') >= 0 ? text.Replace("\r\n", "\n") : text;
        }

        /// <summary>
        /// Resolves a code to a listed language: an exact match first, else the part before the
        /// first dash (fr-CA to fr), else pt. Unlisted Chinese codes go straight to pt instead of
        /// trying zh.
        /// </summary>
        private static string Normalize(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return DefaultLanguage;
            }

            code = CanonicalCode(code);
            Language direct = Find(code);
            if (direct != null)
            {
                return direct.Code;
            }

            if (code.Equals("zh", StringComparison.OrdinalIgnoreCase)
                || code.StartsWith("zh-", StringComparison.OrdinalIgnoreCase))
            {
                return DefaultLanguage;
            }

            int dash = code.IndexOf('-');
            Language parent = dash > 0 ? Find(code.Substring(0, dash)) : null;
            return parent != null ? parent.Code : DefaultLanguage;
        }

        /// <summary>
        /// Trims the code and folds aliases: pt-BR becomes pt, and zh-CN or any casing of zh-Hans
        /// becomes zh-Hans. Other codes keep their casing, and blank input gives pt.
        /// </summary>
        public static string CanonicalCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return DefaultLanguage;
            }

            code = code.Trim();
            if (code.Equals("pt-BR", StringComparison.OrdinalIgnoreCase))
            {
                return DefaultLanguage;
            }
            return code.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)
                || code.Equals("zh-Hans", StringComparison.OrdinalIgnoreCase)
                ? "zh-Hans"
                : code;
        }

        private static Language Find(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            // The comparison ignores case, so EN and en find the same entry.
            foreach (Language language in _languages)
            {
                if (string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    return language;
                }
            }
            return null;
        }

        private static void Register(string code, string nativeName)
        {
            // Adds a new language, or renames an existing one unless it is en, pt, es or zh-Hans;
            // those keep the name they were first registered with.
            Language existing = Find(code);
            if (existing == null)
            {
                _languages.Add(new Language(code, nativeName));
            }
            else if (!IsBuiltIn(existing.Code))
            {
                existing.NativeName = nativeName;
            }
        }

        private static bool IsBuiltIn(string code)
        {
            return code == SourceLanguage || code == DefaultLanguage || code == "es" || code == "zh-Hans";
        }

        private static Table TableFor(string code)
        {
            // English never gets a table, and a table with no entries counts as none, so T passes
            // text through.
            return code != SourceLanguage && Tables.TryGetValue(code, out Table table) && table.Exact.Count > 0 ? table : null;
        }

        private static CultureInfo CultureFor(string code)
        {
            // pt resolves to the pt-BR culture, and codes .NET doesn't know fall back to the
            // invariant culture.
            if (string.Equals(code, DefaultLanguage, StringComparison.OrdinalIgnoreCase))
            {
                code = "pt-BR";
            }
            try
            {
                return CultureInfo.GetCultureInfo(code);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }

        private sealed class Table
        {
            public readonly Dictionary<string, string> Exact = new Dictionary<string, string>();
            public readonly Dictionary<string, string> Upper = new Dictionary<string, string>();
            public readonly List<Pattern> Patterns = new List<Pattern>();
            /// <summary>
            /// Add sets this and Build clears it, so Refresh rebuilds only tables that received
            /// entries.
            /// </summary>
            private bool _dirty;

            public void Add(string key, string value)
            {
                Exact[key] = value;
                _dirty = true;
            }

            public void Build()
            {
                if (!_dirty)
                {
                    return;
                }

                _dirty = false;
                Upper.Clear();
                Patterns.Clear();
                foreach (KeyValuePair<string, string> pair in Exact)
                {
                    // When two keys share an uppercase form, only the one enumerated first is kept
                    // in Upper.
                    string upperKey = pair.Key.ToUpperInvariant();
                    if (!Upper.ContainsKey(upperKey))
                    {
                        Upper[upperKey] = pair.Value.ToUpperInvariant();
                    }
                    // Keys with placeholders also become patterns. A pattern whose literal text
                    // has lowercase letters gets an uppercase twin for all-caps input.
                    Pattern pattern = Pattern.TryCreate(pair.Key, pair.Value, false);
                    if (pattern != null)
                    {
                        Patterns.Add(pattern);
                        if (pattern.HasLowercase)
                        {
                            Pattern upperPattern = Pattern.TryCreate(upperKey, pair.Value.ToUpperInvariant(), true);
                            if (upperPattern != null)
                            {
                                Patterns.Add(upperPattern);
                            }
                        }
                    }
                }
                // Sorted by literal letter count, descending. List.Sort is not stable, so equal
                // counts have no fixed order.
                Patterns.Sort((a, b) => b.LiteralLength.CompareTo(a.LiteralLength));
            }
        }

        private sealed class Pattern
        {
            private static readonly Regex Placeholder = new Regex(@"\{(\d+)\}", RegexOptions.CultureInvariant);
            private Dictionary<int, string> _groups;

            public Regex Regex { get; private set; }
            public string Key { get; private set; }
            public string Target { get; private set; }
            public int Count { get; private set; }
            public int LiteralLength { get; private set; }
            public bool HasLowercase { get; private set; }
            public bool Upper { get; private set; }

            /// <summary>
            /// Indices the key doesn't use map to the group name _, which the regex never defines,
            /// so their value reads as empty.
            /// </summary>
            public string GroupOf(int index) => _groups.TryGetValue(index, out string name) ? name : "_";

            public static Pattern TryCreate(string key, string value, bool upper)
            {
                // Returns null for keys without placeholders or with fewer than two letters
                // outside them; e.g. {0} of {1} (2 letters) is kept but {0}: {1} is not.
                MatchCollection placeholders = Placeholder.Matches(key);
                if (placeholders.Count == 0)
                {
                    return null;
                }

                StringBuilder pattern = new StringBuilder("^");
                Dictionary<int, string> groups = new Dictionary<int, string>();
                int position = 0;
                int literal = 0;
                int count = 0;
                bool lower = false;
                foreach (Match match in placeholders)
                {
                    string prefix = key.Substring(position, match.Index - position);
                    pattern.Append(Regex.Escape(prefix));
                    literal += CountLetters(prefix, ref lower);

                    int index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    // Count is the highest index plus one, so a key holding only {2} still yields
                    // three values.
                    count = Math.Max(count, index + 1);
                    string name;
                    // A repeated index becomes a backreference, so both spots must hold the same
                    // text.
                    if (groups.TryGetValue(index, out name))
                    {
                        pattern.Append("\\k<").Append(name).Append('>');
                    }
                    else
                    {
                        name = "p" + index;
                        groups[index] = name;
                        // Lazy captures anchored at both ends let the literal parts decide where
                        // each value stops; Singleline lets a value span newlines.
                        pattern.Append("(?<").Append(name).Append(">.*?)");
                    }
                    position = match.Index + match.Length;
                }

                string suffix = key.Substring(position);
                pattern.Append(Regex.Escape(suffix)).Append('$');
                literal += CountLetters(suffix, ref lower);
                if (literal < 2)
                {
                    return null;
                }

                // The 25 ms match timeout bounds the work on long inputs, and Translate skips a
                // pattern that times out.
                return new Pattern
                {
                    Key = key,
                    Regex = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(25)),
                    Target = EscapeForFormat(value, count),
                    Count = count,
                    LiteralLength = literal,
                    HasLowercase = lower,
                    Upper = upper,
                    _groups = groups
                };
            }

            /// <summary>
            /// Counts letters only and sets lower when any of them is lowercase; the flag
            /// accumulates across calls.
            /// </summary>
            private static int CountLetters(string text, ref bool lower)
            {
                int n = 0;
                foreach (char c in text)
                {
                    if (char.IsLetter(c))
                    {
                        n++;
                        if (char.IsLower(c))
                        {
                            lower = true;
                        }
                    }
                }
                return n;
            }

            /// <summary>
            /// Keeps {n} for n below count and doubles every other brace so string.Format prints it
            /// literally; e.g. Score {0} {bonus} with count 1 becomes Score {0} {{bonus}}.
            /// </summary>
            private static string EscapeForFormat(string value, int count)
            {
                StringBuilder builder = new StringBuilder(value.Length + 8);
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    if (c == '{')
                    {
                        int close = value.IndexOf('}', i);
                        // NumberStyles.None rejects signs and spaces, so { 0} or {-1} is escaped.
                        if (close > i + 1 && int.TryParse(value.Substring(i + 1, close - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < count)
                        {
                            builder.Append(value, i, close - i + 1);
                            i = close;
                        }
                        else
                        {
                            builder.Append("{{");
                        }
                    }
                    else if (c == '}')
                    {
                        builder.Append("}}");
                    }
                    else
                    {
                        builder.Append(c);
                    }
                }
                return builder.ToString();
            }
        }
    }
}
