/*
 * Rewrites the configuration manager's setting entries in place with translated text, using
 * reflection and Harmony. Install finds the manager and entry types and binds the entry accessors.
 * It then patches the list rebuild with a finalizer and the window-visibility setter with a
 * prefix. After each rebuild, the finalizer walks the manager's full settings collection and
 * rewrites category, display name and description. It marks each entry it handled as settled for
 * the current LocEngine.CfgEpoch, and the settled set is emptied whenever that epoch changes.
 * ForceListRebuild nudges the manager's search text to provoke another rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN
{
	/// <summary>
	/// 配置界面静态回写。
	///
	/// <para>ConfigurationManager 重建过滤列表（RebuildFilteredSettingList）后，
	/// 把每个设置条目的 Category / DispName / Description 直接写成译文；
	/// 每条设置在同一配置代里只译一次，之后静默。</para>
	///
	/// <para>窗口显隐切换时刷新激活状态。</para>
	/// </summary>
	internal static class CmStaticLocalizer
	{
		/// <summary>
		/// Compares by object identity, so an entry type that overrides Equals or GetHashCode is
		/// still tracked per instance.
		/// </summary>
		private sealed class ReferenceComparer : IEqualityComparer<object>
		{
			internal static readonly ReferenceComparer Instance = new ReferenceComparer();
			public bool Equals(object x, object y) { return ReferenceEquals(x, y); }
			public int GetHashCode(object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
		}
		private static readonly HashSet<object> Settled = new HashSet<object>(ReferenceComparer.Instance);
		/// <summary>
		/// Starts at -1 so the first IsSettled or MarkSettled call always resets the set to the
		/// live epoch.
		/// </summary>
		private static int _settledEpoch = -1;
		private static bool _applied;
		private static FieldInfo _allSettingsField;
		private static Type _entryBaseType;
		private static PropertyInfo _pluginInfoGetter;
		private static MethodInfo _getDispName;
		private static MethodInfo _setDispName;
		private static MethodInfo _getCategory;
		private static MethodInfo _setCategory;
		private static MethodInfo _getDescription;
		private static MethodInfo _setDescription;
		/// <summary>
		/// Incremented once per successful setter call, so a single entry can add up to three.
		/// </summary>
		internal static int WrittenCount;

		internal static bool Applied
		{
			get { return _applied; }
		}

		/// <summary>本配置代已静态译定的条目。</summary>
		internal static bool IsSettled(object entry)
		{
			if (entry == null)
			{
				return false;
			}
			// An entry settled under an older epoch counts as unsettled again once the set is
			// cleared here.
			if (_settledEpoch != LocEngine.CfgEpoch)
			{
				Settled.Clear();
				_settledEpoch = LocEngine.CfgEpoch;
			}
			return Settled.Contains(entry);
		}

		private static void MarkSettled(object entry)
		{
			if (entry == null)
			{
				return;
			}
			if (_settledEpoch != LocEngine.CfgEpoch)
			{
				Settled.Clear(); // 换代：重置 epoch。
				_settledEpoch = LocEngine.CfgEpoch;
			}
			Settled.Add(entry);
		}

		internal static void Install(Harmony harmony)
		{
			// A second Install after a successful one is a no-op; failed attempts leave _applied
			// false, so a later call retries everything.
			if (_applied || harmony == null)
			{
				return;
			}
			try
			{
				Type manager = AccessTools.TypeByName("ConfigurationManager.ConfigurationManager");
				_entryBaseType = AccessTools.TypeByName("ConfigurationManager.SettingEntryBase");
				if (manager == null || _entryBaseType == null)
				{
					// CM 未装：钩不在，逐帧兜底照旧。
					return;
				}
				// Stored before binding, so ForceListRebuild can reach the manager even if the
				// steps below bail out.
				_managerType = manager;
				// setter 私有、getter 公开。
				if (!Bind(_entryBaseType, BindingFlags.NonPublic | BindingFlags.Instance, BindingFlags.Public | BindingFlags.Instance))
				{
					return;
				}
				_pluginInfoGetter = _entryBaseType.GetProperty("PluginInfo", BindingFlags.Public | BindingFlags.Instance);
				_allSettingsField = AccessTools.Field(manager, "_allSettings");
				MethodInfo rebuild = AccessTools.Method(manager, "RebuildFilteredSettingList");
				if (_allSettingsField == null || rebuild == null || _pluginInfoGetter == null)
				{
					return;
				}
				// A finalizer runs even when the rebuild throws; RewriteFinalizer then sees
				// __exception and skips the batch.
				harmony.Patch(rebuild, finalizer: new HarmonyMethod(AccessTools.Method(typeof(CmStaticLocalizer), "RewriteFinalizer")));
				PropertyInfo disp = AccessTools.Property(manager, "DisplayingWindow");
				if (disp != null && disp.CanWrite)
				{
					// A prefix runs before the new visibility value is assigned.
					harmony.Patch(disp.GetSetMethod(true), prefix: new HarmonyMethod(AccessTools.Method(typeof(CmStaticLocalizer), "OnDisplayingWindowChanged")));
				}
				// Set only after the rebuild patch is in place; an early return above leaves it
				// false.
				_applied = true;
				ValheimCNPlugin.Log("已挂载配置界面静态回写（每条设置只译一次，之后静默）。");
			}
			catch (Exception exc)
			{
				ValheimCNPlugin.Warn("配置界面静态回写挂载失败（不影响逐帧兜底）：" + exc.Message);
			}
		}

		private static bool Bind(Type t, BindingFlags priv, BindingFlags pub)
		{
			_getDispName = t.GetMethod("get_DispName", pub);
			_setDispName = t.GetMethod("set_DispName", priv);
			_getCategory = t.GetMethod("get_Category", pub);
			_setCategory = t.GetMethod("set_Category", priv);
			_getDescription = t.GetMethod("get_Description", pub);
			_setDescription = t.GetMethod("set_Description", priv);
			// All six accessors must exist; one missing name makes Install give up without
			// patching.
			return _getDispName != null && _setDispName != null
				&& _getCategory != null && _setCategory != null
				&& _getDescription != null && _setDescription != null;
		}

		// 窗口显隐切换：刷新激活状态。
		private static void OnDisplayingWindowChanged()
		{
			try
			{
				LocEngine.RefreshActiveStateNow();
			}
			catch (Exception)
			{
			}
		}

		private static void RewriteFinalizer(object __instance, Exception __exception)
		{
			if (__exception != null || __instance == null)
			{
				return;
			}
			// 配置界面汉化关闭时不回写。
			if (!LocEngine.ConfigUiEnabled)
			{
				return;
			}
			try
			{
				// The full settings collection is walked, not just the filtered one, so hidden
				// entries are translated too.
				IEnumerable all = _allSettingsField.GetValue(__instance) as IEnumerable;
				if (all == null)
				{
					return;
				}
				foreach (object entry in all)
				{
					if (entry == null)
					{
						continue;
					}
					try
					{
						// Per-entry catch: one entry whose setter throws does not stop the rest of
						// the list.
						RewriteOne(entry);
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception exc)
			{
				ValheimCNPlugin.Warn("配置界面静态回写跳过本批：" + exc.Message);
			}
		}

		private static void RewriteOne(object entry)
		{
			// Entries that are not the expected base type, or have no plugin GUID, return before
			// MarkSettled and stay unsettled.
			if (_entryBaseType == null || !_entryBaseType.IsInstanceOfType(entry))
			{
				return;
			}
			string guid = GuidOf(entry);
			if (string.IsNullOrEmpty(guid))
			{
				return;
			}
			// 原节名与原名在改写前读出，供按路径查表。
			string category = Original(_getCategory, entry);
			string originalName = Original(_getDispName, entry);

			// 节名（Category）也得译。
			TrySwap(entry, _getCategory, _setCategory, guid, LocEngine.ConfigSection);

			// DispName 首字符「!」：剥掉再译、写回时原样补上。
			if (!string.IsNullOrEmpty(originalName) && ContainsAsciiLetter(originalName))
			{
				// Example: "!Speed" gives bareName "Speed"; a translation "X" is written back as
				// "!X". A bare "!" or "!42" has no letter left and is not written.
				bool hasBang = originalName[0] == '!';
				string bareName = hasBang ? originalName.Substring(1) : originalName;
				if (ContainsAsciiLetter(bareName))
				{
					// 先按（节名, 名）路径查，查不到回落到只按名查。
					string translated = LocEngine.ConfigNameAtPath(guid, category, bareName) ?? LocEngine.ConfigName(guid, bareName);
					if (!string.IsNullOrEmpty(translated))
					{
						translated = LocEngine.SanitizeOutput(bareName, translated);
					}
					if (!string.IsNullOrEmpty(translated))
					{
						_setDispName.Invoke(entry, new object[] { hasBang ? "!" + translated : translated });
						WrittenCount++;
					}
				}
			}

			// The description is looked up by setting path first, then by its own text; the path
			// key needs a non-empty bare name.
			string originalDesc = Original(_getDescription, entry);
			if (!string.IsNullOrEmpty(originalDesc) && ContainsAsciiLetter(originalDesc))
			{
				string bareName = null;
				if (!string.IsNullOrEmpty(originalName))
				{
					bareName = originalName[0] == '!' ? originalName.Substring(1) : originalName;
				}
				string translated = string.IsNullOrEmpty(bareName) ? null : LocEngine.ConfigDescriptionAtPath(guid, category, bareName);
				if (translated == null)
				{
					translated = LocEngine.ConfigDescription(guid, originalDesc);
				}
				if (!string.IsNullOrEmpty(translated))
				{
					translated = LocEngine.SanitizeOutput(originalDesc, translated);
				}
				if (!string.IsNullOrEmpty(translated))
				{
					// The sanitized translation is passed through BilingualizeDescription before
					// being stored.
					_setDescription.Invoke(entry, new object[] { LocEngine.BilingualizeDescription(guid, translated) });
					WrittenCount++;
				}
			}
			// Reached even when nothing was written, so entries with no translation are settled
			// too.
			MarkSettled(entry);
		}

		private static void TrySwap(object entry, MethodInfo getter, MethodInfo setter, string guid, System.Func<string, string, string> translate)
		{
			string text = Original(getter, entry);
			// Text with no ASCII letter is left as is; already-translated text therefore is not
			// looked up again.
			if (string.IsNullOrEmpty(text) || !ContainsAsciiLetter(text))
			{
				return;
			}
			string translated = translate(guid, text);
			if (string.IsNullOrEmpty(translated))
			{
				return;
			}
			translated = LocEngine.SanitizeOutput(text, translated);
			if (string.IsNullOrEmpty(translated))
			{
				return;
			}
			setter.Invoke(entry, new object[] { translated });
			WrittenCount++;
		}

		/// <summary>
		/// True while an entry's own values are read; the getter postfixes of ConfigManagerPatches
		/// then leave them untranslated, so lookups start from the English.
		/// </summary>
		internal static bool ReadingOriginal;

		internal static string Original(MethodInfo getter, object entry)
		{
			// The flag is cleared in finally, so a getter that throws cannot leave it raised.
			ReadingOriginal = true;
			try
			{
				return getter.Invoke(entry, null) as string;
			}
			finally
			{
				ReadingOriginal = false;
			}
		}

		private static string GuidOf(object entry)
		{
			try
			{
				// A failing or non-BepInPlugin PluginInfo yields null, which makes RewriteOne skip
				// the entry.
				BepInPlugin meta = _pluginInfoGetter.GetValue(entry, null) as BepInPlugin;
				return meta != null ? meta.GUID : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>让 CM 立刻重建「当前设置列表」（改动过滤文本使过滤缓存失效）。</summary>
		internal static void ForceListRebuild()
		{
			try
			{
				Type manager = _managerType;
				if (manager == null)
				{
					return;
				}
				FieldInfo searchField = AccessTools.Field(manager, "searchText");
				if (searchField == null)
				{
					return;
				}
				// The manager instance is looked up once and then cached for later calls.
				object inst = _managerInstance;
				if (inst == null)
				{
					inst = FindManagerInstance(manager);
					if (inst == null)
					{
						return;
					}
					_managerInstance = inst;
				}
				string current = searchField.GetValue(inst) as string ?? string.Empty;
				// Changing the filter text is what invalidates the cached list: "" becomes " ",
				// and "abc" becomes "".
				searchField.SetValue(inst, current.Length > 0 ? string.Empty : current + " ");
			}
			catch (Exception)
			{
			}
		}

		private static object FindManagerInstance(Type manager)
		{
			try
			{
				UnityEngine.Object obj = UnityEngine.Object.FindObjectOfType(manager);
				// Unity's overloaded != treats a destroyed object as null, so a destroyed manager
				// is reported as not found.
				return obj != null ? obj : null;
			}
			catch (Exception)
			{
				return null;
			}
		}
		// CM 反射句柄。
		private static Type _managerType;
		private static object _managerInstance;

		/// <summary>
		/// Only A–Z and a–z count, so text made entirely of CJK, digits or punctuation returns
		/// false.
		/// </summary>
		private static bool ContainsAsciiLetter(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return false;
			}
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
				{
					return true;
				}
			}
			return false;
		}
	}
}
