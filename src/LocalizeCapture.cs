/*
 * Offers a CJK test over one wide code-unit range and a guard method with an empty body.
 */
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
	internal static class LocalizeCapture
	{
		internal static bool ContainsCJK(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return false;
			}
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				// CJK radicals through CJK Unified Ideographs (incl. punctuation, kana, ext A).
				if (c >= 0x2E80 && c <= 0x9FFF)
				{
					return true;
				}
			}
			return false;
		}

		internal static void Guarded(string s)
		{
		}

	}
}
