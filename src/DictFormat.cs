/*
 * Converts translation dictionary documents, held as Json.NET JObjects, from the schema 3 layout
 * to schema 4. It carries translations from an older official dictionary onto empty entries of a
 * newer document, merges in official entries the document lacks, and writes the tree as JSON with
 * a fixed layout. Transform and TransformObjects reshape a document in memory. CarryOver,
 * CarryOverPatterns and CarryOverTokens fill only empty translations, UnionOfficial adds entries
 * whose key is absent, and Serialize renders the final tree. Every carry-over and union step
 * returns early unless the official document declares meta.schema 4. They share one
 * source-equivalence rule: exact match, or equality after whitespace normalisation.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimCN
{
    /// <summary>dict schema 4：strings 与 objects 的格式转换、官标译文结转、官标并集，以及稳定格式的 JSON 写出。
    /// strings 条目为 原文键 → {"src": ..., "zh": ...}；自定义字段(如 from 以外的附加键)原样保留在值块里。</summary>
    internal static class DictFormat
    {
        /// <summary>
        /// Maps the text inside a bracketed config-description marker to its Chinese rendering.
        /// SplitCfgMarker strips only markers whose inner text is a key here, and MarkerZh uses the
        /// table to translate a marker that appears only in the newer source. Ordinal comparison
        /// means case and spacing must match exactly.
        /// </summary>
        static readonly Dictionary<string, string> CfgMarkers = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["Server"] = "服务器", ["Yours"] = "你的", ["Key, yours"] = "按键，你的",
            ["Yours, follows the server while connected"] = "你的，联机时跟随服务器",
            ["Synced with Server"] = "已与服务器同步", ["Not Synced with Server"] = "未与服务器同步",
            ["Client side Config"] = "客户端配置", ["Local setting, not synced"] = "本地设置，不同步",
        };
        /// <summary>
        /// Matches a leading bracket group of 1 to 80 characters with no nested brackets, followed
        /// by one whitespace character; for "[Server] Max players" it captures "Server", and the
        /// match length of 9 includes the trailing space.
        /// </summary>
        static readonly Regex CfgMarkRx = new Regex(@"^\[([^\[\]]{1,80})\]\s");

        /// <summary>
        /// Read-only source-to-translation table with two tiers: exact ordinal keys, then
        /// whitespace-normalized keys as a fallback. In each tier the first registration of a key
        /// wins, so the order of Add calls decides duplicates.
        /// </summary>
        internal sealed class SrcLookup
        {
            readonly Dictionary<string, string> _exact = new Dictionary<string, string>(System.StringComparer.Ordinal);
            readonly Dictionary<string, string> _norm = new Dictionary<string, string>(System.StringComparer.Ordinal);
            internal void Add(string src, string zh)
            {
                // Pairs with an empty source or translation, or whose translation equals the
                // source (that is, untranslated), are not registered.
                if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(zh)) return;
                if (string.Equals(src, zh, System.StringComparison.Ordinal)) return;
                if (!_exact.ContainsKey(src)) _exact[src] = zh;
                var nk = NormalizeWhitespace(src);
                // The normalized key collapses whitespace runs to one space and trims, so "Max
                // players\n" and "Max players" share the key "Max players"; an all-whitespace
                // source normalizes to empty and is not added to the second tier.
                if (!string.IsNullOrEmpty(nk) && !_norm.ContainsKey(nk)) _norm[nk] = zh;
            }
            /// <summary>
            /// Same two-tier test as TryGet, without returning the translation.
            /// </summary>
            internal bool Has(string src)
            {
                if (string.IsNullOrEmpty(src)) return false;
                if (_exact.ContainsKey(src)) return true;
                var nk = NormalizeWhitespace(src);
                return !string.IsNullOrEmpty(nk) && _norm.ContainsKey(nk);
            }
            /// <summary>
            /// Tries the exact tier, then the normalized one; returns false with zh null when both
            /// miss.
            /// </summary>
            internal bool TryGet(string src, out string zh)
            {
                zh = null;
                if (string.IsNullOrEmpty(src)) return false;
                if (_exact.TryGetValue(src, out zh)) return true;
                var nk = NormalizeWhitespace(src);
                if (!string.IsNullOrEmpty(nk) && _norm.TryGetValue(nk, out zh)) return true;
                zh = null;
                return false;
            }
        }

        /// <summary>旧格式 3 拓扑 → 新格式 4；纯内存变换，返回同一 doc。</summary>
        public static JObject Transform(JObject doc)
        {
            var meta = doc["meta"] as JObject;
            // The schema number is set before the conversion below; BuildSrcLookup and the
            // carry-over methods accept only documents whose meta.schema is 4.
            if (meta != null) meta["schema"] = 4;

            var objects = doc["objects"] as JObject;
            if (objects != null) doc["objects"] = TransformObjects(objects);

            var strs = doc["strings"] as JObject;
            if (strs != null)
            {
                var ns = new JObject();
                foreach (var pr in strs)
                {
                    var v = pr.Value as JObject;
                    // Only entries that carry a from field are rebuilt. src and zh are copied
                    // first so they lead the key order, from is dropped, and the other fields
                    // follow in their original order. Entries without from, including plain
                    // strings, are kept as they are.
                    if (v != null && v["from"] != null)
                    {
                        var nv = new JObject();
                        if (v["src"] != null) nv["src"] = v["src"];
                        if (v["zh"] != null) nv["zh"] = v["zh"];
                        foreach (var kp in v)
                            if (kp.Key != "src" && kp.Key != "zh" && kp.Key != "from") nv[kp.Key] = kp.Value;
                        ns[pr.Key] = nv;
                    }
                    else ns[pr.Key] = pr.Value;
                }
                doc["strings"] = ns;
            }
            return doc;
        }

        /// <summary>
        /// Regroups the flat schema 3 object map (id to {type, fields}) into buckets by type.
        /// config_section becomes section id to translated name, config becomes key to a flattened
        /// field map, and every other type keeps its original entries under a bucket named by its
        /// type. Entries that are not objects are dropped.
        /// </summary>
        static JObject TransformObjects(JObject old)
        {
            var css = new JObject();
            var cfgOld = new JObject();
            var otherOld = new Dictionary<string, JObject>();
            foreach (var pr in old)
            {
                var v = pr.Value as JObject;
                if (v == null) continue;
                var t = (string)v["type"] ?? "";
                var oid = pr.Key;
                if (t == "config_section")
                {
                    // Strips the 7-character "cfgsec:" prefix, so "cfgsec:General" becomes
                    // "General"; ids without the prefix are kept whole.
                    var csid = oid.StartsWith("cfgsec:", System.StringComparison.Ordinal) ? oid.Substring(7) : oid;
                    var nm = ZhOf(v["fields"]?["name"]);
                    // A section whose name has no translation gets an empty string rather than
                    // being omitted.
                    css[csid] = nm ?? "";
                }
                else if (t == "config" && oid.StartsWith("cfg:", System.StringComparison.Ordinal))
                {
                    // Drops the 4-character "cfg:" prefix to form the config key.
                    var rk = oid.Substring(4);
                    var f = v["fields"] as JObject ?? new JObject();
                    var nf = new JObject();
                    foreach (var fp in f)
                    {
                        var fo = fp.Value as JObject;
                        if (fo == null) { nf[fp.Key] = fp.Value; continue; }
                        var ty = (string)fo["ty"];
                        // Fields typed binding or storage are not carried into schema 4.
                        if (ty == "binding" || ty == "storage") continue;
                        // In schema 4 a config name is stored as its translation string alone.
                        if (fp.Key == "name") nf["name"] = ZhOf(fo) ?? "";
                        else if (fp.Key == "desc")
                        {
                            var nv = new JObject();
                            if (fo["src"] != null) nv["src"] = fo["src"];
                            nv["zh"] = fo["zh"] ?? "";
                            nf["desc"] = nv;
                        }
                        else if (fp.Key.StartsWith("value:", System.StringComparison.Ordinal))
                        {
                            // A value field is re-keyed by its source text when one is present, so
                            // "value:0" with src "Off" becomes "value:Off", and its content
                            // collapses to the translation; without a src the old suffix is
                            // reused.
                            var val = (string)fo["src"] ?? fp.Key.Substring(6);
                            nf["value:" + val] = ZhOf(fo) ?? "";
                        }
                        else
                        {
                            // Any other field keeps the {src, zh} object shape, with zh defaulting
                            // to empty, from removed, and any extra fields kept.
                            var nv = new JObject();
                            if (fo["src"] != null) nv["src"] = fo["src"];
                            nv["zh"] = fo["zh"] ?? "";
                            foreach (var kp in fo)
                                if (kp.Key != "src" && kp.Key != "zh" && kp.Key != "from") nv[kp.Key] = kp.Value;
                            nf[fp.Key] = nv;
                        }
                    }
                    cfgOld[rk] = nf;
                }
                else
                {
                    JObject bucket;
                    if (!otherOld.TryGetValue(t, out bucket)) bucket = otherOld[t] = new JObject();
                    bucket[oid] = v;
                }
            }

            var ob = new JObject();
            // Empty buckets are left out of the result.
            if (css.Count > 0) ob["config_section"] = css;
            if (cfgOld.Count > 0) ob["config"] = cfgOld;
            foreach (var kv in otherOld) if (kv.Value.Count > 0) ob[kv.Key] = kv.Value;
            return ob;
        }

        /// <summary>字段条目的译文兼容旧值（字符串或对象）</summary>
        static string ZhOf(JToken e)
        {
            var s = e as JValue;
            if (s != null) return s.ToString();
            return (e as JObject)?["zh"]?.ToString();
        }

        /// <summary>官标结转：doc 中译文为空的条目沿用旧版官标译文。字符串族先按键沿用
        /// (原文须等价；旧版纯文本条目直接沿用)，否则按原文(含空白容错)反查；
        /// objects 族 config_section/config 按键沿用，其它类型按字段原文反查。
        /// 既有译文绝不覆盖，返回写回条数。</summary>
        public static int CarryOver(JObject doc, JObject official)
        {
            if (doc == null || official == null) return 0;                  // 官标解析失败 → 静默跳过
            var srcZh = BuildSrcLookup(official, true, false);              // 仅字符串族
            var objSrcZh = BuildSrcLookup(official, false, true);           // 仅 objects 族
            if (srcZh == null && objSrcZh == null) return 0;                // 非格式 4 官标 → 静默跳过

            // 旧版官标键 → (原文, 译文)；纯文本条目记入 plainPrev
            var prev = new Dictionary<string, KeyValuePair<string, string>>(System.StringComparer.Ordinal);
            // Keys whose old entry was a plain string. Such entries have no recorded source, so
            // their translation is reused by key without the source check.
            var plainPrev = new HashSet<string>(System.StringComparer.Ordinal);
            var oldS = official["strings"] as JObject;
            if (oldS != null)
                foreach (var pr in oldS)
                {
                    string src, zh;
                    var ov = pr.Value as JObject;
                    // Object entries take src from the field, or fall back to the key; pairs with
                    // an empty source or translation are not remembered.
                    if (ov != null) { src = (string)ov["src"] ?? pr.Key; zh = (string)ov["zh"]; }
                    else { src = pr.Key; zh = pr.Value?.ToString(); plainPrev.Add(pr.Key); }
                    if (!string.IsNullOrEmpty(src) && !string.IsNullOrEmpty(zh)) prev[pr.Key] = new KeyValuePair<string, string>(src, zh);
                }

            int n = 0;
            var strs = doc["strings"] as JObject;
            if (strs != null)
                foreach (var pr in strs)
                {
                    var cur = pr.Value as JObject;
                    if (cur == null || !string.IsNullOrEmpty((string)cur["zh"])) continue;     // 既有译文绝不覆盖
                    if (IsHexColorValue((string)cur["src"] ?? pr.Key)) continue;  // 颜色码值不结转
                    var src = (string)cur["src"] ?? pr.Key;
                    KeyValuePair<string, string> old;
                    // A key match comes first. The old translation is reused when the sources are
                    // equivalent, for example "Open  door" and "Open door". When the source
                    // changed in substance, the key match is ignored and the source-text lookup
                    // below is tried instead.
                    if (prev.TryGetValue(pr.Key, out old))
                    {
                        // 原文实质不同(非空白差异)则不按键沿用；纯文本旧条目直接沿用
                        if ((plainPrev.Contains(pr.Key) || SrcEquivalent(src, old.Key)))
                        { cur["zh"] = old.Value; n++; continue; }
                    }
                    // Falls back to a lookup by source text across all old string entries, so an
                    // entry whose key changed but whose source did not still gets its translation.
                    if (srcZh != null)
                    {
                        string z;
                        if (srcZh.TryGet((string)cur["src"] ?? pr.Key, out z)) { cur["zh"] = z; n++; }   // 精确 + 空白容错
                    }
                }

            var objs = doc["objects"] as JObject;
            var oldObjs = official["objects"] as JObject;
            // Object carry-over runs only when the objects lookup was built and both sides have
            // objects; each bucket of the doc is walked against the bucket of the same name in the
            // official document.
            if (objSrcZh != null && objs != null && oldObjs != null)
                foreach (var blk in objs)
                {
                    var bl = blk.Value as JObject;
                    if (bl == null) continue;
                    var ob = oldObjs[blk.Key] as JObject;
                    if (ob == null) continue;
                    // Sections store the translated name directly, so an empty doc value takes the
                    // non-empty old value under the same section id.
                    if (blk.Key == "config_section")
                    {
                        foreach (var pr in bl)
                        {
                            var cur = pr.Value as JValue;
                            if (cur == null || !string.IsNullOrEmpty(cur.ToString())) continue;
                            var o = ob[pr.Key] as JValue;
                            if (o != null && !string.IsNullOrEmpty(o.ToString()))
                            { bl[pr.Key] = o.ToString(); n++; continue; }       // 节名原值即译文
                        }
                        continue;
                    }
                    if (blk.Key != "config")                                    // 其它类型：按字段原文反查
                    {
                        foreach (var pr in bl)
                        {
                            var eo = (pr.Value as JObject)?["fields"] as JObject;
                            if (eo == null) continue;
                            foreach (var fp in eo)
                            {
                                var fo = fp.Value as JObject;
                                string fz;
                                // Only field objects with an empty zh are filled, by looking up
                                // their src in the objects-only table; a null src fails the
                                // lookup.
                                if (fo != null && string.IsNullOrEmpty((string)fo["zh"]) && objSrcZh.TryGet((string)fo["src"], out fz))
                                { fo["zh"] = fz; n++; }
                            }
                        }
                        continue;
                    }
                    // Config entries are matched by key; name, desc and the value: fields are each
                    // filled only when empty.
                    foreach (var pr in bl)
                    {
                        var ci = pr.Value as JObject; var oi = ob[pr.Key] as JObject;
                        if (ci == null || oi == null) continue;
                        var cn = ci["name"] as JValue;                          // name 空 + 旧版有 name → 沿用旧版
                        if (cn != null && string.IsNullOrEmpty(cn.ToString()))
                        { var on = (string)oi["name"]; if (!string.IsNullOrEmpty(on)) { ci["name"] = on; n++; } }
                        var cd = ci["desc"] as JObject; var od = oi["desc"] as JObject;   // desc 为 {"src","zh"}
                        var dz = od != null ? (string)od["zh"] : null;
                        // When a desc exists, DescSame decides whether the old translation still
                        // fits. If the new source gained a marker, its translated form is prefixed
                        // unless the old translation already starts with "[". For example, new src
                        // "[Server] Max players", old src "Max players" and old zh T give the
                        // table's rendering of Server in brackets, a space, then T.
                        if (cd != null)
                        {
                            if (string.IsNullOrEmpty((string)cd["zh"]) && !string.IsNullOrEmpty(dz))
                            {
                                string am;
                                if (DescSame((string)cd["src"], od != null ? (string)od["src"] : null, out am))
                                {
                                    if (!string.IsNullOrEmpty(am) && !dz.StartsWith("[", System.StringComparison.Ordinal))
                                    { var zm = MarkerZh(am); if (!string.IsNullOrEmpty(zm)) dz = zm + " " + dz; }
                                    cd["zh"] = dz; n++;
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(dz))
                        { ci["desc"] = od.DeepClone(); n++; }
                        // In schema 4 the value: entries are plain strings; an empty one takes the
                        // non-empty old string stored under the same key.
                        foreach (var vp in ci)
                        {
                            if (!vp.Key.StartsWith("value:", System.StringComparison.Ordinal)) continue;
                            var cv = vp.Value as JValue;
                            if (cv == null || !string.IsNullOrEmpty(cv.ToString())) continue;
                            if (IsHexColorValue(cv.ToString())) continue;
                            var ov = (string)oi[vp.Key];
                            if (!string.IsNullOrEmpty(ov)) { ci[vp.Key] = ov; n++; }
                        }
                    }
                }
            return n;
        }

        /// <summary>自格式 4 官标构建 src→译文 只读查表；原样查不到时回落空白归一。
        /// 非格式 4 → 返回 null。withStrings/withObjects 选择登记的族。</summary>
        internal static SrcLookup BuildSrcLookup(JObject official, bool withStrings = true, bool withObjects = true)
        {
            if (official == null) return null;
            var meta = official["meta"] as JObject;
            if ((int?)meta?["schema"] != 4) return null;                    // 旧格式 3 官标 → 静默跳过
            var t = new SrcLookup();
            if (withStrings)
            {
                var strs = official["strings"] as JObject;
                if (strs != null)
                    foreach (var pr in strs)
                    {
                        var plain = pr.Value as JValue;                     // 纯文本条目：键即原文
                        if (plain != null) { t.Add(pr.Key, plain.ToString()); continue; }
                        var o = pr.Value as JObject;
                        // Object entries register src, or the key when src is absent, against zh;
                        // Add discards empty or untranslated pairs.
                        if (o != null) t.Add((string)o["src"] ?? pr.Key, (string)o["zh"]);
                    }
            }

            if (withObjects)
            {
            var objs = official["objects"] as JObject;
            if (objs != null)
                foreach (var blk in objs)
                {
                    var bl = blk.Value as JObject;
                    if (bl == null) continue;
                    if (blk.Key == "config_section")                        // config_section 原值即译文
                    { foreach (var pr in bl) { var cv = pr.Value as JValue; t.Add(pr.Key, cv != null ? cv.ToString() : (string)(pr.Value as JObject)?["name"]?["zh"]); } continue; }
                    foreach (var pr in bl)
                    {
                        var o = pr.Value as JObject;
                        if (o == null) continue;
                        if (blk.Key == "config")                            // name/desc/value:
                        {
                            var nm = o["name"] as JValue;
                            // A plain name registers the text after the last "::" of the config
                            // key as its source; key "General::MaxPlayers" registers "MaxPlayers".
                            if (nm != null) t.Add(KeyTail(pr.Key), nm.ToString());  // name 原值即译文
                            else { var no = o["name"] as JObject; if (no != null) t.Add((string)no["src"] ?? KeyTail(pr.Key), (string)no["zh"]); }
                            var desc = o["desc"] as JObject; if (desc != null) t.Add((string)desc["src"], (string)desc["zh"]);
                            // Each value: key contributes its suffix as the source, so "value:Off"
                            // registers "Off".
                            foreach (var vp in o) if (vp.Key.StartsWith("value:", System.StringComparison.Ordinal)) { var cv = vp.Value as JValue; t.Add(vp.Key.Substring(6), cv != null ? cv.ToString() : (string)(vp.Value as JObject)?["zh"]); }
                            continue;
                        }
                        // Other types register each field's src against its zh.
                        var f = o["fields"] as JObject;                     // 字段值 = {"src","zh"}
                        if (f != null)
                            foreach (var fp in f)
                            {
                                var fo = fp.Value as JObject;
                                if (fo != null) t.Add((string)fo["src"], (string)fo["zh"]);
                                else { var zv = o["zh"] as JValue; if (zv != null) t.Add((string)o["src"], zv.ToString()); }
                            }
                    }
                }
            }
            return t;
        }

        /// <summary>键尾取值：取最后一个 :: 之后的部分。</summary>
        static string KeyTail(string key) { int i = key.LastIndexOf("::", System.StringComparison.Ordinal); return i < 0 ? key : key.Substring(i + 2); }

        /// <summary>模式族结转：旧版官标 patterns 的 replacement 续到新版空 replacement 上；
        /// 按模板原样或规范键(槽签名一致)命中，旧版 replacement 须通过 slot 集合校验。
        /// 无模板的 raw 模式按 pattern 原文命中。同规范键多值记入 collisions。</summary>
        public static int CarryOverPatterns(JObject doc, JObject official, out int collisions)
        {
            collisions = 0;
            if (doc == null || official == null) return 0;
            var meta = official["meta"] as JObject;
            if ((int?)meta?["schema"] != 4) return 0;
            var dst = doc["patterns"] as JArray;
            var oldAr = official["patterns"] as JArray;
            if (dst == null || oldAr == null) return 0;
            var tplCarry = new Dictionary<string, string>(System.StringComparer.Ordinal);  // 模板 → zh
            var byNorm = new Dictionary<string, string>(System.StringComparer.Ordinal);    // 规范式 → zh
            // Slot signature of the template that first claimed each normalized key; a fallback
            // match by normalized key also requires the same signature.
            var normSig = new Dictionary<string, string>(System.StringComparer.Ordinal);
            var rawCarry = new Dictionary<string, string>(System.StringComparer.Ordinal);  // raw 模式 pattern → zh
            foreach (var o in oldAr)
            {
                var t = o as JObject;
                if (t == null) continue;
                var org = (string)t["template"];
                var repl = (string)t["replacement"];
                if (string.IsNullOrEmpty(org))                              // raw 模式：键为 pattern
                { var rsrc = (string)t["pattern"]; if (!string.IsNullOrEmpty(rsrc) && !string.IsNullOrEmpty(repl) && !rawCarry.ContainsKey(rsrc)) rawCarry[rsrc] = repl; continue; }
                // A templated entry is usable only if it has a replacement and every slot in that
                // replacement occurs in the template.
                if (string.IsNullOrEmpty(repl) || !SlotSetOk(org, repl)) continue;
                if (!tplCarry.ContainsKey(org)) tplCarry[org] = repl;
                // The normalized key returned by ExportFilters.NormalizeTemplateKey groups
                // templates for the fallback match; an empty key leaves the template usable only
                // by exact match.
                var nk = ExportFilters.NormalizeTemplateKey(org);
                if (string.IsNullOrEmpty(nk)) continue;
                string ex;
                // A later old template with the same normalized key keeps the first replacement; a
                // differing replacement is counted as a collision, an identical one is not.
                if (byNorm.TryGetValue(nk, out ex))
                { if (!string.Equals(ex, repl, System.StringComparison.Ordinal)) collisions++; continue; }
                byNorm[nk] = repl; normSig[nk] = SlotSignature(org);
            }
            if (tplCarry.Count == 0 && rawCarry.Count == 0) return 0;       // 两路都为空才早返
            int n = 0;
            foreach (var jt in dst)
            {
                var po = jt as JObject;
                // Entries that already have a replacement are skipped.
                if (po == null || !string.IsNullOrEmpty((string)po["replacement"])) continue;
                var org = (string)po["template"];
                if (string.IsNullOrEmpty(org))
                {
                    var src = (string)po["pattern"];
                    string r;
                    if (!string.IsNullOrEmpty(src) && rawCarry.TryGetValue(src, out r)) { po["replacement"] = r; n++; }
                    continue;
                }
                string rep;                                                  // 原样不中时按规范键兜底
                if (!tplCarry.TryGetValue(org, out rep))
                {
                    var nk = ExportFilters.NormalizeTemplateKey(org);
                    // The fallback needs a normalized key known from the old set and an identical
                    // slot signature; templates with slots {1} and {0} both sign "0,1".
                    if (string.IsNullOrEmpty(nk) || !byNorm.TryGetValue(nk, out rep) || normSig[nk] != SlotSignature(org)) continue;
                }
                // The replacement's slots must be a subset of the new template's slots.
                if (!SlotSetOk(org, rep)) continue;
                po["replacement"] = rep; n++;
            }
            return n;
        }

        /// <summary>
        /// Collects the leading number of each brace slot and allows format suffixes: "{0} hits
        /// {1:N0} {0}" gives {0, 1}, while "{x}" contributes nothing.
        /// </summary>
        static System.Collections.Generic.HashSet<int> SlotNumbers(string s)
        {
            var set = new System.Collections.Generic.HashSet<int>();
            if (string.IsNullOrEmpty(s)) return set;
            foreach (Match m in Regex.Matches(s, @"\{(\d+)[^}]*\}"))
            { int v; if (int.TryParse(m.Groups[1].Value, out v)) set.Add(v); }
            return set;
        }
        /// <summary>
        /// Sorted, comma-joined slot numbers: "{2} {0}" gives "0,2", and a string with no slots
        /// gives an empty string.
        /// </summary>
        static string SlotSignature(string tpl)
        {
            var l = new System.Collections.Generic.List<int>(SlotNumbers(tpl));
            l.Sort();
            return string.Join(",", l);
        }
        /// <summary>
        /// True when every slot the replacement uses exists in the template. A template with no
        /// slots accepts any replacement; template "{0}" rejects replacement "{0} {1}".
        /// </summary>
        static bool SlotSetOk(string tpl, string rep)
        {
            var st = SlotNumbers(tpl);
            if (st.Count == 0) return true;
            foreach (var v in SlotNumbers(rep)) if (!st.Contains(v)) return false;
            return true;
        }

        /// <summary>
        /// Collapses each run of whitespace, including newlines and tabs, to one space and trims;
        /// null and empty strings pass through unchanged.
        /// </summary>
        static string NormalizeWhitespace(string s)
        {
            return string.IsNullOrEmpty(s) ? s : Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>切出前置的码表 [标记]：只认括号内为码表键的标记；
        /// 没有可识别标记就原样返回(mark = null)。mark 含括号。</summary>
        static void SplitCfgMarker(string s, out string mark, out string body)
        {
            mark = null;
            body = s ?? "";
            if (string.IsNullOrEmpty(s)) return;
            var m = CfgMarkRx.Match(s);
            if (!m.Success || !CfgMarkers.ContainsKey(m.Groups[1].Value)) return;   // 括号内非码表键 → 不拆
            // mark keeps the brackets but not the trailing whitespace, and body starts after that
            // single whitespace character, so "[Server] Max" gives mark "[Server]" and body "Max".
            mark = s.Substring(0, m.Length).Trim();
            body = s.Substring(m.Length);
        }

        /// <summary>desc 结转同一性：原文等价即相同；否则两侧码表 [标记]之外正文等价时，
        /// 新版多出的标记经 addMark 返回，新版去掉的标记视为相同；其余判为内容变更。</summary>
        static bool DescSame(string a, string b, out string addMark)
        {
            addMark = null;
            if (SrcEquivalent(a, b)) return true;
            string ma, ba, mb, bb;
            SplitCfgMarker(a, out ma, out ba);
            SplitCfgMarker(b, out mb, out bb);
            // The bodies must match after normalization. For a = "[Server] Max" and b = "Max" the
            // bodies are equal, and a has a marker that b lacks, so addMark becomes "[Server]".
            if (!SrcEquivalent(ba, bb)) return false;
            if (string.Equals(ma, mb, System.StringComparison.Ordinal)) return true;
            if (!string.IsNullOrEmpty(ma) && string.IsNullOrEmpty(mb)) { addMark = ma; return true; }   // 新版加了码表标记 → 译文补上
            if (string.IsNullOrEmpty(ma) && !string.IsNullOrEmpty(mb)) { addMark = null; return true; } // 新版去掉码表标记 → 正文等值即沿用
            return false;                                                   // 两侧标记不同 = 内容变更
        }
        /// <summary>
        /// Translates the bracket content through CfgMarkers and re-wraps it in brackets; content
        /// not in the table is kept, so "[Foo]" stays "[Foo]".
        /// </summary>
        static string MarkerZh(string mark)
        {
            if (string.IsNullOrEmpty(mark)) return null;
            string core = mark.Length >= 2 && mark[0] == '[' && mark[mark.Length - 1] == ']' ? mark.Substring(1, mark.Length - 2) : mark;
            string z;
            return "[" + (CfgMarkers.TryGetValue(core, out z) ? z : core) + "]";
        }

        /// <summary>结转同一性：严格相等或空白归一后相等。</summary>
        static bool SrcEquivalent(string a, string b) { return string.Equals(a, b, System.StringComparison.Ordinal) || string.Equals(NormalizeWhitespace(a), NormalizeWhitespace(b), System.StringComparison.Ordinal); }
        /// <summary>
        /// Exposes the same equivalence rule to other classes.
        /// </summary>
        internal static bool SrcEquivalentShared(string a, string b) { return SrcEquivalent(a, b); }

        /// <summary>值是否为 "#RGB[A]" / "#RRGGBB[AA]" 颜色码。</summary>
        internal static bool IsHexColorValue(string s)
        {
            if (string.IsNullOrEmpty(s) || s[0] != '#') return false;
            if (s.Length < 4 || s.Length > 9) return false;
            for (int i = 1; i < s.Length; i++)
            { char ch = s[i]; if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'))) return false; }
            return true;
        }

        /// <summary>token 条目两态：{"src","zh"} 对象，或纯文本译文(原文即键)；其它 = 无条目。</summary>
        static bool TokenField(JToken t, string key, out string src, out string zh)
        {
            // src defaults to the key, and a plain string leaves it as the key; numbers, null,
            // arrays and absent tokens report no entry.
            src = key; zh = null;
            var o = t as JObject;
            if (o != null) { src = (string)o["src"] ?? key; zh = (string)o["zh"]; return true; }
            var p = t as JValue;
            if (p != null && p.Type == JTokenType.String) { zh = p.ToString(); return true; }
            return false;
        }

        /// <summary>官标 token 译文结转：dict 条目译文为空且官标有译文(纯文本，或对象且原文等价)时沿用；
        /// 纯文本 dict 条目补成 {"src","zh"}。返回写回条数。</summary>
        public static int CarryOverTokens(JObject doc, JObject official)
        {
            if (doc == null || official == null) return 0;
            if ((int?)(official["meta"] as JObject)?["schema"] != 4) return 0;    // 旧格式 3 官标 → 静默跳过
            var docTokens = doc["tokens"] as JObject;
            var officialTokens = official["tokens"] as JObject;
            if (docTokens == null || officialTokens == null) return 0;
            int n = 0;
            foreach (var pr in docTokens)
            {
                string dsrc, dzh, osrc, ozh;
                if (!TokenField(pr.Value, pr.Key, out dsrc, out dzh)) continue;
                if (!string.IsNullOrEmpty(dzh)) continue;                   // 既有译文绝不覆盖
                if (!TokenField(officialTokens[pr.Key], pr.Key, out osrc, out ozh) || string.IsNullOrEmpty(ozh)) continue;
                if (!(officialTokens[pr.Key] is JObject) || SrcEquivalent(osrc, dsrc))     // 纯文本 = 原文未知不校验
                {
                    var dobj = pr.Value as JObject;
                    if (dobj != null) dobj["zh"] = ozh;
                    else docTokens[pr.Key] = new JObject { ["src"] = dsrc ?? osrc, ["zh"] = ozh };
                    n++;
                }
            }
            return n;
        }

        /// <summary>官标并集：官标中 doc 缺少的 strings / config_section / config / tokens /
        /// officialKeys / patterns 条目并入 doc；strings 条目带来源标记 from。
        /// 返回并入条数，note 为摘要。</summary>
        public static int UnionOfficial(JObject doc, JObject official, out string note)
        {
            note = "";
            if (doc == null || official == null) return 0;
            if ((int?)(official["meta"] as JObject)?["schema"] != 4) return 0;
            // Counters: lg strings added, split into hs with slots and ph fragment-like; exist
            // official strings already present; cat config entries; sec sections; tok new tokens;
            // tokEmpty empty tokens filled.
            int lg = 0, hs = 0, ph = 0, exist = 0, cat = 0, sec = 0, tok = 0, tokEmpty = 0;
            var persistStr = doc["strings"] as JObject;
            var officialStr = official["strings"] as JObject;
            if (persistStr != null && officialStr != null)
                foreach (var pr in officialStr)
                {
                    string srcv, zhv;
                    var ov = pr.Value as JObject;
                    if (ov != null)
                    { srcv = (string)ov["src"] ?? pr.Key; zhv = (string)ov["zh"]; }
                    else { var p = pr.Value as JValue; srcv = pr.Key; zhv = p?.ToString(); }
                    // Official entries without a real translation (empty, or equal to the source)
                    // and colour codes are skipped.
                    if (string.IsNullOrEmpty(srcv) || string.IsNullOrEmpty(zhv) || string.Equals(srcv, zhv, System.StringComparison.Ordinal)) continue;
                    if (IsHexColorValue(srcv)) continue;
                    if (persistStr[srcv] != null) { exist++; continue; }      // doc 侧同 src 已有 → 不覆盖
                    // The entry is added under its source text, not its official key. If the
                    // official document also has an entry keyed by that source text, its non-empty
                    // translation takes precedence: official key "k1" with src "Open", plus an
                    // entry keyed "Open", uses the zh of "Open".
                    var ri = officialStr[srcv];
                    if (ri != null)
                    {
                        var ro = ri as JObject;
                        var z = ro != null ? (string)ro["zh"] : (ri as JValue)?.ToString();
                        if (!string.IsNullOrEmpty(z)) zhv = z;
                    }
                    // from records the origin: legacy-slot when the source has a {N} slot,
                    // legacy-frag when FragmentLike holds, otherwise legacy.
                    var from = HasSlot(srcv) ? "legacy-slot" : FragmentLike(srcv) ? "legacy-frag" : "legacy";
                    persistStr[srcv] = new JObject { ["src"] = srcv, ["zh"] = zhv, ["from"] = from };
                    if (from == "legacy-slot") hs++; else if (from == "legacy-frag") ph++;
                    lg++;
                }
            var persistObj = doc["objects"] as JObject;
            var objOfficial = official["objects"] as JObject;
            if (persistObj != null && objOfficial != null)
            {
                var cs = objOfficial["config_section"] as JObject;
                if (cs != null)
                {
                    var dS = persistObj["config_section"] as JObject;
                    if (dS == null) { dS = new JObject(); persistObj["config_section"] = dS; }
                    foreach (var pr in cs)
                        if (dS[pr.Key] == null && pr.Value is JValue sv && !string.IsNullOrEmpty(sv.ToString()))
                        { dS[pr.Key] = sv.ToString(); sec++; }                // 节名原值即译文
                }
                var cfg = objOfficial["config"] as JObject;
                if (cfg != null)
                {
                    var d = persistObj["config"] as JObject;
                    if (d == null) { d = new JObject(); persistObj["config"] = d; }
                    foreach (var pr in cfg)
                    {
                        if (d[pr.Key] == null && pr.Value is JObject vo)
                        {
                            // A missing config key gets a deep copy, so later edits to the doc
                            // leave the official tree alone; colour value entries are reset to an
                            // empty translation.
                            var entry = vo.DeepClone() as JObject;
                            foreach (var vp in entry)                         // 颜色码值条目改为空译文 {"src","zh":""}
                            {
                                if (!vp.Key.StartsWith("value:", System.StringComparison.Ordinal)) continue;
                                var vs = (string)(vp.Value as JObject)?["src"];
                                if (IsHexColorValue(vs ?? vp.Key.Substring("value:".Length)))
                                    entry[vp.Key] = new JObject { ["src"] = vs ?? vp.Key.Substring("value:".Length), ["zh"] = "" };
                            }
                            d[pr.Key] = entry; cat++;
                        }
                    }
                }
            }
            // tokens：缺键 → 补 {"src","zh"}；已有但译文为空且原文等价 → 补译文
            var tkF = official["tokens"] as JObject;
            if (tkF != null)
            {
                var tk = doc["tokens"] as JObject;
                if (tk == null) { tk = new JObject(); doc["tokens"] = tk; }
                foreach (var pr in tkF)
                {
                    string ksrc, kzh;
                    if (!TokenField(pr.Value, pr.Key, out ksrc, out kzh)) continue;
                    if (string.IsNullOrEmpty(kzh)) continue;
                    var curTok = tk[pr.Key];
                    // A missing token gets an object holding the official source and translation;
                    // official tokens without a translation are never added.
                    if (curTok == null) { tk[pr.Key] = new JObject { ["src"] = ksrc ?? pr.Key, ["zh"] = kzh }; tok++; }
                    else
                    {
                        var co = curTok as JObject;                         // 只补空 zh
                        if (co != null && string.IsNullOrEmpty((string)co["zh"]) && SrcEquivalent((string)co["src"] ?? pr.Key, ksrc)) { co["zh"] = kzh; tokEmpty++; }
                    }
                }
            }
            // officialKeys：去重追加
            var okF = official["officialKeys"] as JArray;
            if (okF != null)
            {
                var okDoc = doc["officialKeys"] as JArray;
                if (okDoc == null) { okDoc = new JArray(); doc["officialKeys"] = okDoc; }
                var okSeen = new HashSet<string>(System.StringComparer.Ordinal);
                // Seeds the seen set with the doc's keys, so official keys are appended once each,
                // in official order, after the existing ones.
                foreach (var jt in okDoc) okSeen.Add((string)jt);
                foreach (var jt in okF)
                {
                    var k = (string)jt;
                    if (!string.IsNullOrEmpty(k) && okSeen.Add(k)) okDoc.Add(k);
                }
            }
            // patterns：按模式标识去重，只并入有 replacement 的官标条目
            int npat = 0, homed = 0, rawPat = 0, homeless = 0;
            var officialPat = official["patterns"] as JArray;
            if (officialPat != null)
            {
                var persistPat = doc["patterns"] as JArray;
                if (persistPat == null) { persistPat = new JArray(); doc["patterns"] = persistPat; }
                var seen = new HashSet<string>(System.StringComparer.Ordinal);
                // Identities of existing doc patterns block official duplicates; official
                // identities are added as entries are taken, so repeated official entries are
                // appended only once.
                for (int i = 0; i < persistPat.Count; i++)
                {
                    var id = PatternIdentityKey(persistPat[i] as JObject);
                    if (id != null) seen.Add(id);
                }
                for (int i = 0; i < officialPat.Count; i++)
                {
                    var t = officialPat[i] as JObject;
                    if (t == null || string.IsNullOrEmpty((string)t["replacement"])) continue;
                    var id = PatternIdentityKey(t);
                    if (id == null || !seen.Add(id)) continue;
                    persistPat.Add(t.DeepClone()); npat++;
                    // These counts feed only the note: entries with a non-empty homes array, raw
                    // entries with a pattern, and the rest.
                    var homes = t["homes"] as JArray;
                    if (homes != null && homes.Count > 0) homed++;
                    else if (!string.IsNullOrEmpty((string)t["pattern"])) rawPat++;
                    else homeless++;
                }
            }
            // The official pattern count and the doc pattern count after appending, both for the
            // note.
            int oldPat = (official["patterns"] as JArray)?.Count ?? 0;
            int newPat = (doc["patterns"] as JArray)?.Count ?? 0;
            note = "并集(旧→新): strings +" + lg + "（普通 " + (lg - hs - ph) + " / 含槽 " + hs + " / 碎片 " + ph + " / 已存在 " + exist
                + "） | cfg +" + cat + " | 节 +" + sec + " | token +" + tok + "（键在值空补值 " + tokEmpty
                + "） | patterns +" + npat + "（旧 " + oldPat + " → 新 " + newPat + "；有家 " + homed + " / 纯正则 " + rawPat + " / 无家模板 " + homeless
                + " —— 无家条目并回＝保持现状，补 homes 是后续清理方向）";
            // The returned total leaves out exist, tokEmpty and officialKeys appends.
            return lg + cat + sec + tok + npat;
        }

        /// <summary>模式标识：有模板按规范键(无则原样)+槽签名，否则按 pattern 原文；都没有 → null。</summary>
        static string PatternIdentityKey(JObject o)
        {
            if (o == null) return null;
            var tpl = (string)o["template"];
            if (!string.IsNullOrEmpty(tpl))
            {
                var nk = ExportFilters.NormalizeTemplateKey(tpl);
                // The t| and p| prefixes keep template and raw identities apart; a template whose
                // normalized key is N and whose slots are {1} and {0} gives "t|N|0,1".
                if (!string.IsNullOrEmpty(nk)) return "t|" + nk + "|" + SlotSignature(tpl);
                return "t|" + tpl + "|" + SlotSignature(tpl);
            }
            var pat = (string)o["pattern"];
            if (!string.IsNullOrEmpty(pat)) return "p|" + pat;
            return null;
        }

        /// <summary>
        /// Writes with two-space indentation, compacts small flat containers onto one line, keeps
        /// each JObject's key order, and ends with a newline.
        /// </summary>
        public static string Serialize(JObject root)
        {
            var sb = new StringBuilder(1 << 20);   // 预留 1MB
            WriteNode(root, 0, sb);
            sb.Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Objects and arrays of up to 8 members that are all scalars go on one line; larger or
        /// nested ones become indented blocks whose children render at pad + 2.
        /// {"src":"a","zh":"b"} is written as {"src": "a","zh": "b"}.
        /// </summary>
        static void WriteNode(JToken v, int pad, StringBuilder sb)
        {
            var o = v as JObject;
            if (o != null)
            {
                if (o.Count == 0) { sb.Append("{}"); return; }
                if (o.Count <= 8 && IsFlat(o)) { WriteCompact(o, sb); return; }
                WriteBlock(PropLines(o, pad), pad, '{', '}', sb);
                return;
            }
            var a = v as JArray;
            if (a != null)
            {
                if (a.Count == 0) { sb.Append("[]"); return; }
                bool allScalar = true;
                foreach (var it in a) if (it is JObject || it is JArray) { allScalar = false; break; }
                if (a.Count <= 8 && allScalar) { WriteCompact(a, sb); return; }
                WriteBlock(ItemLines(a, pad), pad, '[', ']', sb);
                return;
            }
            sb.Append(Scalar(v));
        }

        /// <summary>
        /// Each child goes on its own line indented pad + 2, with commas after all but the last,
        /// and the closing bracket is indented pad; a child may span several lines that already
        /// carry its own deeper indent.
        /// </summary>
        static void WriteBlock(IEnumerable<string> lines, int pad, char open, char close, StringBuilder sb)
        {
            sb.Append(open);
            string child = new string(' ', pad + 2);
            bool first = true;
            foreach (var ln in lines)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('\n').Append(child).Append(ln);
            }
            sb.Append('\n').Append(new string(' ', pad)).Append(close);
        }

        static IEnumerable<string> PropLines(JObject o, int pad)
        {
            foreach (var pr in o)
                yield return QuoteKey(pr.Key) + ": " + Child(pr.Value, pad);
        }

        static IEnumerable<string> ItemLines(JArray a, int pad)
        {
            foreach (var it in a) yield return Child(it, pad);
        }

        /// <summary>
        /// Renders a child into its own buffer at the deeper indent so that WriteBlock can place it
        /// after the key.
        /// </summary>
        static string Child(JToken v, int pad)
        {
            var sb = new StringBuilder();
            WriteNode(v, pad + 2, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a flat object on one line as key, colon and space, then the scalar, with entries
        /// separated by a bare comma.
        /// </summary>
        static void WriteCompact(JObject o, StringBuilder sb)
        {
            sb.Append('{');
            bool first = true;
            foreach (var pr in o)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(QuoteKey(pr.Key)).Append(": ").Append(Scalar(pr.Value));
            }
            sb.Append('}');
        }

        static void WriteCompact(JArray a, StringBuilder sb)
        {
            sb.Append('[');
            bool first = true;
            foreach (var it in a)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Scalar(it));
            }
            sb.Append(']');
        }

        /// <summary>
        /// True when no member is an object or an array, so the object can be written compactly.
        /// </summary>
        static bool IsFlat(JObject o)
        {
            foreach (var pr in o)
                if (pr.Value is JObject || pr.Value is JArray) return false;
            return true;
        }

        /// <summary>
        /// Lets Json.NET quote and escape the property name.
        /// </summary>
        static string QuoteKey(string key)
        {
            return JToken.FromObject(key).ToString(Formatting.None);
        }

        /// <summary>
        /// Strings go through EscapeString, so non-ASCII text stays literal; numbers, booleans and
        /// null use Json.NET's compact form.
        /// </summary>
        static string Scalar(JToken v)
        {
            var jv = v as JValue;
            if (jv != null && jv.Type == JTokenType.String)
                return EscapeString((string)jv);
            return v.ToString(Formatting.None);
        }

        static string EscapeString(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>含 {N} 槽位</summary>
        static bool HasSlot(string s)
        {
            return !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"\{[0-9][^}]*\}");
        }

        /// <summary>src 碎片信号：首尾带空白的短串，或只由标签、方括号段、标点构成</summary>
        static bool FragmentLike(string s)
        {
            // Empty or all-whitespace input counts as a fragment.
            if (string.IsNullOrEmpty(s)) return true;
            var t = s.Trim();
            if (t.Length == 0) return true;
            // 首尾有空格的短变体 → 判碎片
            if (!string.Equals(s, t, System.StringComparison.Ordinal) && t.Length <= 30) return true;
            // 纯标签/方括号段/标点 = 碎片
            return Regex.IsMatch(t, @"^(?:</?[A-Za-z][^>]*>|\[[^\]]*\]|[-–—·•|:;,.…\s])+$");
        }
    }
}
