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
	internal static class ApiKinds
	{
		internal static string Info
		{
			// Always returns this fixed text; no kind table is built.
			get { return "（发布版不含种类表）"; }
		}

	}
}
