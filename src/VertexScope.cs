/*
 * Keeps a case-insensitive set of loaded plugin GUIDs and a map from assembly name to plugin GUID,
 * both filled from the BepInEx chainloader. Count and the lookup methods call EnsureFresh, which
 * rebuilds both only when the plugin count differs from the last one seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace ValheimCN
{
	/// <summary>
	/// 已载插件的 GUID 集与「程序集名 → GUID」映射。<br/>
	/// 插件数变化时重建；程序集名取自插件实例的类型，取不到时回落为插件文件名。
	/// </summary>
	internal static class VertexScope
	{
		private static readonly HashSet<string> _guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, string> _asmToGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Starts at -1 so the first refresh always rebuilds.
		/// </summary>
		private static int _pluginCount = -1;

		internal static int Count
		{
			get { EnsureFresh(); return _guids.Count; }
		}
		internal static void EnsureFresh()
		{
			int n;
			try
			{
				n = Chainloader.PluginInfos.Count;
			}
			catch (Exception)
			{
				// If reading the plugin list throws, the previous collections and count are kept
				// unchanged.
				return; // 未就绪：保留上次快照。
			}
			if (n == _pluginCount)
			{
				return;
			}
			_pluginCount = n;
			Rebuild();
		}

		private static void Rebuild()
		{
			_guids.Clear();
			_asmToGuid.Clear();
			try
			{
				foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
				{
					string guid = kv.Key;
					if (!string.IsNullOrEmpty(guid))
					{
						_guids.Add(guid);
					}
					PluginInfo info = kv.Value;
					string asmName = null;
					try
					{
						// Any null in the chain, such as a plugin with no instance, yields null
						// and falls back to the file name.
						asmName = info?.Instance?.GetType()?.Assembly?.GetName()?.Name;
					}
					catch (Exception)
					{
					}
					if (string.IsNullOrEmpty(asmName) && !string.IsNullOrEmpty(info?.Location))
					{
						// Example: a plugin at "BepInEx/plugins/Foo.dll" maps as "Foo".
						asmName = Path.GetFileNameWithoutExtension(info.Location);
					}
					// When two plugins share an assembly name, the first one enumerated keeps the
					// mapping.
					if (!string.IsNullOrEmpty(asmName) && !_asmToGuid.ContainsKey(asmName))
					{
						_asmToGuid[asmName] = guid;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		internal static string GuidOfAssembly(Assembly asm)
		{
			if (asm == null)
			{
				return null;
			}
			string name;
			try
			{
				name = asm.GetName().Name;
			}
			catch (Exception)
			{
				// A failing GetName is treated as an unknown assembly.
				return null;
			}
			return GuidOfAssemblyName(name);
		}

		internal static string GuidOfAssemblyName(string assemblyName)
		{
			if (string.IsNullOrEmpty(assemblyName))
			{
				return null;
			}
			EnsureFresh();
			string guid;
			return _asmToGuid.TryGetValue(assemblyName, out guid) ? guid : null;
		}
	}
}
