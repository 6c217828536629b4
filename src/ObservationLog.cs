/*
 * Declares three kind-name constants and an Append method whose empty body ignores all its
 * arguments.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimCN
{
	internal static class ObservationLog
	{
		internal const string KindHomesObserved = "homesObserved";
		internal const string KindHomesBlocked = "homesBlocked";
		internal const string KindBudgetAttrib = "budgetAttrib";

		public static void Append(string kind, string home, string sample)
		{
		}
	}
}
