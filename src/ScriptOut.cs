using System.Text;
using Autodesk.Revit.DB;

namespace SelreRel
{
    /// <summary>What a script can use besides Revit itself.</summary>
    public sealed class ScriptOut
    {
        internal readonly StringBuilder Text = new StringBuilder();
        /// <summary>
        /// Output stops growing once about 400,000 characters are held; non-strings are written as
        /// JSON.
        /// </summary>
        public void Print(object o) { if (Text.Length < 400000) Text.AppendLine(o is string ? (string)o : J.Write(o)); }
    }
}
