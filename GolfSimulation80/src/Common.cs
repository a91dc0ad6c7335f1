/*
 * Shared helpers for file I/O and a simple log. Text files are read and written as Shift_JIS, and
 * binary files are read whole into byte arrays. Log lines go to LOG.TXT in the work folder. Call
 * StartLog before Log and EndLog afterwards; outside that window Log does nothing.
 */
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

        /// <summary>
        /// Null means logging is off, so Log calls made before StartLog or after EndLog are
        /// dropped.
        /// </summary>
        private static StreamWriter log = null;

        public static void StartLog()
        {
            // Replaces any earlier LOG.TXT, and the work folder must already exist.
            log = new StreamWriter(Path.Combine(WorkPath, "LOG.TXT"));
        }

        public static void Log(string format, params object[] args)
        {
            if (log != null)
            {
                log.WriteLine(format, args);
            }
        }

        public static void EndLog()
        {
            if (log != null)
            {
                log.Close();
            }
            // Reset even when already null, so a second EndLog does nothing and a later StartLog
            // opens a new log.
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

        public static byte[] ReadBinaryFile(string fileName, int appendSize, int offset)
        {
            byte[] dat;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                // The array holds the whole file plus appendSize bytes, and reading starts at
                // offset, so offset plus appendSize zero bytes sit at the end. Example: a 100-byte
                // file with appendSize 16 and offset 4 gives 116 bytes: file bytes 4 to 99 at
                // indexes 0 to 95, then zeros.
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

        public static string[] ReadTextFile(string fileName)
        {
            List<string> list = new List<string>();
            using (StreamReader sr = new StreamReader(fileName, sjis))
            {
                while (!sr.EndOfStream)
                {
                    // Lines are trimmed and blank ones dropped, so array indexes don't match line
                    // numbers in the file.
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
}
