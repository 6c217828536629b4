/*
 * Compiles a text template with single-digit {N} and verbatim {*N} placeholders into regexes, then
 * uses them to rewrite matching strings through a replacement pattern. CompileTemplate must run
 * first: it derives the slot order, the literal anchor and probe, the skeleton measures and up to
 * three regexes, and it reads Homes while doing so. ApplyTemplate matches a whole string and
 * stores its output in the owner's TemplateResults. ApplyTemplateSub and ApplyFragmentSub rewrite
 * one matched span inside a longer string and hand back the rebuilt text. Each path runs cheap
 * literal checks before its regex, then scope and stopword gates, and builds output by translating
 * each capture through the owner or, once a per-thread depth counter reaches its limit, by plain
 * group substitution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimCN
{
    /// <summary>
    /// CompileTemplate writes all the computed members: IsMultiLine, SubCapable,
    /// SubSkeletonQualified, FragCapable, Verbatim, SkeletonLen and the private regexes and slot
    /// tables.
    /// </summary>
    internal sealed class RegexRule
    {
        public Regex Re;
        /// <summary>
        /// Output pattern using the same placeholder digits as Template; [cfg:...] markers are
        /// stripped before use, and when it is empty the template becomes the basis of the literal
        /// probe.
        /// </summary>
        public string Replacement;
        /// <summary>
        /// Source pattern; each placeholder is numbered by a single digit, and the k-th placeholder
        /// in reading order becomes capture group k+1 whatever its digit.
        /// </summary>
        public string Template;
        public bool Chain;
        /// <summary>
        /// Supplies slot translation, the attributed-pass flag and the TemplateResults store; it
        /// must be set before ApplyTemplate runs or any translated output is built.
        /// </summary>
        public ModDictionary Owner;
        /// <summary>
        /// When non-empty, every apply path also requires HostScope.Matches to accept it;
        /// CompileTemplate reads it to decide FragCapable, so it must be assigned before compiling.
        /// </summary>
        public string[] Homes;
        public string[] Faces;

        /// <summary>
        /// Minimum matched span for the sub arm, and the default span floor of the fragment arm.
        /// </summary>
        public const int MultiLineMinLen = 24;
        public bool IsMultiLine; // template contains a line break
        /// <summary>
        /// True when the template is multi-line, has at least SubSkeletonMin literal chars, or
        /// passes the effective-skeleton test; only then is the unanchored sub regex built.
        /// </summary>
        public bool SubCapable;
        /// <summary>
        /// Set when the effective-skeleton test passes although the literal skeleton is shorter
        /// than SubSkeletonMin.
        /// </summary>
        public bool SubSkeletonQualified;

        private const int SubSkeletonMin = 32;
        /// <summary>
        /// SubEffSkeletonMin counts ASCII letters, digits and CJK chars across all literal
        /// segments; SubAlphaRunMin is the longest unbroken run of them that is required.
        /// </summary>
        private const int SubEffSkeletonMin = 14;
        private const int SubAlphaRunMin = 6;

        /// <summary>
        /// FragAnchorMin is both the anchor length that makes a rule fragment-capable by itself and
        /// the span letter count that lets a short-anchor fragment match pass.
        /// </summary>
        internal const int FragAnchorMin = 12;
        /// <summary>
        /// Lower span floor for fragment matches of rules with Homes during the attributed pass.
        /// </summary>
        internal const int FragMinSpanHome = 8;
        internal const int FragSelfPct = 60;
        public bool FragCapable; // eligible for the substring arm

        private Regex _templateRegex; // whole-string match
        private Regex _templateRegexSub; // unanchored sibling, only for sub-capable rules
        private Regex _templateRegexFrag; // unanchored sibling, only for fragment-capable rules
        /// <summary>
        /// Placeholder digit of each template slot in reading order; position k maps to capture
        /// group k+1.
        /// </summary>
        private int[] _slotIndexes;
        private bool[] _slotVerbatim; // parallel to _slotIndexes: slot is a {*N} hole
        private string _literalProbe; // its presence in the text kills apply
        private string _literalAnchor; // longest skeleton run; apply skips the regex without it present

        /// <summary>
        /// Optional source descriptor per template slot, in the same order as _slotIndexes, shaped
        /// "field:Type.member" or "call:Type::method"; null or empty entries are not checked.
        /// </summary>
        public List<string> SlotSrc;

        /// <summary>
        /// Lazily built process-wide map from simple type name to type; a name seen more than once
        /// moves to _shortTypeAmb and is never resolved.
        /// </summary>
        private static Dictionary<string, Type> _shortTypeIndex;
        private static HashSet<string> _shortTypeAmb;

        public bool Verbatim;
        /// <summary>
        /// Upper bound on a non-final slot's length when the template has two or more slots;
        /// verbatim non-final slots use VerbatimSlotMaxLen instead.
        /// </summary>
        private const int SlotMaxLen = 64;
        private const int VerbatimSlotMaxLen = 128;
        /// <summary>
        /// Once the per-thread _slotDepth reaches this value, output comes from plain group
        /// substitution instead of Owner.TranslateSlot.
        /// </summary>
        private const int MaxSlotDepth = 2;
        /// <summary>
        /// Shortest trimmed literal segment accepted as the anchor.
        /// </summary>
        private const int MinAnchorLen = 4;
        /// <summary>
        /// Set when every literal word of the template is in StopwordSet; such rules must also pass
        /// StopwordGateTrips.
        /// </summary>
        private bool _stopwordSkeleton;

        /// <summary>
        /// Matches {N}, {*N} and {N:format}; group 1 holds only the first digit, so slot indexes
        /// run from 0 to 9.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(
            "{\\*?([0-9])[^}]*}",
            RegexOptions.Compiled);
        private static readonly Regex NonAscii = new Regex(
            "[^\\x00-\\x7F]",
            RegexOptions.Compiled);
        private static readonly Regex LetterWord = new Regex(
            "[A-Za-z]+",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches one complete opening tag; group 1 is the tag name and group 2 everything after
        /// it up to the closing bracket, such as attributes or "=value".
        /// </summary>
        private static readonly Regex OpenTagRx = new Regex(
            "^<([a-zA-Z][a-zA-Z0-9]*)([^>]*)>$",
            RegexOptions.Compiled);
        /// <summary>
        /// Compared case-insensitively, so "Of" and "THE" also count as stopwords.
        /// </summary>
        private static readonly HashSet<string> StopwordSet = new HashSet<string>(
            new string[] { "of", "in", "on", "for", "to", "at", "by", "with", "from", "and", "or", "the", "a", "an", "x" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Length of the literal anchor, or 0 when no segment reached MinAnchorLen.
        /// </summary>
        public int AnchorLen
        {
            get { return _literalAnchor != null ? _literalAnchor.Length : 0; }
        }

        /// <summary>
        /// Sum of the trimmed literal segment lengths, set by CompileTemplate.
        /// </summary>
        public int SkeletonLen { get; private set; }

        /// <summary>
        /// Resolves a simple type name across the assemblies loaded when the index is first built;
        /// assemblies loaded later are not indexed. A name declared by two or more types returns
        /// null.
        /// </summary>
        private static Type FindTypeByShortName(string shortName)
        {
            if (string.IsNullOrEmpty(shortName))
                return null;
            if (_shortTypeIndex == null)
            {
                Dictionary<string, Type> idx = new Dictionary<string, Type>(4096, StringComparer.Ordinal);
                HashSet<string> amb = new HashSet<string>(StringComparer.Ordinal);
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // When an assembly partly fails to load, only the types that did load are
                        // kept; any other failure skips the assembly.
                        types = Array.FindAll(ex.Types, delegate(Type x) { return x != null; });
                    }
                    catch { continue; }
                    for (int i = 0; i < types.Length; i++)
                    {
                        Type t = types[i];
                        if (t == null || amb.Contains(t.Name))
                            continue;
                        // A second sighting removes the name from the index and marks it
                        // ambiguous, so any further type with that name is skipped by the check
                        // above.
                        if (idx.ContainsKey(t.Name))
                        {
                            idx.Remove(t.Name);
                            amb.Add(t.Name);
                        }
                        else
                            idx[t.Name] = t;
                    }
                }
                _shortTypeIndex = idx;
                _shortTypeAmb = amb;
            }
            // Short names declared by more than one type are not resolved.
            if (_shortTypeAmb.Contains(shortName))
                return null;
            Type found;
            _shortTypeIndex.TryGetValue(shortName, out found);
            return found;
        }

        private static Dictionary<string, Type> _fullTypeIndex;

        /// <summary>
        /// Same lazy scan keyed by full name; the first type found for a name wins and later
        /// duplicates are ignored.
        /// </summary>
        private static Type FindTypeByFullName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return null;
            if (_fullTypeIndex == null)
            {
                Dictionary<string, Type> idx = new Dictionary<string, Type>(4096, StringComparer.Ordinal);
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException ex)
                    {
                        types = Array.FindAll(ex.Types, delegate(Type x) { return x != null; });
                    }
                    catch { continue; }
                    for (int i = 0; i < types.Length; i++)
                    {
                        Type t = types[i];
                        if (t == null || t.FullName == null || idx.ContainsKey(t.FullName))
                            continue;
                        idx[t.FullName] = t;
                    }
                }
                _fullTypeIndex = idx;
            }
            Type found;
            _fullTypeIndex.TryGetValue(fullName, out found);
            return found;
        }

        private static readonly Dictionary<string, bool> _slotNumericCache = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Only the built-in integer, floating-point and decimal types count; enums, bool, char and
        /// nullable wrappers do not.
        /// </summary>
        private static bool IsNumericValueType(Type t)
        {
            if (t == null || !t.IsValueType || t.IsEnum)
                return false;
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        // Sources memoize their outcome on first use.
        private static bool SlotSourceIsNumeric(string src)
        {
            // Results are cached per descriptor string; once the cache holds more than 8192
            // entries it is cleared completely before the new entry is added.
            if (string.IsNullOrEmpty(src))
                return false;
            bool cached;
            if (_slotNumericCache.TryGetValue(src, out cached))
                return cached;
            bool result = ResolveSlotNumeric(src);
            if (_slotNumericCache.Count > 8192)
                _slotNumericCache.Clear();
            _slotNumericCache[src] = result;
            return result;
        }

        private static bool ResolveSlotNumeric(string src)
        {
            // Descriptors are "kind:rest"; a string without a colon or with an unknown kind is not
            // numeric.
            int colon = src.IndexOf(':');
            if (colon < 0)
                return false;
            string kind = src.Substring(0, colon);
            string rest = src.Substring(colon + 1);
            if (kind == "field")
            {
                // The last dot splits type from field, so "field:A.B.Count" looks up type "A.B"
                // (short name first, then full name) and field "Count".
                int dot = rest.LastIndexOf('.');
                if (dot <= 0 || dot >= rest.Length - 1)
                    return false;
                Type t = FindTypeByShortName(rest.Substring(0, dot));
                if (t == null)
                    t = FindTypeByFullName(rest.Substring(0, dot));
                if (t == null)
                    return false;
                try
                {
                    FieldInfo f = t.GetField(rest.Substring(dot + 1),
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
                    // Fields of any visibility, static or instance, are accepted; reflection
                    // errors count as not numeric.
                    return f != null && IsNumericValueType(f.FieldType);
                }
                catch { return false; }
            }
            if (kind == "call")
            {
                // "call:Foo::Bar" splits at the first "::" into type "Foo" and method name "Bar";
                // both sides of the separator must be non-empty.
                int sep = rest.IndexOf("::", StringComparison.Ordinal);
                if (sep <= 0 || sep >= rest.Length - 2)
                    return false;
                Type t = FindTypeByShortName(rest.Substring(0, sep));
                if (t == null)
                    t = FindTypeByFullName(rest.Substring(0, sep));
                if (t == null)
                    return false;
                try
                {
                    MethodInfo[] ms = t.GetMethods(
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(delegate(MethodInfo x) { return x.Name == rest.Substring(sep + 2); }).ToArray();
                    if (ms.Length == 0)
                        return false;
                    // Mixed overloads are rejected.
                    for (int i = 1; i < ms.Length; i++)
                    {
                        if (IsNumericValueType(ms[i].ReturnType) != IsNumericValueType(ms[0].ReturnType))
                            return false;
                    }
                    // With all overloads agreeing, the first one's return type decides; a single
                    // overload returning double makes the slot numeric.
                    return IsNumericValueType(ms[0].ReturnType);
                }
                catch { return false; }
            }
            return false;
        }

        /// <summary>
        /// Accepts digits mixed with . , - + % space and /, and needs at least one digit: "1,5%"
        /// and "10 / 20" pass, "-" and "5x" fail.
        /// </summary>
        private static bool LooksNumericText(string v)
        {
            bool hasDigit = false;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (c >= '0' && c <= '9')
                    hasDigit = true;
                else if (c != '.' && c != ',' && c != '-' && c != '+' && c != '%' && c != ' ' && c != '/')
                    return false;
            }
            return hasDigit;
        }

        // Numeric slot sources require number-shaped capture text.
        private bool SlotSourcesConfirm(Match m)
        {
            if (SlotSrc == null || SlotSrc.Count == 0)
                return true;
            // Only slots that have both a descriptor and a template position are checked;
            // descriptor k is tested against group k+1.
            int n = SlotSrc.Count < _slotIndexes.Length ? SlotSrc.Count : _slotIndexes.Length;
            for (int k = 0; k < n; k++)
            {
                string src = SlotSrc[k];
                if (string.IsNullOrEmpty(src))
                    continue;
                int gi = k + 1;
                if (gi >= m.Groups.Count)
                    break;
                string v = m.Groups[gi].Value;
                // An empty capture is not held against the rule.
                if (v.Length == 0)
                    continue;
                if (SlotSourceIsNumeric(src) && !LooksNumericText(v))
                    return false;
            }
            return true;
        }

        // A {*N} placeholder marks a verbatim slot.
        private static bool IsVerbatimSlot(Match p)
        {
            // Checks the second char of the placeholder text, so "{*3}" is verbatim and "{3}" is
            // not.
            return p.Value.Length > 2 && p.Value[1] == '*';
        }

        // Enclosing "tag|attrs" wrappers of a slot, closest first.
        private static string SlotWrapper(string text, int slotStart, int slotEnd)
        {
            // Each step needs an opening tag ending right before the current start, with only
            // whitespace between, and its exact closing tag starting right at the current end;
            // that pair becomes the new boundary. Example: in "<b><i>{*0}</i></b>" the slot yields
            // "i|b". A space before a closing tag stops the walk.
            List<string> frames = new List<string>(2);
            int s = slotStart;
            int e = slotEnd;
            for (;;)
            {
                int close = text.LastIndexOf('>', Math.Max(0, s - 1));
                if (close < 0)
                    break;
                int open = text.LastIndexOf('<', close);
                if (open < 0 || close - open < 2)
                    break;
                if (text.Substring(close + 1, s - close - 1).Trim().Length != 0)
                    break;
                Match tag = OpenTagRx.Match(text.Substring(open, close - open + 1));
                if (!tag.Success)
                    break;
                string name = tag.Groups[1].Value;
                string closeTag = "</" + name + ">";
                if (e + closeTag.Length > text.Length
                    || string.CompareOrdinal(text, e, closeTag, 0, closeTag.Length) != 0)
                    break;
                // A frame is the name plus the rest of the tag, so attributes take part in the
                // comparison.
                frames.Add(name + tag.Groups[2].Value);
                s = open;
                e += closeTag.Length;
            }
            return string.Join("|", frames.ToArray());
        }

        // Every verbatim slot of the template must reappear in the replacement
        // with the same index and the same wrapper frames.
        internal bool VerbatimIdentityOk()
        {
            // Relies on Verbatim, which CompileTemplate sets, so before compiling a rule passes
            // unless Verbatim was set directly. For each verbatim template slot only the first
            // verbatim replacement placeholder with the same digit is compared; a plain {N} with
            // that digit does not count.
            if (!Verbatim) return true;
            if (string.IsNullOrEmpty(Replacement)) return true;
            foreach (Match sm in Placeholder.Matches(Template))
            {
                if (!IsVerbatimSlot(sm)) continue;
                char idx = sm.Groups[1].Value[0];
                string frames = SlotWrapper(Template, sm.Index, sm.Index + sm.Length);
                bool matched = false;
                foreach (Match lm in Placeholder.Matches(Replacement))
                {
                    if (!IsVerbatimSlot(lm) || lm.Groups[1].Value[0] != idx) continue;
                    matched = true;
                    if (!string.Equals(SlotWrapper(Replacement, lm.Index, lm.Index + lm.Length), frames,
                        StringComparison.Ordinal))
                        return false; // wrapper differs
                    break;
                }
                if (!matched) return false;
            }
            return true;
        }

        /// <summary>
        /// Per-thread counter raised and lowered through PushSlotDepth and PopSlotDepth; calls must
        /// be paired, since every apply path compares it with MaxSlotDepth.
        /// </summary>
        [ThreadStatic] private static int _slotDepth;
        internal static void PushSlotDepth() { _slotDepth++; }
        internal static void PopSlotDepth() { _slotDepth--; }

        // First non-ASCII run of the replacement (or template) skeleton up to the next
        // digit, trimmed of surrounding punctuation; null when shorter than 2 chars.
        private string BuildLiteralProbe()
        {
            // Example: a replacement "Stärke {0}" gives skeleton "Stärke " and probe "ärke",
            // because the run starts at the first non-ASCII char rather than at the word start. An
            // all-ASCII skeleton yields no probe.
            string basis = string.IsNullOrEmpty(Replacement) ? Template : Replacement;
            if (string.IsNullOrEmpty(basis)) return null;
            string skeleton = Placeholder.Replace(basis, "");
            if (string.IsNullOrEmpty(skeleton)) return null;
            Match m = NonAscii.Match(skeleton);
            if (!m.Success) return null;
            int start = m.Index;
            int end = start;
            while (end < skeleton.Length && (skeleton[end] < '0' || skeleton[end] > '9')) end++;
            string run = skeleton.Substring(start, end - start).Trim();
            while (run.Length > 0 && " :,.".IndexOf(run[0]) >= 0) run = run.Substring(1);
            while (run.Length > 0 && " :,.".IndexOf(run[run.Length - 1]) >= 0) run = run.Substring(0, run.Length - 1);
            return run.Length >= 2 ? run : null;
        }

        // Longest contiguous run of template text that is not a {N}
        // placeholder, or null when no run reaches MinAnchorLen chars.
        private string BuildAnchor()
        {
            // Segments are trimmed before comparison and ties keep the earlier one: "Damage: {0}
            // per hit" has "Damage:" and "per hit", both 7 chars, so the anchor is "Damage:".
            if (string.IsNullOrEmpty(Template)) return null;
            string best = null;
            int prev = 0;
            foreach (Match m in Placeholder.Matches(Template))
            {
                best = Longer(best, Template.Substring(prev, m.Index - prev));
                prev = m.Index + m.Length;
            }
            best = Longer(best, Template.Substring(prev));
            return best != null && best.Length >= MinAnchorLen ? best : null;
        }

        private static string Longer(string a, string b)
        {
            if (string.IsNullOrEmpty(b)) return a;
            b = b.Trim();
            if (b.Length == 0) return a;
            if (a != null && b.Length <= a.Length) return a;
            return b;
        }

        // Strips [cfg:...] markers from a replacement.
        private static readonly Regex ModPlaceholder = new Regex(
            @"\{[^{}]*\[cfg:[^\]]*\][^{}]*\}|\[cfg:[^\]]*\]",
            RegexOptions.Compiled);

        /// <summary>
        /// Removes whole brace groups containing a [cfg:...] marker as well as bare markers; the
        /// regex runs only when "[cfg:" appears, and a null Replacement gives an empty string.
        /// </summary>
        public string CleanReplacement()
        {
            string r = Replacement ?? "";
            return r.IndexOf("[cfg:", StringComparison.Ordinal) < 0 ? r : ModPlaceholder.Replace(r, string.Empty);
        }

        /// <summary>
        /// Whole-string rewrite. The anchor must occur in the text and the probe must not, the
        /// anchored regex must match, then Homes scope, numeric slot sources and the stopword gate
        /// are checked in that order. On success the output is stored in Owner.TemplateResults
        /// under the input text; an output equal to the input is not stored and gives false.
        /// </summary>
        public bool ApplyTemplate(string text)
        {
            // Cheap miss paths before the regex runs.
            if (_literalAnchor != null
                && text.IndexOf(_literalAnchor, StringComparison.Ordinal) < 0) return false;
            if (!string.IsNullOrEmpty(_literalProbe)
                && text.IndexOf(_literalProbe, StringComparison.Ordinal) >= 0) return false;
            if (_templateRegex == null) return false;
            Match m = _templateRegex.Match(text);
            if (!m.Success) return false;
            if (Homes != null && Homes.Length > 0 && !HostScope.Matches(Homes, Template,
                Owner != null && Owner.InAttributedPass))
                return false;
            if (SlotSrc != null && SlotSrc.Count > 0 && !SlotSourcesConfirm(m))
                return false;
            if (_stopwordSkeleton && StopwordGateTrips(m)) return false;
            // Below MaxSlotDepth each capture is translated through the owner; at the limit the
            // raw captures are substituted as they are.
            string resolved = _slotDepth < MaxSlotDepth ? BuildOutputTranslated(m) : m.Result(BuildOutput());
            if (string.Equals(resolved, text, StringComparison.Ordinal)) return false;
            Owner.TemplateResults[text] = resolved;
            return true;
        }

        private static bool AnySlotHasDigit(Match m)
        {
            // Scans every capture group, so a digit in any slot meets the stopword gate's digit
            // requirement.
            for (int i = 1; i < m.Groups.Count; i++)
            {
                string v = m.Groups[i].Value;
                for (int j = 0; j < v.Length; j++)
                {
                    if (v[j] >= '0' && v[j] <= '9') return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Longest capture a stopword-skeleton rule accepts in any slot.
        /// </summary>
        private const int StopwordSlotMaxLen = 24;

        private static bool AnySlotTooLong(Match m)
        {
            for (int i = 1; i < m.Groups.Count; i++)
            {
                if (m.Groups[i].Value.Length > StopwordSlotMaxLen) return true;
            }
            return false;
        }

        // Stopword-only skeletons need a digit in some slot (outside the attributed
        // pass) and no overlong slot; VALHEIMCN_NO_SLOTGUARD=1 lifts the gate in
        // the attributed pass.
        private bool StopwordGateTrips(Match m)
        {
            // Without the variable the gate trips when no slot holds a digit outside the
            // attributed pass, or when any slot exceeds 24 chars. With it set to "1" the outcome
            // outside the attributed pass is the same, but inside it the gate never trips.
            // Example: "{0} of {1}" matching "Sword of Fire" has no digit, so it trips outside the
            // attributed pass. The variable is read on every call.
            bool attributed = Owner != null && Owner.InAttributedPass;
            if (Environment.GetEnvironmentVariable("VALHEIMCN_NO_SLOTGUARD") == "1")
                return !attributed && (!AnySlotHasDigit(m) || AnySlotTooLong(m));
            return (!AnySlotHasDigit(m) && !attributed) || AnySlotTooLong(m);
        }

        /// <summary>
        /// Walks the cleaned replacement, copying literal text and resolving each placeholder digit
        /// to the first template slot with that digit. Verbatim template slots keep their tags and
        /// translate only text runs; other captures go through Owner.TranslateSlot, falling back to
        /// the raw capture on null. A placeholder whose digit has no template slot emits nothing.
        /// </summary>
        private string BuildOutputTranslated(Match m)
        {
            string rep = CleanReplacement();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(rep.Length + 24);
            int lastEnd = 0;
            foreach (Match p in Placeholder.Matches(rep))
            {
                sb.Append(rep, lastEnd, p.Index - lastEnd);
                lastEnd = p.Index + p.Length;
                int n = p.Groups[1].Value[0] - '0';
                int gi = -1;
                for (int k = 0; k < _slotIndexes.Length; k++)
                {
                    if (_slotIndexes[k] == n) { gi = k; break; }
                }
                if (gi >= 0 && gi + 1 < m.Groups.Count)
                {
                    string raw = m.Groups[gi + 1].Value;
                    if (_slotVerbatim != null && gi < _slotVerbatim.Length && _slotVerbatim[gi])
                    {
                        sb.Append(TranslateVerbatimBody(raw) ?? raw);
                        continue;
                    }
                    string s = Owner.TranslateSlot(raw);
                    sb.Append(s ?? raw);
                }
            }
            sb.Append(rep, lastEnd, rep.Length - lastEnd);
            return sb.ToString();
        }

        // Translates the text runs between tags, passing the tags through.
        // Returns null when nothing changed.
        private string TranslateVerbatimBody(string raw)
        {
            // Tag-free input is handled as one chunk. Example: "<b>iron</b>" keeps both tags and
            // passes only "iron" to LocalizeChunk; an unclosed '<' copies the rest of the string
            // unchanged.
            if (string.IsNullOrEmpty(raw) || (raw.IndexOf('<') < 0 && raw.IndexOf('>') < 0))
                return LocalizeChunk(raw);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(raw.Length + 8);
            bool changed = false;
            int i = 0;
            while (i < raw.Length)
            {
                if (raw[i] == '<')
                {
                    int gt = raw.IndexOf('>', i);
                    if (gt < 0) { sb.Append(raw, i, raw.Length - i); break; }
                    sb.Append(raw, i, gt - i + 1);
                    i = gt + 1;
                    continue;
                }
                int lt = raw.IndexOf('<', i);
                if (lt < 0) lt = raw.Length;
                string run = raw.Substring(i, lt - i);
                string loc = LocalizeChunk(run);
                if (loc == null)
                {
                    sb.Append(run);
                }
                else
                {
                    sb.Append(loc);
                    changed = true;
                }
                i = lt;
            }
            return changed ? sb.ToString() : null;
        }

        // Translates the trimmed piece, keeping its surrounding spacing.
        private string LocalizeChunk(string seg)
        {
            // Pieces shorter than 2 trimmed chars or without an ASCII letter are skipped. The
            // translation is spliced between the original leading and trailing whitespace, so "
            // iron " becomes " X " when "iron" translates to "X". Null means no change.
            if (string.IsNullOrEmpty(seg)) return null;
            string core = seg.Trim();
            if (core.Length < 2) return null;
            if (!LetterWord.IsMatch(core)) return null;
            string loc = Owner.TranslateSlot(core);
            if (string.IsNullOrEmpty(loc) || string.Equals(loc, core, StringComparison.Ordinal))
                return null;
            int ci = seg.IndexOf(core, StringComparison.Ordinal);
            if (ci < 0) return null;
            return seg.Substring(0, ci) + loc + seg.Substring(ci + core.Length);
        }

        /// <summary>
        /// Rewrites the first unanchored match inside a longer text and returns the whole rebuilt
        /// string through rebuilt, leaving TemplateResults untouched; rebuilt stays null on any
        /// false return. Slot sources are not checked on this path.
        /// </summary>
        public bool ApplyTemplateSub(string text, out string rebuilt)
        {
            rebuilt = null;
            if (_templateRegexSub == null) return false; // not a sub-capable rule
            if (_literalAnchor != null && text.IndexOf(_literalAnchor, StringComparison.Ordinal) < 0)
                return false;
            if (!string.IsNullOrEmpty(_literalProbe)
                && text.IndexOf(_literalProbe, StringComparison.Ordinal) >= 0)
                return false;
            Match m = _templateRegexSub.Match(text);
            if (!m.Success) return false;
            // The sub arm needs a span of at least 24 chars. Unless the template itself is
            // multi-line, the text must also contain a line break. Only the first match is
            // replaced.
            if (m.Value.Length < MultiLineMinLen) return false;
            // Example: a 30-char match in a single-line text is still rejected unless the template
            // itself contains a line break.
            if (!IsMultiLine && text.IndexOf('\n') < 0) return false;
            if (Homes != null
                && Homes.Length > 0
                && !HostScope.Matches(Homes, Template, Owner != null && Owner.InAttributedPass))
                return false;
            if (_stopwordSkeleton && StopwordGateTrips(m)) return false;
            string frag = _slotDepth < MaxSlotDepth ? BuildOutputTranslated(m) : m.Result(BuildOutput());
            if (string.IsNullOrEmpty(frag) || string.Equals(frag, m.Value, StringComparison.Ordinal))
                return false;
            rebuilt = text.Substring(0, m.Index) + frag + text.Substring(m.Index + m.Length);
            return true;
        }

        // Matches the template as a substring of a longer text.
        public bool ApplyFragmentSub(string text, out string rebuilt, out int spanLetters)
        {
            // Works like ApplyTemplateSub but is gated by span size and anchor strength instead of
            // line breaks, and also reports the matched span's letter count; the outputs stay null
            // and 0 on failure.
            rebuilt = null;
            spanLetters = 0;
            if (_templateRegexFrag == null) return false;
            if (_literalAnchor != null && text.IndexOf(_literalAnchor, StringComparison.Ordinal) < 0)
                return false;
            if (!string.IsNullOrEmpty(_literalProbe)
                && text.IndexOf(_literalProbe, StringComparison.Ordinal) >= 0)
                return false;
            Match m = _templateRegexFrag.Match(text);
            if (!m.Success) return false;
            // The span floor drops from 24 to 8 chars only for rules with Homes during the
            // attributed pass.
            int floor = (Homes != null && Homes.Length > 0
                && Owner != null && Owner.InAttributedPass) ? FragMinSpanHome : MultiLineMinLen;
            if (m.Value.Length < floor) return false;
            // A short anchor needs a long enough span or one covering most of the text.
            if (_literalAnchor != null && _literalAnchor.Length < FragAnchorMin)
            {
                // Example: with a 6-char anchor and a 10-letter span, a text of 15 letters passes
                // (1000 ≥ 900) while one of 20 letters fails (1000 < 1200).
                int spanCount = ModDictionary.CountAsciiLetters(m.Value);
                int textLetters = ModDictionary.CountAsciiLetters(text);
                if (spanCount < FragAnchorMin)
                {
                    if (textLetters <= 0 || spanCount * 100 < textLetters * FragSelfPct)
                        return false;
                }
            }
            if (Homes != null && Homes.Length > 0
                && !HostScope.Matches(Homes, Template, Owner != null && Owner.InAttributedPass))
                return false;
            if (_stopwordSkeleton && StopwordGateTrips(m)) return false;
            string frag = _slotDepth < MaxSlotDepth ? BuildOutputTranslated(m) : m.Result(BuildOutput());
            if (string.IsNullOrEmpty(frag) || string.Equals(frag, m.Value, StringComparison.Ordinal))
                return false;
            // The count is taken from the original span, not from the replacement output.
            spanLetters = ModDictionary.CountAsciiLetters(m.Value);
            rebuilt = text.Substring(0, m.Index) + frag + text.Substring(m.Index + m.Length);
            return true;
        }

        // {N} placeholders become group references; unmatched ones collapse to empty.
        private string BuildOutput()
        {
            // Produces a Match.Result pattern: template slots [1, 0] (from "{1} of {0}") and
            // replacement "{0} - {1}" give "${2} - ${1}".
            string rep = Replacement ?? "";
            if (rep.IndexOf("[cfg:", StringComparison.Ordinal) >= 0) rep = ModPlaceholder.Replace(rep, string.Empty);
            return Placeholder.Replace(rep, delegate(Match p)
            {
                int n = p.Groups[1].Value[0] - '0';
                int gi = -1;
                for (int k = 0; k < _slotIndexes.Length; k++)
                {
                    if (_slotIndexes[k] == n) { gi = k; break; }
                }
                // References are 1-based: the k-th template slot becomes "${k+1}".
                if (gi >= 0)
                    return "${" + (gi + 1) + "}";
                return "";
            });
        }

        /// <summary>
        /// Must run after Template, Replacement and Homes are set and before any apply method; an
        /// empty Template leaves the regexes unbuilt, so every apply path returns false. It reads
        /// the placeholders once, measures the literal skeleton, then builds the regexes, slot
        /// tables, probe and anchor; FragCapable needs the anchor, so it comes after BuildAnchor.
        /// </summary>
        public void CompileTemplate()
        {
            if (string.IsNullOrEmpty(Template)) return;
            IsMultiLine = Template.IndexOf('\n') >= 0;
            List<Match> matches = new List<Match>();
            foreach (Match m in Placeholder.Matches(Template))
            {
                matches.Add(m);
            }

            List<int> slotIdx = new List<int>();
            List<bool> slotVerb = new List<bool>();
            for (int i = 0; i < matches.Count; i++)
            {
                slotIdx.Add(matches[i].Groups[1].Value[0] - '0');
                slotVerb.Add(IsVerbatimSlot(matches[i]));
            }

            // Total skeleton length and literal run lengths.
            int realSkel = 0;
            {
                // Example: "Damage: {0} per hit" gives 7 + 7 = 14 skeleton chars.
                int pos = 0;
                foreach (Match sm in matches)
                {
                    realSkel += Template.Substring(pos, sm.Index - pos).Trim().Length;
                    pos = sm.Index + sm.Length;
                }
                realSkel += Template.Substring(pos).Trim().Length;
            }
            SkeletonLen = realSkel;
            int qualChars = 0;
            int qualMaxRun = 0;
            List<string> literalWords = new List<string>(4);
            {
                int pos = 0;
                for (int i = 0; i <= matches.Count; i++)
                {
                    // The loop runs one step past the last placeholder so the trailing segment is
                    // measured too.
                    int segEnd = i < matches.Count ? matches[i].Index : Template.Length;
                    string seg = Template.Substring(pos, segEnd - pos).Trim();
                    pos = i < matches.Count ? matches[i].Index + matches[i].Length : segEnd;
                    foreach (Match wm in LetterWord.Matches(seg))
                        literalWords.Add(wm.Value);
                    int run = 0;
                    foreach (char ch in seg)
                    {
                        // Example: the segments "Damage:" and "per hit" give 12 qualifying chars
                        // and a longest run of 6, since the colon and the space break runs.
                        bool alnum = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                            || (ch >= '0' && ch <= '9') || ch >= 0x4e00 && ch <= 0x9fff;
                        // qualChars counts every ASCII letter, digit or CJK character.
                        // qualMaxRun is the longest unbroken stretch of them, so a space or
                        // punctuation resets it.
                        if (alnum) { qualChars++; if (++run > qualMaxRun) qualMaxRun = run; }
                        else run = 0;
                    }
                }
            }
            // Stopword skeleton: no literal word outside the list.
            _stopwordSkeleton = matches.Count > 0 && literalWords.Count > 0;
            // Example: "{0} of {1}" has only "of" and is a stopword skeleton, while "{0} of Fire"
            // is not; a template without placeholders or without letter words never is.
            for (int i = 0; i < literalWords.Count && _stopwordSkeleton; i++)
            {
                if (!StopwordSet.Contains(literalWords[i])) _stopwordSkeleton = false;
            }
            // For the Damage example, 12 qualifying chars is below 14, so effQualified is false,
            // and 14 skeleton chars is below 32, so the rule is sub-capable only if it spans
            // lines.
            bool effQualified = qualChars >= SubEffSkeletonMin && qualMaxRun >= SubAlphaRunMin;
            SubSkeletonQualified = effQualified && realSkel < SubSkeletonMin;
            SubCapable = IsMultiLine || realSkel >= SubSkeletonMin || effQualified;

            _templateRegex = BuildTemplateRegex(matches, true);
            // The sub and fragment regexes use the same unanchored pattern; each is built only
            // when its arm is enabled.
            _templateRegexSub = SubCapable ? BuildTemplateRegex(matches, false) : null;
            _slotIndexes = slotIdx.ToArray();
            _slotVerbatim = slotVerb.ToArray();
            Verbatim = false;
            for (int vi = 0; vi < _slotVerbatim.Length; vi++)
                if (_slotVerbatim[vi]) { Verbatim = true; break; }
            _literalProbe = BuildLiteralProbe();
            _literalAnchor = BuildAnchor();
            bool homeQualified = Homes != null && Homes.Length > 0;
            // A non-null anchor already has MinAnchorLen chars, so rules with Homes qualify with
            // any anchor while others need FragAnchorMin (12) chars.
            FragCapable = _literalAnchor != null
                && (_literalAnchor.Length >= FragAnchorMin || homeQualified && _literalAnchor.Length >= MinAnchorLen);
            _templateRegexFrag = FragCapable ? BuildTemplateRegex(matches, false) : null;
        }

        // Builds the pattern, anchored with ^...$ or unanchored.
        private Regex BuildTemplateRegex(List<Match> matches, bool anchored)
        {
            // Literal segments are escaped and each placeholder becomes one capture group in
            // reading order. Slot captures exclude '\n', so only literal text can span lines.
            // Example: "Damage: {0} per hit" anchored gives ^Damage:\ ([^\n]*?)\ per\ hit$ with a
            // lazy slot.
            StringBuilder rx = new StringBuilder();
            if (anchored) rx.Append('^');
            int cursor = 0;
            // Multi-slot templates bound non-terminal slots to SlotMaxLen chars.
            bool multi = matches.Count >= 2;
            string wid = multi ? "{0," + SlotMaxLen + "}" : "*";
            for (int k = 0; k < matches.Count; k++)
            {
                Match m = matches[k];
                rx.Append(EscapeLiteral(Template.Substring(cursor, m.Index - cursor)));
                // term is true when literal text follows the slot; only such slots are lazy and,
                // in multi-slot templates, capped at 64 chars, while a trailing slot is greedy.
                bool term = m.Index + m.Length < Template.Length;
                string wide = term ? wid : "*";
                if (IsVerbatimSlot(m))
                {
                    // Verbatim slots allow up to 128 chars when literal text follows, any length
                    // at the end, and get no numeric handling.
                    rx.Append(term ? "([^\\n]{0," + VerbatimSlotMaxLen + "}?)" : "([^\\n]*)");
                    cursor = m.Index + m.Length;
                    continue;
                }
                if (HasNumericFormat(m))
                    rx.Append(@"((?<![\d.,])[\d.,]*)");
                else if (IsNumericSlot(Template, m))
                    rx.Append(term ? @"((?<![\d.,])[\d.,]+|[^\n]" + wide + "?)"
                                   : @"((?<![\d.,])[\d.,]+|[^\n]*)");
                else if (term)
                    rx.Append("([^\\n]" + wide + "?)");
                else
                    rx.Append("([^\\n]" + wide + ")");
                cursor = m.Index + m.Length;
            }
            rx.Append(EscapeLiteral(Template.Substring(cursor)));
            if (anchored) rx.Append('$');
            // Singleline has no effect here, since every dot in the pattern is escaped.
            return new Regex(rx.ToString(), RegexOptions.Singleline);
        }

        // A slot directly followed by a digit in the template.
        private static bool IsNumericSlot(string template, Match slot)
        {
            // Example: in "{0}5%" the slot is followed by '5' and counts as numeric; a slot at the
            // end of the template never does.
            int after = slot.Index + slot.Length;
            if (after < template.Length)
            {
                char c = template[after];
                if (c >= '0' && c <= '9')
                    return true;
            }
            return false;
        }

        // Placeholder with a numeric format spec, e.g. "{0:P1}" or "{0:0.0}".
        private static bool HasNumericFormat(Match slot)
        {
            // The spec between ':' and the last '}' may contain only 0, #, . , % + - space and the
            // letters C D E F G N P X in either case, and needs at least one 0 or #: "{0:0.0}"
            // qualifies, while "{0:N}" and "{0:}" do not.
            string ph = slot.Value; // "{0:P1}"
            int colon = ph.IndexOf(':');
            if (colon < 0)
                return false;
            int close = ph.LastIndexOf('}');
            if (close <= colon + 1)
                return false; // no format spec
            bool numeric = false;
            for (int i = colon + 1; i < close; i++)
            {
                char c = ph[i];
                if (c == '0' || c == '#') { numeric = true; continue; }
                if (c == '.' || c == ',' || c == '%' || c == '+' || c == '-' || c == ' '
                    || "CcDdEeFfGgNnPpXx".IndexOf(c) >= 0)
                    continue;
                return false; // unknown spec
            }
            return numeric;
        }

        private static string EscapeLiteral(string s)
        {
            return s.Length == 0 ? "" : Regex.Escape(s);
        }
    }
}
