/*
 * Declares recording, loading and saving entry points whose bodies are empty; every overload
 * accepts its arguments and does nothing.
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
	internal static class StringCapturer
	{
		public static void Record(string text, Component host)
		{
		}

		public static void Record(string text, Component host, string hitVia)
		{
		}

		public static void Record(string text, Component host, string hitVia, string ownerHint)
		{
		}

		public static void Load()
		{
		}

		public static void Save()
		{
		}

	}
}
