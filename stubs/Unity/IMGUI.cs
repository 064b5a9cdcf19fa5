// Stands in for Unity's immediate-mode GUI (GUILayout), as the Configuration Manager window and
// the plugin's custom drawers use it. Nothing is rendered: StubGui prints what is drawn and clicks
// the button named Press, typing Typed into the text field drawn last before it.
using System.Text;

namespace UnityEngine
{
    public static class StubGui
    {
        public static string Press, Typed;
        // Set by the window per setting: "Scope Label" also names a button, so equal labels
        // (every setting's Reset) can be told apart.
        public static string Scope;
        public static readonly StringBuilder Output = new StringBuilder();
        private static int _pass, _fields, _focus, _row;
        private static bool _found, _clicked, _inRow;

        // IMGUI runs a frame as passes: a layout pass (here it finds the button and the field
        // before it), the pass that handles the click and the typing, and the repaint, which is
        // what Output keeps.
        public static void Begin(string press, string typed)
        {
            Press = press;
            Typed = typed;
            _found = false;
            _focus = -1;
        }

        public static void StartPass(int pass)
        {
            _pass = pass;
            _fields = 0;
            _clicked = _inRow = false;
            _row = 0;
            Output.Clear();
        }

        public static string End()
        {
            if (!_found && !string.IsNullOrEmpty(Press))
                Output.AppendLine("(no button \"" + Press + "\")");
            Press = Typed = Scope = null;
            return Output.ToString();
        }

        internal static void Put(string s)
        {
            if (_row == 0)
                Output.AppendLine(s);
            else
            {
                Output.Append(_inRow ? " " : "").Append(s);
                _inRow = true;
            }
        }

        internal static bool Click(string label)
        {
            if (Press == null || Press != label && Press != Scope + " " + label)
                return false;
            if (_pass == 0 && !_found)
            {
                _found = true;
                _focus = _fields - 1;
            }
            if (_pass != 1 || _clicked)
                return false;
            return _clicked = true;
        }

        internal static string Field(string text)
        {
            int i = _fields++;
            return _pass == 1 && Typed != null && i == _focus ? Typed : text;
        }

        internal static void BeginRow() => _row++;

        internal static void EndRow()
        {
            if (--_row == 0 && _inRow)
            {
                Output.AppendLine();
                _inRow = false;
            }
        }
    }

    public static class GUILayout
    {
        public static void Label(string text) => StubGui.Put(text);

        public static bool Button(string text)
        {
            StubGui.Put("[" + text + "]");
            return StubGui.Click(text);
        }

        public static string TextField(string text)
        {
            text = StubGui.Field(text);
            StubGui.Put("{" + text + "}");
            return text;
        }

        public static bool Toggle(bool value, string text)
        {
            bool v = StubGui.Click(text) ? !value : value;
            StubGui.Put((v ? "[x] " : "[ ] ") + text);
            return v;
        }

        public static void BeginHorizontal() => StubGui.BeginRow();
        public static void EndHorizontal() => StubGui.EndRow();
    }
}
