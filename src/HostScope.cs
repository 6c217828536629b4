/*
 * Decides whether the current call stack passes through any of a term's allowed hosts ("homes"),
 * counting hits, blocks and observe-only misses in shared counters. Matches walks every frame,
 * builds "Type.Method" with '/' turned into '+', strips any prefix up to ':' from each home and
 * tests with FrameMatches, which requires the home to sit on a name boundary. On a miss it either
 * records an observation and still returns true, or records a block and returns false; both keep
 * up to MaxSamples truncated samples and write an ObservationLog entry. Report formats counters
 * and samples.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;

// 点级约束：按调用栈判断词条是否落在允许的宿主(homes)内.
namespace ValheimCN
{
    internal static class HostScope
    {
        /// <summary>
        /// Hits counts matches in both modes; Blocks counts only blocking misses; ObservedBlocks
        /// counts only observe-only misses.
        /// </summary>
        public static long Hits;
        public static long Blocks;
        public static long ObservedBlocks;

        /// <summary>
        /// Caps each sample list; samples are also cut to 90 characters.
        /// </summary>
        private const int MaxSamples = 12;
        private static readonly object Lk = new object();
        private static readonly List<string> Samples = new List<string>();
        private static readonly List<string> Observed = new List<string>();

        // 供 AppliedMetrics 摘要输出.
        public static string Report()
        {
            if (Hits == 0 && Blocks == 0 && ObservedBlocks == 0) return "点级约束(homes): 本会话无样本";
            StringBuilder sb = new StringBuilder();
            sb.Append("点级约束(homes): 命中 ").Append(Hits).Append(" / 拦截 ").Append(Blocks);
            if (ObservedBlocks > 0) sb.Append(" / ①层观测不符 ").Append(ObservedBlocks)
                    .Append("（不否决：字面量宿主≠显示点的固有偏差，2026-10-07 起仅记账）");
            // The sample lists are read under Lk because Matches appends to them under the same
            // lock.
            lock (Lk)
            {
                if (Samples.Count > 0)
                {
                    sb.Append("  ── 被拦样本（②层无归属，上限 ").Append(MaxSamples).Append("）──");
                    for (int i = 0; i < Samples.Count; i++) sb.AppendLine().Append("  ").Append(Samples[i]);
                }
                if (Observed.Count > 0)
                {
                    sb.Append("  ── ①层观测样本（上限 ").Append(MaxSamples).Append("）──");
                    for (int i = 0; i < Observed.Count; i++) sb.AppendLine().Append("  ").Append(Observed[i]);
                }
            }
            return sb.ToString();
        }

        // homes==null/空: 恒真(未约束词不变).
        public static bool Matches(string[] homes, string sample = null, bool observeOnly = false)
        {
            // Unconstrained terms pass without being counted.
            if (homes == null || homes.Length == 0) return true;
            StackTrace st;
            // StackTrace(false) skips file and line info; if the stack cannot be captured the term
            // passes uncounted.
            try { st = new StackTrace(false); }
            catch { return true; } // 取栈失败 → 宁可放行
            // Frames run from innermost outward, and the first frame matching any home ends the
            // search.
            for (int i = 0; i < st.FrameCount; i++)
            {
                MethodBase m = st.GetFrame(i)?.GetMethod();
                if (m == null) continue;
                string frame = ((m.DeclaringType != null ? m.DeclaringType.FullName : "") + "." + m.Name)
                               .Replace('/', '+'); // 嵌套类型在栈上是 Outer+Inner 形式
                for (int j = 0; j < homes.Length; j++)
                {
                    string h = homes[j];
                    if (string.IsNullOrEmpty(h)) continue;
                    int k = h.IndexOf(':');
                    // Only the text after the first ':' is used, so "api:Foo.Bar" becomes
                    // "Foo.Bar".
                    string name = (k >= 0 ? h.Substring(k + 1) : h).Replace('/', '+');
                    // Names under four characters, such as "UI", are ignored.
                    if (name.Length < 4) continue; // 极短名在框架类名里可能偶撞
                    if (FrameMatches(frame, name))
                    {
                        Hits++;
                        return true;
                    }
                }
            }
            if (observeOnly) // ①层: 只统计+留样本, 不拦截.
            {
                ObservedBlocks++;
                if (!string.IsNullOrEmpty(sample))
                {
                    // Once the list holds MaxSamples entries new samples are dropped, but the
                    // counter keeps rising.
                    lock (Lk) { if (Observed.Count < MaxSamples) Observed.Add(sample.Length > 90 ? sample.Substring(0, 90) : sample); }
                    // 观测日志: homes 与前 3 个非插件栈帧
                    string home = FirstHome(homes), frames = TopFrames(st);
                    if (home != null) ObservationLog.Append("homesObserved", frames == null ? home : home + " ⊕ " + frames, sample);
                }
                // Observe-only mode never rejects.
                return true;
            }
            Blocks++;
            if (!string.IsNullOrEmpty(sample))
            {
                lock (Lk) { if (Samples.Count < MaxSamples) Samples.Add(sample.Length > 90 ? sample.Substring(0, 90) : sample); }
                // 拦截审计: 首个 home 与样本写入观测日志
                string h = FirstHome(homes);
                // Blocked terms are logged with the first home only, without stack frames.
                if (h != null) ObservationLog.Append("homesBlocked", h, sample);
            }
            return false;
        }

        // 约束名在帧串中必须落在名字边界上, 子串才算命中:
        //   ① 精确整帧: 帧 == 约束名
        //   ② 子串左侧在串首或边界符之后, 右侧在串尾或边界符之前
        //   ③ 合成型成员(lambda<>/b__): 名后接 < 或 b__ 也算边界
        // 防假撞: "Text.get_text" 不撞 "Text.get_textOrDash"
        private static bool FrameMatches(string frame, string home)
        {
            if (string.IsNullOrEmpty(frame) || string.IsNullOrEmpty(home)) return false;
            if (string.Equals(frame, home, StringComparison.Ordinal)) return true;
            // Tests every occurrence, advancing one character each time, so an early failed match
            // does not hide a later valid one.
            for (int i = frame.IndexOf(home, StringComparison.Ordinal); i >= 0; i = frame.IndexOf(home, i + 1, StringComparison.Ordinal))
            {
                // A left neighbour such as '.' is a boundary; a letter means the home is a suffix
                // of a longer name.
                bool leftOk = i == 0 || IsNameBoundary(frame[i - 1]);
                if (!leftOk) continue;
                int end = i + home.Length;
                // The home runs to the end of the frame string, so there is no right neighbour to
                // check.
                if (end >= frame.Length) return true;
                if (IsNameBoundary(frame[end])) return true;
                // 合成型成员 → 名后接 < 或 b__ 亦为边界
                if ((IsSynthetic(frame) || IsSynthetic(home)) 
                    && (frame[end] == '<' || (frame[end] == 'b' && frame.Length - end >= 3 && frame[end+1] == '_' && frame[end+2] == '_')))
                    return true;
            }
            return false;
        }
        private static bool IsNameBoundary(char c)
        {
            switch (c)
            {
                // Letters, digits and '_' are not boundaries, so "get_text" inside "get_text_x"
                // does not match on the right.
                case '.': case '+': case '/': case '<': case '>': case '`': case ',': case '(': case ')': return true;
                default: return false;
            }
        }
        private static bool IsSynthetic(string s) { return s.IndexOf("b__", StringComparison.Ordinal) >= 0 || s.IndexOf("<>", StringComparison.Ordinal) >= 0; }

        /// <summary>
        /// Joins the innermost three frames outside the ValheimCN and System namespaces with " &lt;
        /// "; returns null if none qualify.
        /// </summary>
        private static string TopFrames(System.Diagnostics.StackTrace st)
        {
            if (st == null) return null;
            System.Text.StringBuilder sb = null;
            for (int i = 0, k = 0; i < st.FrameCount && k < 3; i++)
            {
                System.Reflection.MethodBase m = st.GetFrame(i)?.GetMethod();
                if (m == null) continue;
                string f = (m.DeclaringType != null ? m.DeclaringType.FullName : "") + "." + m.Name;
                if (f.StartsWith("ValheimCN.", StringComparison.Ordinal) || f.StartsWith("System.", StringComparison.Ordinal)) continue;
                if (sb == null) sb = new System.Text.StringBuilder(160); else sb.Append(" < ");
                sb.Append(f.Replace('/', '+'));
                k++;
            }
            return sb == null ? null : sb.ToString();
        }

        private static string FirstHome(string[] homes)
        {
            // Returns the first non-empty home with its prefix stripped, or null if every entry is
            // empty.
            for (int i = 0; i < homes.Length; i++)
                if (!string.IsNullOrEmpty(homes[i]))
                {
                    int k = homes[i].IndexOf(':');
                    return k < 0 ? homes[i] : homes[i].Substring(k + 1);
                }
            return null;
        }
    }
}
