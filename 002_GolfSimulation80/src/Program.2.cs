using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace GolfSimulation80
{
    class Common
    {
        public const string WorkPath = "work";

        public const string PackageFileName = "3dGolfSimulation";
        public const string GturboFileName = "gturbo";
        public const string TpaintFileName = "tpaint2";

        public const string ImageFileNameFormat = "3dGolfSimulation{0}.t88";

        public static System.Text.Encoding sjis = System.Text.Encoding.GetEncoding("shift_jis");

        private static StreamWriter log = null;

        public static void StartLog()
        {
            log = new StreamWriter(Path.Combine(WorkPath, "LOG.TXT"));
        }

        /// <summary>
        /// Silently ignored unless StartLog has run; the work folder must already exist before
        /// StartLog.
        /// </summary>
        public static void Log(string format, params object[] args)
        {
            if (log != null)
            {
                log.WriteLine(format, args);
            }
        }

        /// <summary>
        /// Safe to call twice; Close flushes buffered entries, so skipping it can lose the log
        /// tail.
        /// </summary>
        public static void EndLog()
        {
            if (log != null)
            {
                log.Close();
            }
            log = null;
        }

        public static byte[] ReadBinaryFile(string fileName)
        {
            return ReadBinaryFile(fileName, 0);
        }

        public static byte[] ReadBinaryFile(string fileName, int appendSize)
        {
            return ReadBinaryFile(fileName, appendSize, 0);
        }

        /// <summary>
        /// Buffer is file length plus appendSize, so the tail stays zero for the caller to fill.
        /// With offset &gt; 0 the data lands at index 0 and the last offset bytes of the buffer
        /// also stay zero.
        /// </summary>
        public static byte[] ReadBinaryFile(string fileName, int appendSize, int offset)
        {
            byte[] dat;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                dat = new byte[fs.Length + appendSize];
                fs.Seek(offset, SeekOrigin.Begin);
                fs.Read(dat, 0, (int)fs.Length - offset);
            }
            return dat;
        }

        public static void WriteTextFile(string fileName, string[] texts)
        {
            using (StreamWriter sw = new StreamWriter(fileName, false, sjis))
            {
                foreach (string text in texts)
                {
                    sw.WriteLine(text);
                }
            }
        }

        public static void WriteBinaryFile(string fileName, byte[] dat)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                fs.Write(dat, 0, dat.Length);
            }
        }

        /// <summary>
        /// Lines are trimmed and blank ones skipped, so indentation and empty lines are not kept on
        /// round trip.
        /// </summary>
        public static string[] ReadTextFile(string fileName)
        {
            List<string> list = new List<string>();
            using (StreamReader sr = new StreamReader(fileName, sjis))
            {
                while (!sr.EndOfStream)
                {
                    string text = sr.ReadLine().Trim();
                    if (!string.IsNullOrEmpty(text))
                    {
                        list.Add(text);
                    }
                }
            }
            return list.ToArray();
        }
    }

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

        /// <summary>
        /// Splits "10 PRINT" at the first space into number 10 and text "PRINT". Throws when there
        /// is no space or it is at index 0, or when the prefix is not an integer; returns false for
        /// any other line number.
        /// </summary>
        public bool Check(string text, List<string> list, out int lineNumber, out string line)
        {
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

        /// <summary>
        /// Matching line is consumed: returns true so the caller skips its own copy. With Replace
        /// null or empty nothing is added, so the line is dropped; with Text empty the whole line
        /// becomes Replace; otherwise every occurrence of Text is substituted, and if Text is
        /// absent the line is re-added unchanged.
        /// </summary>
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
                    list.Add(string.Format("{0} {1}", lineNumber, line.Replace(Text, Replace)));
                }
            }
            return true;
        }
    }
}
