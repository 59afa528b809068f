// Stand-in for the spreadsheet calc engine (FarPoint.CalcEngine): the function base that custom
// functions derive from, and a parsed cell formula.
using System;

namespace FarPoint.CalcEngine
{
    [Serializable]
    public abstract class FunctionInfo
    {
        public abstract string Name { get; }

        public abstract int MinArgs { get; }

        public abstract int MaxArgs { get; }

        public abstract object Evaluate(object[] args);
    }

    /// <summary>
    /// A cell formula parsed by DefaultSheetDataModel.ParseFormula.
    /// </summary>
    public class Expression
    {
        public Expression(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
