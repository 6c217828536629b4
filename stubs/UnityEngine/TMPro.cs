// Stand-in for TextMesh Pro (Unity.TextMeshPro.dll), namespace TMPro: the text base class with its
// text property and SetText overloads, and the TMP dropdown. Every text entry point is a real,
// non-inlined method storing straight into the same field, so a patch on one runs once per call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        string m_text = "";

        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_text = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText) { m_text = sourceText; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, bool syncTextInputBox) { m_text = sourceText; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, bool syncTextInputBox, bool forceUpdate) { m_text = sourceText; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(StringBuilder sourceText) { m_text = sourceText?.ToString(); }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }

            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        List<OptionData> m_Options = new List<OptionData>();

        public List<OptionData> options
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Options; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_Options = value; }
        }
    }
}
