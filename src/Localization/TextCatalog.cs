/*
 * Translates English interface strings into Persian and marks the reading direction of values
 * embedded in them. A lookup first tries an exact ordinal match in a catalog merged lazily from
 * two entry tables. If that fails, Translate tries regex templates built from the catalog keys
 * that contain format placeholders, so an already formatted English sentence can still be matched
 * and its values reinserted. Every Persian result passes through PreparePersianDisplay, which
 * wraps runs of Latin letters, digits, units and balanced technical brackets in left-to-right
 * embeddings and rewrites any directional isolates as embeddings. The template table is built from
 * the catalog on the first lookup that misses it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelriDor.Localization
{
    public static class TextCatalog
    {
        /// <summary>
        /// Unicode bidirectional control characters: embeddings are closed by
        /// PopDirectionalFormatting and isolates by PopDirectionalIsolate. Text with Persian in it
        /// leaves PreparePersianDisplay using only the two embeddings and PopDirectionalFormatting,
        /// because isolates are rewritten as embeddings.
        /// </summary>
        private const char LeftToRightEmbedding = '\u202A';
        private const char RightToLeftEmbedding = '\u202B';
        private const char PopDirectionalFormatting = '\u202C';
        private const char LeftToRightIsolate = '\u2066';
        private const char RightToLeftIsolate = '\u2067';
        private const char FirstStrongIsolate = '\u2068';
        private const char PopDirectionalIsolate = '\u2069';

        /// <summary>
        /// Matches a composite-format item such as {0}, {1,8} or {2:F1} and captures the index as
        /// id. The lookarounds skip items written with doubled braces, so {{0}} stays literal text.
        /// </summary>
        private static readonly Regex Placeholder = new(@"(?<!\{)\{(?<id>\d+)(?:,[^}:]+)?(?::[^}]+)?\}(?!\})", RegexOptions.CultureInvariant);
        /// <summary>
        /// Built on first use; BuildTemplates reads Value, which forces this catalog to be built
        /// first.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> Persian = new(BuildCatalog);
        /// <summary>
        /// Built only when a Translate call misses the exact lookup. If BuildTemplates throws, Lazy
        /// in its default mode caches that exception and rethrows it on every later access.
        /// </summary>
        private static readonly Lazy<Template[]> Templates = new(BuildTemplates);

        /// <summary>
        /// The setter is internal, so only this assembly changes the language used by T and by the
        /// two-argument Format.
        /// </summary>
        public static UiLanguage CurrentLanguage { get; internal set; } = UiLanguage.English;

        public static string T(string english) => Translate(english, CurrentLanguage);

        public static string Format(string english, params object[] values) => Format(english, CurrentLanguage, values);

        /// <summary>
        /// For a Persian catalog hit, each placeholder of the translation is formatted on its own
        /// with invariant culture. Its result is wrapped in a right-to-left embedding if it
        /// contains Persian letters, and in a left-to-right one otherwise.
        /// </summary>
        public static string Format(string english, UiLanguage language, params object[] values)
        {
            ValidateLanguage(language);
            if (language == UiLanguage.Persian && Persian.Value.TryGetValue(english, out var persian))
            {
                var output = new System.Text.StringBuilder();
                var index = 0;
                foreach (Match match in Placeholder.Matches(persian))
                {
                    // Only the items themselves go through string.Format, so the literal text
                    // between them has its doubled braces unescaped here by hand.
                    output.Append(persian[index..match.Index].Replace("{{", "{").Replace("}}", "}"));
                    // Example: with the translation ولتاژ {0:F1} V and the value 12.34, this
                    // yields ولتاژ, then LRE 12.3 PDF, then " V". PreparePersianDisplay then
                    // merges that into a single embedding holding 12.3 V.
                    var formatted = string.Format(CultureInfo.InvariantCulture, match.Value, values);
                    output.Append(HasPersian(formatted) ? RightToLeftEmbedding : LeftToRightEmbedding)
                          .Append(formatted)
                          .Append(PopDirectionalFormatting);
                    index = match.Index + match.Length;
                }
                return PreparePersianDisplay(output.Append(persian[index..].Replace("{{", "{").Replace("}}", "}")).ToString());
            }

            // Without an exact key for the unformatted text, the English is formatted first and
            // the finished sentence goes to Translate. There a template can still recognise the
            // sentence and recover its values.
            return Translate(string.Format(CultureInfo.InvariantCulture, english, values), language);
        }

        /// <summary>
        /// Returns the input unchanged for English, null, text over the length limit, a regex
        /// timeout or no match. Otherwise it uses the exact catalog entry, or failing that the
        /// first template whose prefix and anchored pattern both match, trying the longest English
        /// keys first.
        /// </summary>
        public static string Translate(string english, UiLanguage language)
        {
            ValidateLanguage(language);
            if (english is null || language == UiLanguage.English)
            {
                return english!;
            }
            if (Persian.Value.TryGetValue(english, out var translated))
            {
                return PreparePersianDisplay(translated);
            }
            // Above 8192 characters the template scan is skipped, which keeps the regex work per
            // call bounded.
            if (english.Length > 8192)
            {
                return english;
            }
            foreach (var template in Templates.Value)
            {
                // The literal prefix before the first placeholder is a cheap ordinal filter, so
                // most templates are rejected without running their regex.
                if (!english.StartsWith(template.Prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                Match match;
                try
                {
                    match = template.Pattern.Match(english);
                }
                catch (RegexMatchTimeoutException)
                {
                    // A timeout ends the whole scan instead of trying the next template.
                    return english;
                }
                if (!match.Success)
                {
                    continue;
                }
                // Each placeholder in the Persian template is looked up by its exact text, such as
                // {0:F1}, in the template's capture map; BuildTemplates guarantees that every such
                // text is present. A non-empty captured value is wrapped left-to-right, and an
                // empty one is inserted bare.
                return PreparePersianDisplay(Placeholder.Replace(template.Persian, token => {
                    var value = match.Groups[template.Captures[token.Value]].Value;
                    return value.Length == 0 ? value : LeftToRightEmbedding + value + PopDirectionalFormatting;
                }));
            }
            return english;
        }

        /// <summary>
        /// Text without Arabic-block characters is returned as is. Otherwise the text is scanned
        /// once: right-to-left and first-strong scopes each become one right-to-left embedding,
        /// technical runs each become one left-to-right embedding, and stray pop marks are dropped,
        /// so every emitted opener has its own pop.
        /// </summary>
        internal static string PreparePersianDisplay(string text)
        {
            if (!HasPersian(text))
            {
                return text;
            }
            var output = new System.Text.StringBuilder(text.Length);
            var index = 0;
            while (index < text.Length)
            {
                var value = text[index];
                // A first-strong isolate is treated as right-to-left here.
                if (value is RightToLeftEmbedding or RightToLeftIsolate or FirstStrongIsolate)
                {
                    var scopeEnd = DirectionalScopeEnd(text, index, text.Length, out var contentEnd);
                    output.Append(RightToLeftEmbedding);
                    AppendCompatibleScopeContent(output, text, index + 1, contentEnd, false);
                    output.Append(PopDirectionalFormatting);
                    index = scopeEnd;
                    continue;
                }
                if (!TechnicalStart(text, index))
                {
                    if (value is not (PopDirectionalFormatting or PopDirectionalIsolate))
                    {
                        output.Append(value);
                    }
                    index++;
                    continue;
                }

                // A technical run grows while it meets technical characters, whole left-to-right
                // scopes or balanced technical brackets. The variable end trails index and moves
                // only past characters other than space, tab, semicolon, comma, colon and period,
                // so trailing separators stay outside the embedding. Example: in ولتاژ 220 V. the
                // run covers 220 V, and the final period is written after the pop mark.
                var start = index;
                var end = index;
                var parenthesisDepth = 0;
                var bracketDepth = 0;
                while (index < text.Length)
                {
                    value = text[index];
                    if (value is LeftToRightEmbedding or LeftToRightIsolate)
                    {
                        index = DirectionalScopeEnd(text, index) ;
                        end = index;
                        continue;
                    }
                    if (value is PopDirectionalFormatting or PopDirectionalIsolate)
                    {
                        index++;
                        continue;
                    }
                    // A closer that has no opener inside this run ends the run. Example: in (ولت
                    // 12) the opening bracket is not technical, so the run 12 stops at the closing
                    // bracket because its depth is zero.
                    if (!TechnicalCharacter(value)
                        || value is '(' or '[' && TechnicalBracketEnd(text, index) < 0
                        || value == ')' && parenthesisDepth == 0
                        || value == ']' && bracketDepth == 0)
                    {
                        break;
                    }
                    if (value == '(')
                    {
                        parenthesisDepth++;
                    }
                    if (value == ')')
                    {
                        parenthesisDepth--;
                    }
                    if (value == '[')
                    {
                        bracketDepth++;
                    }
                    if (value == ']')
                    {
                        bracketDepth--;
                    }

                    index++;
                    if (value is not (' ' or '\t' or ';' or ',' or ':' or '.'))
                    {
                        end = index;
                    }
                }
                // Nested left-to-right marks are flattened inside the new embedding. The
                // separators and pops between end and index are then copied outside it, with the
                // pops dropped.
                output.Append(LeftToRightEmbedding);
                AppendCompatibleScopeContent(output, text, start, end, true);
                output.Append(PopDirectionalFormatting);
                AppendCompatibleScopeContent(output, text, end, index, false);
            }
            return output.ToString();
        }

        /// <summary>
        /// True if any character lies in U+0600 to U+06FF, the block that holds Persian letters and
        /// Persian digits; false for null or empty text.
        /// </summary>
        private static bool HasPersian(string? text) => text?.Any(character => character is >= '\u0600' and <= '\u06ff') == true;

        /// <summary>
        /// A run may begin at a left-to-right mark, an ASCII letter or digit, a bracket that opens
        /// a balanced technical group, or a sign or comparison symbol directly before a digit or
        /// left-to-right mark. A minus followed by a space therefore starts no run.
        /// </summary>
        private static bool TechnicalStart(string text, int index) =>
            text[index] is LeftToRightEmbedding or LeftToRightIsolate
            || text[index] is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            || text[index] is '(' or '[' && TechnicalBracketEnd(text, index) >= 0
            || text[index] is '≥' or '≤' or '+' or '-' or '−'
               && index + 1 < text.Length && (text[index + 1] is >= '0' and <= '9' or LeftToRightEmbedding or LeftToRightIsolate);

        /// <summary>
        /// Allowed inside a run are ASCII letters and digits plus spacing, signs, separators, unit
        /// symbols and brackets; Persian letters and digits are excluded.
        /// </summary>
        private static bool TechnicalCharacter(char value) =>
            value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            || " \t+-−–=/_\\.,:;%°µΩ≥≤()[]".IndexOf(value) >= 0;

        /// <summary>
        /// Returns the index just past the bracket that balances the one at start. It returns -1
        /// when brackets mismatch, a non-technical character appears, the group never closes, or
        /// the group holds no letter, digit or left-to-right scope. Examples: (A1) gives start+4,
        /// while (), (-) and [x) each give -1.
        /// </summary>
        private static int TechnicalBracketEnd(string text, int start)
        {
            var stack = new Stack<char>();
            var hasTechnicalContent = false;
            for (var index = start; index < text.Length; index++)
            {
                var value = text[index];
                if (value is LeftToRightEmbedding or LeftToRightIsolate)
                {
                    // A whole left-to-right scope is jumped over and counts as content; the minus
                    // one offsets the loop's increment.
                    index = DirectionalScopeEnd(text, index) - 1;
                    hasTechnicalContent = true;
                }
                else if (value is '(' or '[')
                {
                    stack.Push(value);
                }
                else if (value is ')' or ']')
                {
                    if (stack.Count == 0 || stack.Pop() != (value == ')' ? '(' : '['))
                    {
                        return -1;
                    }
                    if (stack.Count == 0)
                    {
                        return hasTechnicalContent ? index + 1 : -1;
                    }
                }
                else if (!TechnicalCharacter(value))
                {
                    return -1;
                }
                else if (char.IsLetterOrDigit(value))
                {
                    hasTechnicalContent = true;
                }
            }
            return -1;
        }

        /// <summary>
        /// Copies text from start up to end while rewriting directional marks. Each nested scope,
        /// bounded by end, is reopened as a left-to-right or right-to-left embedding and recursed
        /// into, with first-strong counted as right-to-left. Inside a left-to-right context a
        /// nested left-to-right scope adds no marks, so LRE 1 LRE 2 PDF PDF collapses to LRE 12
        /// PDF. Pops in the input are dropped because every opener emitted here writes its own pop.
        /// </summary>
        private static void AppendCompatibleScopeContent(System.Text.StringBuilder output, string text, int start, int end, bool insideLtr)
        {
            for (var index = start; index < end; index++)
            {
                var value = text[index];
                if (value is LeftToRightEmbedding or RightToLeftEmbedding or LeftToRightIsolate or RightToLeftIsolate or FirstStrongIsolate)
                {
                    var scopeEnd = DirectionalScopeEnd(text, index, end, out var contentEnd);
                    var leftToRight = value is LeftToRightEmbedding or LeftToRightIsolate;
                    if (!insideLtr || !leftToRight)
                    {
                        output.Append(leftToRight ? LeftToRightEmbedding : RightToLeftEmbedding);
                    }
                    AppendCompatibleScopeContent(output, text, index + 1, contentEnd, leftToRight);
                    if (!insideLtr || !leftToRight)
                    {
                        output.Append(PopDirectionalFormatting);
                    }
                    index = scopeEnd - 1;
                    continue;
                }
                if (value is not (PopDirectionalFormatting or PopDirectionalIsolate))
                {
                    output.Append(value);
                }
            }
        }

        private static int DirectionalScopeEnd(string text, int start)
        {
            return DirectionalScopeEnd(text, start, text.Length, out _);
        }

        /// <summary>
        /// Finds the pop that closes the opener at start, counting embeddings and isolates
        /// separately, so a PDI never closes an embedding. Returns the index after the pop and sets
        /// contentEnd to the pop itself. If no pop is found before limit, both are limit, so an
        /// unclosed scope runs to the end. Example: for LRE, 1, 2, PDF at index 0, contentEnd is 3
        /// and the return value is 4.
        /// </summary>
        private static int DirectionalScopeEnd(string text, int start, int limit, out int contentEnd)
        {
            var embedding = text[start] is LeftToRightEmbedding or RightToLeftEmbedding;
            var end = embedding ? PopDirectionalFormatting : PopDirectionalIsolate;
            var depth = 0;
            for (var index = start; index < limit; index++)
            {
                var value = text[index];
                if (embedding
                    ? (value is LeftToRightEmbedding or RightToLeftEmbedding)
                    : (value is LeftToRightIsolate or RightToLeftIsolate or FirstStrongIsolate))
                {
                    depth++;
                }
                else if (value == end && --depth == 0)
                {
                    contentEnd = index;
                    return index + 1;
                }
            }
            contentEnd = limit;
            return limit;
        }

        /// <summary>
        /// Maps the two supported languages to their codes; any other enum value throws.
        /// </summary>
        public static string LanguageCode(UiLanguage language)
        {
            return language switch
            {
                UiLanguage.English => "en",
                UiLanguage.Persian => "fa",
                _ => throw new ArgumentOutOfRangeException(nameof(language))
            };
        }

        /// <summary>
        /// Only fa or fa-IR, compared ignoring case, give Persian; null, empty or any other code
        /// falls back to English.
        /// </summary>
        public static UiLanguage ParseLanguageCode(string? code)
        {
            return string.Equals(code, "fa", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "fa-IR", StringComparison.OrdinalIgnoreCase)
                ? UiLanguage.Persian
                : UiLanguage.English;
        }

        /// <summary>
        /// Rejects enum values cast from integers outside the two defined members.
        /// </summary>
        private static void ValidateLanguage(UiLanguage language)
        {
            if (language is not (UiLanguage.English or UiLanguage.Persian))
            {
                throw new ArgumentOutOfRangeException(nameof(language));
            }
        }

        /// <summary>
        /// Static entries are added first, and TryAdd keeps the first value for a key, so a dynamic
        /// entry with the same English key is ignored.
        /// </summary>
        private static Dictionary<string, string> BuildCatalog()
        {
            var catalog = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in PersianStaticCatalog.Entries)
            {
                catalog.TryAdd(entry.Key, entry.Value);
            }
            foreach (var entry in PersianDynamicCatalog.Entries)
            {
                catalog.TryAdd(entry.Key, entry.Value);
            }
            return catalog;
        }

        /// <summary>
        /// Turns each catalog key that has placeholders into an anchored regex that recognises the
        /// already formatted English sentence.
        /// </summary>
        private static Template[] BuildTemplates()
        {
            var templates = new List<Template>();
            foreach (var entry in Persian.Value)
            {
                var matches = Placeholder.Matches(entry.Key);
                // Skips keys whose trimmed literal text is shorter than four characters, such as
                // {0} %, because such patterns would match almost any value text.
                if (matches.Count == 0 || Placeholder.Replace(entry.Key, string.Empty).Trim().Length < 4)
                {
                    continue;
                }
                var pattern = new System.Text.StringBuilder(@"\A");
                var identifiers = new HashSet<string>(StringComparer.Ordinal);
                var captures = new Dictionary<string, string>(StringComparer.Ordinal);
                var index = 0;
                foreach (Match match in matches)
                {
                    pattern.Append(Regex.Escape(entry.Key[index..match.Index].Replace("{{", "{").Replace("}}", "}")));
                    identifiers.Add(match.Groups["id"].Value);
                    // The first occurrence of each exact placeholder text gets a named group p0,
                    // p1 and so on. A repeat of that text must match the same value through a
                    // backreference.
                    if (!captures.TryGetValue(match.Value, out var groupName))
                    {
                        groupName = "p" + captures.Count;
                        captures.Add(match.Value, groupName);
                        // Items with an X format accept hex digits only. Other items accept a COM
                        // port name, infinity, NaN, or a run that starts with an optional sign and
                        // a digit and continues over digits, hex letters, separators, spaces and
                        // unit symbols.
                        var numberPattern = match.Value.IndexOf(":X", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "[0-9A-Fa-f]+"
                            : @"(?:COM[0-9]+|[-+]?[0-9][0-9A-Fa-fxX.,:/+\- %°µΩeE]*|∞|NaN)";
                        pattern.Append("(?<").Append(groupName).Append(">").Append(numberPattern).Append(")");
                    }
                    else
                    {
                        pattern.Append(@"\k<").Append(groupName).Append(">");
                    }
                    index = match.Index + match.Length;
                }
                pattern.Append(Regex.Escape(entry.Key[index..].Replace("{{", "{").Replace("}}", "}"))).Append(@"\z");
                // The translation must use the same set of indexes as the key, and each
                // placeholder text verbatim with its format, or building the table throws.
                // Otherwise the lookup by token text in Translate could not find its capture.
                if (!identifiers.SetEquals(Placeholder.Matches(entry.Value).Cast<Match>().Select(token => token.Groups["id"].Value)))
                {
                    throw new InvalidOperationException("A display translation changed its format placeholders: " + entry.Key);
                }
                if (Placeholder.Matches(entry.Value).Cast<Match>().Any(token => !captures.ContainsKey(token.Value)))
                {
                    throw new InvalidOperationException("A display translation changed its numeric format: " + entry.Key);
                }
                // Prefix is the literal text before the first placeholder, and specificity is the
                // key's length. Sorting puts longer keys first, so a longer key is tried before a
                // shorter one that could also match. OrderByDescending is stable, so keys of equal
                // length keep their enumeration order.
                templates.Add(new Template(entry.Key[..matches[0].Index].Replace("{{", "{").Replace("}}", "}"), entry.Value, new Regex(pattern.ToString(), RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(50)), entry.Key.Length, captures));
            }
            return templates.OrderByDescending(item => item.Specificity).ToArray();
        }

        /// <summary>
        /// Holds one template: the ordinal prefix filter, the Persian text, the anchored pattern,
        /// its sort key, and the map from placeholder text to group name.
        /// </summary>
        private sealed class Template
        {
            internal Template(string prefix, string persian, Regex pattern, int specificity, Dictionary<string, string> captures)
            {
                Prefix = prefix;
                Persian = persian;
                Pattern = pattern;
                Specificity = specificity;
                Captures = captures;
            }

            internal string Prefix { get; }
            internal string Persian { get; }
            internal Regex Pattern { get; }
            internal int Specificity { get; }
            internal Dictionary<string, string> Captures { get; }
        }
    }
}
