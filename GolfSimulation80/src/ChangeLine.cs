/*
 * Applies one rewrite rule to a numbered line of program text. The rule holds a line number, an
 * optional search string and an optional replacement. Check matches a line by its number only. On
 * a match it appends to the caller's list either the replacement alone or the line with the search
 * string replaced. It appends nothing when the replacement is empty, and it returns true on any
 * match.
 */
using System;
using System.Collections.Generic;

namespace GolfSimulation80
{
    class ChangeLine
    {
        public int LineNumber;
        public string Text;
        public string Replace;

        public ChangeLine()
        {
            LineNumber = 0;
            Replace = null;
            Text = null;
        }

        public ChangeLine(int lineNumber) : this()
        {
            LineNumber = lineNumber;
        }

        public ChangeLine(int lineNumber, string replace) : this(lineNumber)
        {
            Replace = replace;
        }

        public ChangeLine(int lineNumber, string text, string replace) : this(lineNumber, replace)
        {
            Text = text;
        }

        public bool Check(string text, List<string> list, out int lineNumber, out string line)
        {
            // The text is split at its first space, and a space at index 0 or no space at all
            // throws. A number part that is not an integer also throws, as with "10PRINT" or "1O
            // PRINT".
            int p = text.IndexOf(' ');
            if (!(p > 0))
            {
                throw new Exception("行の内容が不正です");
            }
            if (!int.TryParse(text.Substring(0, p), out lineNumber))
            {
                throw new Exception("行番号が不正です");
            }
            line = text.Substring(p + 1);
            return Check(lineNumber, line, list);
        }

        public bool Check(int lineNumber, string line, List<string> list)
        {
            if (lineNumber != LineNumber)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(Replace))
            {
                if (string.IsNullOrEmpty(Text))
                {
                    list.Add(string.Format("{0} {1}", lineNumber, Replace));
                }
                else
                {
                    // string.Replace swaps every occurrence, so "A=&HE043:B=&HE043" with Text E043
                    // and Replace E410 gives "91 A=&HE410:B=&HE410".
                    list.Add(string.Format("{0} {1}", lineNumber, line.Replace(Text, Replace)));
                }
            }
            return true;
        }
    }
}
