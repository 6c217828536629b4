/*
 * Provides two string helpers: a per-character test for CJK ideographs, CJK punctuation and
 * full-width forms, and a normalizer that turns a regex-like template into a lookup key. The
 * normalizer folds letterless groups and numbered placeholder slots into one marker character,
 * merges adjacent markers and collapses whitespace.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;
using System.Drawing.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimCN
{
	/// <summary>
	/// 「必译资产」判据与占位键归一化。
	///
	/// <para>CJK 汉字（含扩展 A、兼容汉字）+ CJK 标点 + 全角 ASCII 记号 = 含 CJK。</para>
	///
	/// <para>占位键归一化：不含字母的括号组与 <c>{n…}</c> 插值槽折成同一槽标记，
	/// 连续槽合一，空白折叠为单空格。</para>
	/// </summary>
	internal static class ExportFilters
	{
		/// <summary>
		/// Checks UTF-16 code units one at a time, so characters outside the Basic Multilingual
		/// Plane, being surrogate pairs, never match.
		/// </summary>
		internal static bool HasCjk(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return false;
			}
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c >= 0x4E00 && c <= 0x9FFF)
				{
					return true;
				}
				if (c >= 0x3400 && c <= 0x4DBF)
				{
					return true;
				}
				if (c >= 0xF900 && c <= 0xFAFF)
				{
					return true;
				}
				if (c >= 0x3000 && c <= 0x303F)
				{
					return true;
				}
				if (c >= 0xFF01 && c <= 0xFF60)
				{
					return true;
				}
			}
			return false;
		}

		internal static string NormalizeTemplateKey(string template)
		{
			if (string.IsNullOrEmpty(template))
			{
				return "";
			}
			string key = PatternGroupRegex.Replace(template, FoldPatternGroup);
			key = TemplateSlotRegex.Replace(key, SlotMarkString);
			key = SlotRunRegex.Replace(key, SlotMarkString);
			StringBuilder sb = new StringBuilder(key.Length);
			bool pending = false;
			for (int i = 0; i < key.Length; i++)
			{
				char c = key[i];
				if (char.IsWhiteSpace(c))
				{
					// Leading whitespace is dropped, inner runs become one space, and trailing
					// whitespace is dropped because pending is never flushed.
					if (sb.Length > 0)
					{
						pending = true;
					}
					continue;
				}
				if (pending)
				{
					sb.Append(' ');
					pending = false;
				}
				sb.Append(c);
			}
			return sb.ToString();
		}

		// 括号组：组体含字母则保住字面，否则折成槽标记（数量槽等）。
		private static string FoldPatternGroup(Match m)
		{
			if (!GroupBodyLetterRegex.IsMatch(m.Value))
			{
				return SlotMarkString;
			}
			return m.Value;
		}

		private static readonly string SlotMarkString = "\u0001";
		/// <summary>
		/// Matches innermost groups only, skips a backslash-escaped "(", and allows an optional ?:,
		/// ?= or ?! prefix; "(\d+)" keeps its literal because "d" is a letter.
		/// </summary>
		private static readonly Regex PatternGroupRegex = new Regex(@"(?<!\\)\((?:\?[:=!])?[^()]*\)", RegexOptions.Compiled);
		private static readonly Regex GroupBodyLetterRegex = new Regex("[A-Za-z]", RegexOptions.Compiled);
		private static readonly Regex TemplateSlotRegex = new Regex(@"\{[0-9][^}]*\}", RegexOptions.Compiled);
		private static readonly Regex SlotRunRegex = new Regex("\u0001+", RegexOptions.Compiled);
	}
}
