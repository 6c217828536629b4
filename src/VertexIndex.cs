/*
 * Builds a lookup from source text to a single translation across every active dictionary's global
 * exact entries. Lookup and Info call EnsureFresh, which rebuilds only when
 * LocEngine.ActivationStamp differs from the last stamp seen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimCN
{
	/// <summary>
	/// 全局精确词典的顶点内索引。<br/>
	/// 只收录启用词典里的全局精确条目：同一原文只有一种含 CJK 的译文才收录，出现不同译文则多义弃权。<br/>
	/// 随词典激活戳变化而重建。
	/// </summary>
	internal static class VertexIndex
	{
		private static int _sourceDicts;
		private static readonly Dictionary<string, string> _uniq = new Dictionary<string, string>(StringComparer.Ordinal);
		private static readonly HashSet<string> _amb = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Starts at -1 so the first call always rebuilds.
		/// </summary>
		private static int _stamp = -1;
		// 过长的键不入索引、不查。
		private const int MaxKeyLen = 400;
		internal static string Info
		{
			get
			{
				EnsureFresh();
				return "顶点内索引：唯一译 " + _uniq.Count + " 条 / 多义弃权 " + _amb.Count + " 条（源词典 " + _sourceDicts + " 份）";
			}
		}

		internal static string Lookup(string text)
		{
			// Keys shorter than 2 or longer than MaxKeyLen return null without touching the index.
			if (string.IsNullOrEmpty(text) || text.Length < 2 || text.Length > MaxKeyLen)
			{
				return null;
			}
			EnsureFresh();
			string t;
			return _uniq.TryGetValue(text, out t) ? t : null;
		}

		private static void EnsureFresh()
		{
			int st = LocEngine.ActivationStamp;
			if (st == _stamp)
			{
				return;
			}
			_stamp = st;
			Rebuild();
		}
		private static void Rebuild()
		{
			_uniq.Clear();
			_amb.Clear();
			_sourceDicts = 0;
			IList<ModDictionary> dicts = LocEngine.AllDicts;
			for (int i = 0; i < dicts.Count; i++)
			{
				ModDictionary d = dicts[i];
				if (d == null || !d.Active)
				{
					continue;
				}
				// Counts every active dictionary, including those with no global exact entries.
				_sourceDicts++;
				Dictionary<string, string> ge = d.GlobalExact;
				if (ge == null || ge.Count == 0)
				{
					continue;
				}
				foreach (KeyValuePair<string, string> kv in ge)
				{
					string k = kv.Key;
					string t = kv.Value;
					// Skips entries whose translation is empty or identical to the key.
					if (string.IsNullOrEmpty(k) || k.Length < 2 || k.Length > MaxKeyLen || string.IsNullOrEmpty(t) || string.Equals(t, k, StringComparison.Ordinal))
					{
						continue;
					}
					// 译文必须含 CJK。
					if (!ExportFilters.HasCjk(t))
					{
						continue;
					}
					string prev;
					if (_uniq.TryGetValue(k, out prev))
					{
						if (!string.Equals(prev, t, StringComparison.Ordinal))
						{
							// Example: one dictionary maps "Wood" to "木头" and another to "木材";
							// "Wood" leaves _uniq for _amb, and the _amb check keeps any later
							// dictionary from re-adding it.
							_uniq.Remove(k);
							_amb.Add(k);
						}
					}
					else if (!_amb.Contains(k))
					{
						_uniq[k] = t;
					}
				}
			}
		}
	}
}
