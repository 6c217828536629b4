/*
 * Translates the return values of methods that the active dictionaries' regex rules name as
 * "method:Type.Method" homes. Tick is polled and throttled to one round every two seconds. Each
 * round runs Run, which gathers the named points, filters and resolves them, and gives each
 * resolved one a Harmony postfix. That postfix swaps the returned string for
 * LocEngine.TranslateAttributedOnly's result. Rounds end when every point is handled, after 60
 * rounds, or 20 seconds after dictionaries were first seen, and a single summary is then logged.
 * Handled and the counters are shared across rounds so work is not repeated.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN
{
	/// <summary>
	/// 点级代码路径（串→UI）返回值直取通道。
	///
	/// <para>词典正则规则里以 <c>method:类型.方法</c> 声明的出点，逐个定位为返回 string 的唯一方法，
	/// 挂一个后缀，把返回值经点级查表换成译文。定位不上的留待下一轮重试；
	/// 全部收口、超过轮次或超时后报告一次。</para>
	/// </summary>
	internal static class PointDirectBridge
	{
		private static Harmony _harmony;
		/// <summary>
		/// Points that were patched, failed to patch or were rejected; unresolved points stay out
		/// and are retried.
		/// </summary>
		private static readonly HashSet<string> Handled = new HashSet<string>(StringComparer.Ordinal);
		private static bool _done;
		private static float _nextTry;
		private const float RetryGap = 2f;
		private const int MaxTries = 60;
		private const int MaxPoints = 120;
		/// <summary>
		/// Measured from _firstEvalAt, not from startup, so waiting for dictionaries does not use
		/// up this time.
		/// </summary>
		private const float ReportAfterSec = 20f;
		private static int _tries;
		private static int _patched;
		private static int _failedPatches;
		private static int _skipped;
		private static int _candidates;
		private static int _pending;
		/// <summary>
		/// Zero means dictionaries were never seen loaded yet.
		/// </summary>
		private static float _firstEvalAt;

		internal static void Install(Harmony harmony)
		{
			_harmony = harmony;
		}

		internal static void Tick()
		{
			if (_done || _harmony == null)
			{
				return;
			}
			if (ValheimCNPlugin.CfgPointDirect != null && !ValheimCNPlugin.CfgPointDirect.Value)
			{
				_done = true;
				ValheimCNPlugin.Log("[点直取] 已在配置里关闭（01 - 汉化范围 / 点级返回值直取）。");
				return;
			}
			float now = Time.realtimeSinceStartup;
			if (now < _nextTry)
			{
				return;
			}
			// Example: a call at now=10 sets the next allowed round to 12; calls in between return
			// early.
			_nextTry = now + RetryGap;
			_tries++;
			// The 61st round ends the work, so at most about 120 seconds of rounds are spent.
			if (_tries > MaxTries)
			{
				_done = true;
				Report();
				return;
			}
			try
			{
				if (Run())
				{
					_done = true;
					Report();
					return;
				}
			}
			catch (Exception exc)
			{
				ValheimCNPlugin.Warn("[点直取] 挂载异常（已忽略）：" + exc.Message);
			}
			// Checked even after an exception in Run, so a round that keeps throwing still ends at
			// the deadline.
			if (_firstEvalAt > 0f && now - _firstEvalAt >= ReportAfterSec)
			{
				_done = true;
				Report();
			}
		}

		// ------------------------------------------------------------------
		// 本体：能定位几个就挂几个；未定位的留待下一轮（XML/模组晚到）。
		// ------------------------------------------------------------------
		private static bool Run()
		{
			if (!DictionariesLoaded())
			{
				return false; // 词典未载入，没有候选可评估；不算「定位尝试」，继续等。
			}
			if (_firstEvalAt <= 0f)
			{
				_firstEvalAt = Time.realtimeSinceStartup;
			}
			List<string> points = CandidatePoints();
			_candidates = points.Count;
			if (points.Count == 0)
			{
				// No declared points means nothing to patch, which counts as finished.
				return true;
			}
			int pending = 0;
			// Stops once MaxPoints patches exist in total. Points left unvisited stay outside
			// Handled, so the "all done" test below fails and the deadline ends the retries.
			for (int i = 0; i < points.Count && _patched < MaxPoints; i++)
			{
				string p = points[i];
				if (Handled.Contains(p))
				{
					continue;
				}
				string typeName;
				string methodName;
				if (!SplitPoint(p, out typeName, out methodName))
				{
					_skipped++;
					Handled.Add(p);
					continue;
				}
				// 编译器生成名 / 静态构造器 / 诊断类方法——计入跳过、不挂。
				if (!IsSafePoint(typeName, methodName))
				{
					_skipped++;
					Handled.Add(p);
					continue;
				}
				MethodInfo m = ResolveStringMethod(typeName, methodName);
				// Not added to Handled: the type or a unique string-returning method may appear
				// once a later assembly loads.
				if (m == null)
				{
					pending++;
					continue;
				}
				try
				{
					var post = new HarmonyMethod(typeof(PointDirectBridge).GetMethod(
						"Postfix",
						BindingFlags.Static | BindingFlags.NonPublic));
					// Every resolved point shares the same static postfix.
					_harmony.Patch(m, postfix: post);
					Handled.Add(p);
					_patched++;
				}
				catch (Exception)
				{
					_failedPatches++; // 这一个走不通，不阻塞其余的。
					Handled.Add(p);
				}
			}
			// Counts only this round's misses; points resolved in earlier rounds are already in
			// Handled.
			_pending = pending;
			// 「全部收口」= 没有定位不上的，且每个候选都已处理过。
			return pending == 0 && Handled.Count >= points.Count;
		}

		private static bool DictionariesLoaded()
		{
			IList<ModDictionary> dicts = LocEngine.Dictionaries;
			for (int i = 0; i < dicts.Count; i++)
			{
				if (dicts[i] != null && dicts[i].Active)
				{
					return true;
				}
			}
			return false;
		}

		private static List<string> CandidatePoints()
		{
			HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
			IList<ModDictionary> dicts = LocEngine.Dictionaries;
			for (int i = 0; i < dicts.Count; i++)
			{
				ModDictionary d = dicts[i];
				if (d == null || !d.Active)
				{
					continue;
				}
				Collect(d.LocalRegexes, set);
				Collect(d.GlobalRegexes, set);
			}
			List<string> list = new List<string>(set);
			// Ordinal sorting keeps the visit order the same each round, which fixes which points
			// fall under the MaxPoints cap.
			list.Sort(StringComparer.Ordinal);
			return list;
		}

		private static void Collect(List<RegexRule> rules, HashSet<string> set)
		{
			for (int i = 0; i < rules.Count; i++)
			{
				RegexRule r = rules[i];
				// Rules with fragment or sub-match capability, or with no homes, are not collected
				// here.
				if (r.FragCapable || r.SubCapable || r.Homes == null || r.Homes.Length == 0)
				{
					continue; // 前缀/后缀/子匹配另走；无声明不入。
				}
				for (int j = 0; j < r.Homes.Length; j++)
				{
					string h = r.Homes[j];
					if (h != null && h.StartsWith("method:", StringComparison.Ordinal))
					{
						// Removes the seven-character "method:" prefix, so
						// "method:Ns.Shop.GetLabel" is stored as "Ns.Shop.GetLabel".
						set.Add(h.Substring(7));
					}
				}
			}
		}

		/// <summary>词典点串的合法形态：末尾 <c>.Name</c>，内部段允许 <c>.</c>、
		/// <c>/</c>（嵌套类型，换成 <c>+</c>）。</summary>
		private static bool SplitPoint(string p, out string typeName, out string methodName)
		{
			typeName = null;
			methodName = null;
			int dot = p.LastIndexOf('.');
			// Rejects strings with no dot, a leading dot or a trailing dot;
			// "Ns.Outer/Inner.GetText" becomes type "Ns.Outer+Inner" and method "GetText".
			if (dot <= 0 || dot >= p.Length - 1)
			{
				return false;
			}
			typeName = p.Substring(0, dot).Replace('/', '+');
			methodName = p.Substring(dot + 1);
			return true;
		}

		/// <summary>是否可挂：排除编译器生成的 <c>&lt;&gt;</c> 名、静态构造器，以及名字里带诊断/输出字样的方法。</summary>
		private static bool IsSafePoint(string typeName, string methodName)
		{
			if (methodName.Length == 0 || methodName[0] == '<')
			{
				return false; // 编译器生成的 <> 名。
			}
			if (typeName.IndexOf("..cctor", StringComparison.Ordinal) >= 0)
			{
				return false; // 静态构造器。
			}
			string full = typeName + "." + methodName;
			// Ordinal, case-sensitive substring test over type and method together:
			// "Ns.LogPanel.Title" is excluded, while "Ns.Dialog.Title" is kept.
			string[] banned = { "Dump", "Writer", "Report", "Profiler", "Log", "Debug", "Test", "Diag", "ToString" };
			for (int i = 0; i < banned.Length; i++)
			{
				if (full.IndexOf(banned[i], StringComparison.Ordinal) >= 0)
				{
					return false; // 诊断/输出类方法不挂。
				}
			}
			return true;
		}

		private static MethodInfo ResolveStringMethod(string typeName, string methodName)
		{
			Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
			for (int a = 0; a < asms.Length; a++)
			{
				Type t = null;
				try
				{
					// The first assembly that defines the type decides the result; later
					// assemblies are only tried when it has no matching method.
					t = asms[a].GetType(typeName, false);
				}
				catch (Exception)
				{
					continue;
				}
				if (t == null)
				{
					continue;
				}
				MethodInfo hit = null;
				int matchCount = 0;
				try
				{
					MethodInfo[] ms = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
						| BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
					for (int i = 0; i < ms.Length; i++)
					{
						if (string.Equals(ms[i].Name, methodName, StringComparison.Ordinal)
							&& ms[i].ReturnType == typeof(string))
						{
							hit = ms[i];
							matchCount++;
						}
					}
				}
				catch (Exception)
				{
					continue;
				}
				if (matchCount == 1)
				{
					return hit;
				}
				if (matchCount > 1)
				{
					// Ambiguous overloads count as pending and are retried each round until the
					// deadline.
					return null; // 同名多个 string 返回的重载：选不中目标，不猜。
				}
			}
			return null;
		}

		/// <summary>后缀：返回值逆转译，只走 <see cref="LocEngine.TranslateAttributedOnly"/>；
		/// 得到不同的译文即写回 <c>__result</c>。</summary>
		private static void Postfix(ref string __result)
		{
			try
			{
				string before = __result;
				// The switch is read here too, so turning it off takes effect without a restart.
				if (string.IsNullOrEmpty(before) || (ValheimCNPlugin.CfgPointDirect != null && !ValheimCNPlugin.CfgPointDirect.Value))
				{
					return;
				}
				string after = LocEngine.TranslateAttributedOnly(before);
				// An empty or unchanged result leaves the original return value in place.
				if (!string.IsNullOrEmpty(after) && !string.Equals(after, before, StringComparison.Ordinal))
				{
					__result = after;
				}
			}
			catch (Exception)
			{
				// 后缀里的异常不得向上翻。
			}
		}

		private static void Report()
		{
			ValheimCNPlugin.Log(
				"[点直取] 点级返回值通道：候选 " + _candidates + " 个点 / 已挂 " + _patched + " 个"
				+ "（跳过 " + _skipped + " / 挂载失败 " + _failedPatches + " / 未定位 " + _pending + " / 尝试 " + _tries + " 轮）"
				+ "  —— 治「无字面量锚」的拼接方法（串层结构上无解）。");
		}
	}
}
