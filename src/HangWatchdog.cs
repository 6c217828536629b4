/*
 * Offers note, start and heartbeat entry points whose bodies are empty, so calling them has no
 * effect.
 */
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN
{
	internal static class HangWatchdog
	{
		internal static void Note(string tag, string text)
		{
		}

		internal static void Start(Thread thread)
		{
		}

		internal static void Heartbeat()
		{
		}
	}

}
