/*
 * Lists, extracts, adds and deletes files in a D88 disk image that holds a UDOS directory, and can
 * write a whole host folder onto an image. Each public command reads the entire image into memory
 * and detects the disk type from track counts. Commands that change the image write it back only
 * after every in-memory step succeeds. Shared state lives in static fields: EnumFiles fills DS and
 * the counters from five directory sectors at track 0 sector 12, then ReadAllFiles loads each
 * file's bytes into AllFile at the same index. Delete and add edit both lists together, then
 * WriteAllFiles repacks every file from track 1 sector 1 and rebuilds the directory, so EnumFiles
 * must run before ReadAllFiles and both before any edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace D88TOOL {
    class udos {
        /// <summary>
        /// ディスクの種類
        /// </summary>
        enum DiskType : int {
            Disk2D = 0x00,
            Disk2DD = 0x10,
            Disk2HD = 0x20,
            Disk1D = 0x60,
            Disk1DD = 0x66,
            /// <summary>
            /// Every caller stops and prints an error when none of the track-count checks set
            /// another value.
            /// </summary>
            Unknown = -1,
        }

        private const int SectorN = 1;  // 1=256byte/sector

        /// <summary>
        /// UDOSディレクトリ構造体
        /// </summary>
        public struct DirStruct {
            /// <summary>
            /// Built as 8 name bytes, then "." and 3 extension bytes when the extension's first
            /// byte is non-zero, with padding spaces kept, e.g. "GAME    .BIN". Lookups strip the
            /// spaces before comparing.
            /// </summary>
            public string FileName;
            /// <summary>
            /// Stored on disk in three little-endian bytes, so it can be at most 16,777,215.
            /// </summary>
            public int FileSize;
            /// <summary>
            /// Trk and Sec give the file's first sector. ReadAllFiles reads the rest in order,
            /// going to sector 1 of the next track after MaxSec. WriteAllFiles ignores these two
            /// fields and works out fresh positions, so UDOSAddFile leaves them 0.
            /// </summary>
            public int Trk;
            public int Sec;
        }
        /// <summary>
        /// Parallel to AllFile: entry i here describes AllFile[i]. Removals and additions must
        /// touch both lists at the same index, or WriteAllFiles will pair sizes and names with the
        /// wrong data.
        /// </summary>
        public static List<DirStruct> DS = new List<DirStruct>();
        /// <summary>
        /// Set only by EnumFiles and not lowered when entries are removed. ReadAllFiles and the
        /// listing loops iterate up to it, so they must run straight after EnumFiles.
        /// </summary>
        public static int FileCount;
        /// <summary>
        /// Sum over listed files of their size rounded up to whole 256-byte sectors.
        /// </summary>
        public static int SectorCount;
        //
        public static int MaxTrk;
        /// <summary>
        /// Every disk-type check sets MaxTrk and MaxSec as a side effect. They must be current
        /// before any track/sector arithmetic or free-space sum.
        /// </summary>
        public static int MaxSec;
        /// <summary>
        /// Total sectors minus those used by listed files. It is set by EnumFiles, and UDOSAddFile
        /// gives back the sectors of the same-name file it replaces.
        /// </summary>
        public static int FreeSec;

        // すべてのファイル
        public static List<byte[]> AllFile = new List<byte[]>();

        /// <summary>
        /// 指定したファイルのShortNameを取得する.
        /// </summary>
        /// <param name="pathname">ファイル名</param>
        /// <returns></returns>
        public static string GetShortPath(string pathname) {
            // Example: "C:\work\longfilename.text1" keeps the first 8 name characters and at most
            // 4 extension characters including the dot, giving "longfile.tex".
            string f = System.IO.Path.GetFileNameWithoutExtension(pathname);
            string e = System.IO.Path.GetExtension(pathname);
            if (f.Length > 8) { f = f.Substring(0, 8); }
            if (e.Length == 0) {
                return f;
            }
            else {
                if (e.Length > 4) { e = e.Substring(0, 4); }
                return f + e;
            }
        }

        /// <summary>
        /// ファイルの存在/不在をチェックして, DirStructに取り込む.
        /// </summary>
        /// <param name="SrcDsk">D88ファイル</param>
        /// <returns></returns>
        private static bool EnumFiles( byte[] SrcDsk ) {
            // Parses the directory into DS and fills FileCount, SectorCount and FreeSec. It
            // returns false when the disk type is not recognised or a directory sector can't be
            // located.
            int i, k;
            byte[] filename = new byte[8];
            byte[] ext = new byte[3];

            DS.Clear();

            // ディスクの種類を確認する.
            MaxTrk = 40; MaxSec = 16;
            DiskType imgtype = DiskType.Unknown;
            // A count of 80 under the 2D type marks 2D. Otherwise the 1D type is queried twice: 40
            // tracks means 1D, and 80 means 1DD, which overrides the earlier result.
            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D) == 80) {
                // 2D format
                imgtype = DiskType.Disk2D; MaxTrk = 80; MaxSec = 16;
            }
            else {
                // トラック1,セクタ1が1Dか.
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D) == 40) {
                    // 1D format
                    imgtype = DiskType.Disk1D; MaxTrk = 40; MaxSec = 16;
                }
                // トラック1,セクタ1が1DDか.
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D) == 80) {
                    // 1DD format
                    imgtype = DiskType.Disk1DD; MaxTrk = 80; MaxSec = 16;
                }
            }
            if (imgtype == DiskType.Unknown) {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }

            // UDOSのディレクトリ情報を取得する.
            FileCount = 0;
            SectorCount = 0;
            // Starts from the full capacity, e.g. 80 × 16 = 1280 sectors for 2D, and the used
            // sectors are subtracted after the scan.
            FreeSec = MaxTrk * MaxSec;
            // Five directory sectors at track 0 sectors 12–16, each with 16 entries of 16 bytes,
            // give at most 80 entries. The same limit is enforced by UDOSAddFile and UDOSWriteDir.
            for (k = 0; k < 5; k++) {
                // A -1 offset stops the whole listing. DS keeps only the entries added before the
                // failure.
                int ptr = D88CS.D88.D88GetSector(ref SrcDsk, 1, 0, 12 + k, (int)imgtype, SectorN);
                if( ptr == -1) {
                    return false;
                }
                for (i = 0; i < 16; i++) {
                    // Sector data starts 16 bytes after the returned offset. Entry i then holds
                    // the name at 0–7, the extension at 8–10, the size at 11–13, the start track
                    // at 14 and the start sector at 15.
                    System.Array.Copy(SrcDsk, ptr + 16 + i * 16, filename, 0, 8);
                    System.Array.Copy(SrcDsk, ptr + 16 + i * 16 + 8, ext, 0, 3);
                    // Entries whose first name byte is 0 or 0xff are skipped as empty. The scan
                    // continues past them, so gaps in the table are allowed.
                    if (filename[0] != 0 && filename[0] != 0xff) {
                        var ds = new DirStruct();

                        ds.FileName = Encoding.GetEncoding("Shift_JIS").GetString(filename);
                        if (ext[0] != 0) {
                            ds.FileName += "." + Encoding.GetEncoding("Shift_JIS").GetString(ext);
                        }
                        // Example: bytes 11..13 = 0x34, 0x12, 0x00 give 0x1234 = 4660 bytes. That
                        // is 18 full sectors plus 52 bytes, so 19 sectors.
                        ds.FileSize = (SrcDsk[ptr + 16 + i * 16 + 13] << 16) + (SrcDsk[ptr + 16 + i * 16 + 12] << 8) + SrcDsk[ptr + 16 + i * 16 + 11];
                        ds.Trk = SrcDsk[ptr + 16 + i * 16 + 14];
                        ds.Sec = SrcDsk[ptr + 16 + i * 16 + 15];
                        // Ceiling division by 256: 512 bytes gives 2 sectors, 513 gives 3, and 0
                        // gives 0.
                        int sec = ds.FileSize >> 8;
                        if ((ds.FileSize % 256) == 0) {
                            sec += 0;
                        }
                        else {
                            sec += 1;
                        }
                        FileCount++;
                        SectorCount += sec;
                        DS.Add(ds);
                    }
                }
            }
            FreeSec -= SectorCount;
            return true;
        }

        /// <summary>
        /// すべてのファイルを読み込む
        /// </summary>
        /// <param name="SrcDsk"></param>
        /// <returns></returns>
        private static bool ReadAllFiles(byte[] SrcDsk) { 
            // Repeats the disk-type check because the detected type must be passed to every sector
            // lookup.
            int i;
            AllFile.Clear();

            // ディスクの種類を確認する.
            MaxTrk = 40; MaxSec = 16;
            DiskType imgtype = DiskType.Unknown;
            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D) == 80) {
                // 2D format
                imgtype = DiskType.Disk2D; MaxTrk = 80; MaxSec = 16;
            }
            else {
                // トラック1,セクタ1が1Dか.
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D) == 40) {
                    // 1D format
                    imgtype = DiskType.Disk1D; MaxTrk = 40; MaxSec = 16;
                }
                // トラック1,セクタ1が1DDか.
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D) == 80) {
                    // 1DD format
                    imgtype = DiskType.Disk1DD; MaxTrk = 80; MaxSec = 16;
                }
            }
            if (imgtype == DiskType.Unknown) {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }

            // Uses FileCount and DS from the last EnumFiles call. Calling this first would read an
            // empty or stale directory.
            for (i = 0; i < FileCount; i++) {
                int trk = DS[i].Trk;
                int sec = DS[i].Sec;
                int sect = DS[i].FileSize >> 8;
                if ((DS[i].FileSize % 256) == 0) {
                    sect += 0;
                }
                else {
                    sect += 1;
                }

                // Holds the whole-sector data, which is then cut to the exact file size. A
                // zero-length file produces an empty array.
                byte[] cluster = new byte[256 * sect];
                int ptr = 0;
                for(int j=0;j<sect;j++) {
                    ptr = D88CS.D88.D88GetSector(ref SrcDsk, 1, trk, sec, (int)imgtype, SectorN);
                    if (ptr == -1) {
                        return false;
                    }
                    // Skips the same 16 bytes before the sector data as EnumFiles does.
                    System.Array.Copy( SrcDsk, ptr+16, cluster, 256*j, 256);
                    sec++;
                    // Example with MaxSec 16: after reading track 3 sector 16, the next read is
                    // track 4 sector 1. Running past MaxTrk fails the whole load.
                    if (sec > MaxSec) {
                        sec = 1; trk++;
                        if (trk > MaxTrk) {
                            return false;
                        }
                    }
                }
                // Drops the unused tail of the last sector.
                byte[] file = new byte[DS[i].FileSize];
                System.Array.Copy(cluster, 0, file, 0, DS[i].FileSize);
                AllFile.Add(file);
            }
            return true;
        }

        /// <summary>
        /// すべてのファイルを書き込む
        /// </summary>
        /// <param name="SrcDsk"></param>
        /// <returns></returns>
        private static bool WriteAllFiles(ref byte[] SrcDsk) {
            // Writes every AllFile entry back to back and rebuilds the directory from DS names. It
            // relies on DS and AllFile staying index-aligned.
            MaxTrk = 40; MaxSec = 16;

            // ディスクの種類を確認する.
            DiskType imgtype = DiskType.Unknown;
            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D) == 80) {
                // 2D format
                imgtype = DiskType.Disk2D; MaxTrk = 80; MaxSec = 16;
            }
            else {
                // トラック1,セクタ1が1Dか.
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D) == 40) {
                    // 1D format
                    imgtype = DiskType.Disk1D; MaxTrk = 40; MaxSec = 16;
                }
                // トラック1,セクタ1が1DDか.
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D) == 80) {
                    // 1DD format
                    imgtype = DiskType.Disk1DD; MaxTrk = 80; MaxSec = 16;
                }
            }
            if (imgtype == DiskType.Unknown) {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }

            // Zero-filled, so every slot after the last file written reads as empty to EnumFiles.
            byte[] DirSector = new byte[1 * 256 * 5];
            int fc = 0;
            // Packing starts at track 1 sector 1, so this method writes no file data to track 0,
            // where the directory sectors lie.
            int trk = 1;
            int sec = 1;
            for(int i=0;i<AllFile.Count;i++) {
                var file = AllFile[i];
                // The sector count comes from DS, while the directory size field below uses the
                // actual byte length. The two agree only while the lists are aligned.
                int sect = DS[i].FileSize >> 8;
                if ((DS[i].FileSize % 256) == 0) {
                    sect += 0;
                }
                else {
                    sect += 1;
                }

                if (! D88CS.D88.D88WriteAllByte(ref SrcDsk, ref file, 1, trk, sec, (int)imgtype, SectorN)) {
                    return false;
                }

                // GetShortPath caps the name at 8 and the extension at 3 characters. Padding then
                // makes them exactly 8 and 3, e.g. "game.bin" becomes "GAME    " and "BIN".
                string fn = string.Format("{0,-8}", System.IO.Path.GetFileNameWithoutExtension(GetShortPath(DS[i].FileName)).ToUpper());
                string ext = string.Format("{0,-3}", System.IO.Path.GetExtension(GetShortPath(DS[i].FileName)).Replace(".", "").ToUpper());
                if (fn=="" || ext=="") {
                    return false;
                }
                System.Array.Copy(Encoding.GetEncoding("shift_jis").GetBytes(fn) , 0, DirSector, fc * 16 + 0, 8);
                System.Array.Copy(Encoding.GetEncoding("shift_jis").GetBytes(ext), 0, DirSector, fc * 16 + 8, 3);
                // Size is stored low byte first, matching the order EnumFiles reads.
                DirSector[fc * 16 + 11] = (byte)(file.Length & 0xff);
                DirSector[fc * 16 + 12] = (byte)((file.Length >> 8) & 0xff);
                DirSector[fc * 16 + 13] = (byte)((file.Length >> 16) & 0xff);
                DirSector[fc * 16 + 14] = (byte)(trk);
                DirSector[fc * 16 + 15] = (byte)(sec);
                // Example with MaxSec 16: a 20-sector file starting at track 1 sector 1 moves the
                // position by 1 track and 4 sectors, to track 2 sector 5. That is the first sector
                // after the file's last one, track 2 sector 4.
                trk += (sect / MaxSec);
                sec += (sect % MaxSec);
                if (sec > MaxSec) {
                    sec -= MaxSec;
                    trk++;
                }
                fc++;
            }

            // ディレクトリを書き込む.
            if (! D88CS.D88.D88WriteAllByte(ref SrcDsk, ref DirSector, 1, 0, 12, (int)imgtype, SectorN)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ファイル内から特定のファイルを探し, ファイル番号を返す.
        /// アスタリスクによるあいまい検索をサポートしている.
        /// </summary>
        /// <param name="SrcDsk">ディスクイメージ</param>
        /// <param name="ShortName">ファイル名</param>
        /// <returns>見つからなければ空の配列, 読み込みできなければnull</returns>
        private static int[] FindFile(byte[] SrcDsk, string ShortName) {
            // ファイル内を探す.
            int[] ret = new int[0];

            // Reloads DS and AllFile from this image. Callers rely on that state afterwards to
            // remove entries by the returned indices.
            if (! EnumFiles(SrcDsk)) {
                return null;
            }
            if (! ReadAllFiles(SrcDsk)) {
                return null;
            }
            // A name with no extension is compared without its dot, as EnumFiles lists an entry
            // whose extension starts with 0 without one.
            ShortName = ShortName.Replace(" ", "").TrimEnd('.');

            List<int> FileNameList = new List<int>();

            // アスタリスク指定があれば
            if (ShortName.IndexOf( "*" ) != -1 || ShortName.IndexOf( "?" ) != -1 ) {
                // Only * and ? become regex wildcards, and all other characters are escaped. The
                // pattern is anchored, so it must match the whole name.
                var regex = System.Text.RegularExpressions.Regex.Escape(ShortName);
                // Example: "A*.B?N" escapes to "A\*\.B\?N" and becomes "^A.*?\.B.N$", which
                // matches "ABC.BIN" but not "ABC.BINX". The match is case-sensitive.
                regex = regex.Replace( @"\*", ".*?");
                regex = "^" + regex.Replace( @"\?", ".") + "$";
                for (int i = 0; i < FileCount; i++) {
                    // 半角スペースは除外して検索する.
                    if (System.Text.RegularExpressions.Regex.Match(DS[i].FileName.Replace(" ", "").TrimEnd('.'), regex).Success) {
                        FileNameList.Add(i);
                    }
                }
            }
            else {
                for (int i = 0; i < FileCount; i++) {
                    // 半角スペースは除外して検索する.
                    if (DS[i].FileName.Replace(" ", "").TrimEnd('.') == ShortName) {
                        FileNameList.Add(i);
                    }
                }
            }

            // Indices come out ascending, because each loop walks DS in order.
            if (FileNameList.Count == 0) {
                return ret;
            }
            return FileNameList.ToArray();
        }

        /// <summary>
        /// UDOSのファイル一覧を表示する
        /// </summary>
        /// <param name="DiskName"></param>
        public static void UDOSFiles(string DiskName) {
            // Prints one line per file, then a summary of free and total space. The image is never
            // written.
            if (! System.IO.File.Exists(DiskName)) {
                Console.WriteLine("disk:{0}が見つかりません.", DiskName);
                return;
            }
            // ファイルを読み込む
            var fi = new System.IO.FileInfo(DiskName);
            // Rejects images over 2 MiB or below a fixed minimum size before reading them.
            if (fi.Length > 2 * 1024 * 1024 || fi.Length < 0x2b0) {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] SrcDsk;
            try {
                SrcDsk = System.IO.File.ReadAllBytes(DiskName);
            }
            catch {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            // UDOSのディレクトリ情報を取得する.
            if (! EnumFiles(SrcDsk)) {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            // Dirを表示.
            for (int i = 0; i < FileCount; i++) {
                int sec = DS[i].FileSize >> 8;
                if ((DS[i].FileSize % 256) == 0) {
                    sec += 0;
                }
                else {
                    sec += 1;
                }
                // Columns: name, size in bytes, start track, start sector, and sectors used.
                string s = string.Format("{0}  {1,7:#,0}  {2,2}  {3,2}  {4,3}", DS[i].FileName, DS[i].FileSize, DS[i].Trk, DS[i].Sec, sec);
                Console.WriteLine(s);
            }
            Console.WriteLine("--------------------------------------------");
            // Example for a 2D image with 100 sectors used: 1180 of 1280 sectors free, shown as
            // 302,080/327,680 bytes.
            Console.WriteLine("{0} Files ({1:#,0}/{2:#,0}) Bytes ({3}/{4}) Sectors Free", FileCount, (FreeSec * 256), (MaxTrk*MaxSec*256), FreeSec, (MaxTrk*MaxSec));
        }

        /// <summary>
        /// UDOS内のファイルを削除する.
        /// </summary>
        /// <param name="DiskName"></param>
        /// <param name="FileName"></param>
        public static void UDOSKillFile(string DiskName, string FileName) {
            if (! System.IO.File.Exists(DiskName)) {
                Console.WriteLine("disk:{0}が見つかりません.", DiskName);
                return;
            }
            // ファイルを読み込む
            var fi = new System.IO.FileInfo(DiskName);
            if (fi.Length > 2 * 1024 * 1024 || fi.Length < 0x2b0) {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] SrcDsk;
            try {
                SrcDsk = System.IO.File.ReadAllBytes(DiskName);
            }
            catch {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }

            // The padded ext is never empty, so the dot is always added. A name with no extension
            // still matches because FindFile removes the spaces and the trailing dot.
            string fn = string.Format("{0,-8}", System.IO.Path.GetFileNameWithoutExtension(GetShortPath(FileName)).ToUpper());
            string ext = string.Format("{0,-3}", System.IO.Path.GetExtension(GetShortPath(FileName)).Replace(".", "").ToUpper());
            if (ext != "") {
                fn = fn + "." + ext;
            }

            // Wildcards in the name reach FindFile, so one command can delete several matching
            // files.
            int[] fp = FindFile(SrcDsk, fn);
            if (fp == null) {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }
            if (fp.Length == 0) {
                Console.WriteLine("ファイルが見つかりませんでした.");
                return;
            }
            // Removing from the highest index down keeps the lower indices still to be removed
            // valid.
            for (int i = fp.Length - 1; i >= 0; i--) {
                DS.RemoveAt(fp[i]);
                AllFile.RemoveAt(fp[i]);
            }
            // Repacking moves every remaining file down to close the gap, so the other files'
            // start positions can change.
            if (! WriteAllFiles(ref SrcDsk)) {
                Console.WriteLine("削除できませんでした.");
                return;
            }
            try {
                // The image file is overwritten only after the in-memory rewrite succeeded.
                System.IO.File.WriteAllBytes(DiskName, SrcDsk);
            }
            catch {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            Console.WriteLine("{0}を{1}から削除しました.", fn, DiskName);
        }

        /// <summary>
        /// パス\ファイル名を分割して検索する
        /// </summary>
        /// <param name="dir">パス</param>
        /// <param name="file">ファイル名</param>
        /// <returns></returns>
        private static string[] Search(string dir, string file) {
            string[] ret = new string[0];
            // A missing folder yields no matches instead of an exception.
            if (! System.IO.Directory.Exists(dir)) {
                return ret;
            }
            // Searches the folder and all its subfolders, so same-named files in different
            // subfolders map to one disk name. Each later copy replaces the earlier one.
            return System.IO.Directory.GetFiles(dir, file, System.IO.SearchOption.AllDirectories);
        }

        /// <summary>
        /// UDOSにファイルを書き込む.
        /// </summary>
        /// <param name="DiskName"></param>
        /// <param name="FileName"></param>
        public static void UDOSAddFile(string DiskName, string FileName) {
            // Copies one host file onto the image. Any same-name entry is replaced, and the whole
            // image is repacked.
            if (!System.IO.File.Exists(DiskName)) {
                Console.WriteLine("ディスク:{0}が見つかりません.", DiskName);
                return;
            }
            if (!System.IO.File.Exists(FileName)) {
                Console.WriteLine("ファイル:{0}が見つかりません.", FileName);
                return;
            }

            // ファイルを読み込む
            var fi = new System.IO.FileInfo(DiskName);
            if (fi.Length > 2 * 1024 * 1024 || fi.Length < 0x2b0) {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            fi = new System.IO.FileInfo(FileName);
            // The 2 MiB host limit is checked here, but the sector check below is what decides
            // whether the file fits.
            if (fi.Length > 2 * 1024 * 1024) {
                Console.WriteLine("ファイルが大きすぎます.");
                return;
            }
            byte[] SrcDsk;
            try {
                SrcDsk = System.IO.File.ReadAllBytes(DiskName);
            }
            catch {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }
            byte[] SrcFile;
            try {
                SrcFile = System.IO.File.ReadAllBytes(FileName);
            }
            catch {
                Console.WriteLine("{0} 読み込みできませんでした.", FileName);
                return;
            }

            // UDOSのディレクトリ情報を取得する.
            string fn = string.Format("{0,-8}", System.IO.Path.GetFileNameWithoutExtension(GetShortPath(FileName)).ToUpper());
            string ext = string.Format("{0,-3}", System.IO.Path.GetExtension(GetShortPath(FileName)).Replace(".", "").ToUpper());
            // Example: "c:\work\game.bin" becomes "GAME    .BIN", the padded form FindFile
            // compares after stripping spaces.
            if (ext != "") {
                fn = fn + "." + ext;
            }

            // 同名ファイルがあれば削除する.
            int[] fp = FindFile(SrcDsk, fn);
            // FindFile has now loaded DS and AllFile, which the steps below edit.
            if (fp == null) {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }
            if (fp.Length != 0) {
                for (int j = fp.Length - 1; j >= 0; j--) {
                    // Same ceiling division as elsewhere: (4660 + 255) >> 8 = 19.
                    FreeSec += (DS[fp[j]].FileSize + 255) >> 8;
                    DS.RemoveAt(fp[j]);
                    AllFile.RemoveAt(fp[j]);
                }
            }

            // Checked after the replaced file is removed, so overwriting a file on a full 80-entry
            // disk still works.
            if (DS.Count >= 80) {
                Console.WriteLine("{0} : ファイル数上限のため書き込みできません.", FileName);
                return;
            }
            int sec = SrcFile.Length >> 8;
            if ((SrcFile.Length % 256) == 0) {
                sec += 0;
            }
            else {
                sec += 1;
            }
            // FreeSec includes the sectors of any same-name file removed above.
            if (sec > FreeSec) {
                Console.WriteLine("{0} : 空き容量がありません.", FileName);
                return;
            }

            // The new entry goes last, so WriteAllFiles places its data after all existing files.
            var ds = new DirStruct();
            ds.FileName = fn;
            ds.FileSize = SrcFile.Length;
            DS.Add(ds);
            AllFile.Add(SrcFile);

            // A failure here leaves the image file on disk unchanged, because the save below is
            // skipped.
            if (! WriteAllFiles(ref SrcDsk)) {
                Console.WriteLine("{0} : 書き込みできませんでした.", DiskName);
                return;
            }

            try {
                System.IO.File.WriteAllBytes(DiskName, SrcDsk);
            }
            catch {
                Console.WriteLine("{0} : 書き込みできませんでした.", DiskName);
                return;
            }
            Console.WriteLine("{0}を{1}に書き込みました.", fn, DiskName);
        }

        /// <summary>
        /// ワイルドカードで指定したファイルを書き込む.
        /// </summary>
        /// <param name="DiskName"></param>
        /// <param name="FileName"></param>
        public static void UDOSAddWildCard(string DiskName, string FileName) {
            if (!System.IO.File.Exists(DiskName)) {
                Console.WriteLine("ディスク:{0}が見つかりません.", DiskName);
                return;
            }

            // ファイルを読み込む
            var fi = new System.IO.FileInfo(DiskName);
            if (fi.Length > 2 * 1024 * 1024 || fi.Length < 0x2b0) {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            // Example: "data\*.bin" gives folder "data" and pattern "*.bin". A name with no
            // backslash searches the current folder.
            string dir = FileName.IndexOf("\\")==-1 ? "." : FileName.Substring(0, FileName.LastIndexOf("\\"));
            string file = FileName.IndexOf("\\") == -1 ? FileName : System.IO.Path.GetFileName(FileName);

            // Each match re-reads and rewrites the whole image. A match that fails to add prints a
            // message and the loop moves on.
            foreach (var f in Search(dir, file)) {
                UDOSAddFile(DiskName, f);
            }
        }

        /// <summary>
        /// UDOSからすべてのファイルをとり出す.
        /// </summary>
        /// <param name="DiskName"></param>
        /// <param name="DirName"></param>
        public static void UDOSOutAllFiles(string DiskName, string DirName) {
            // Extracts every file into DirName and prints a listing line for each. It stops at the
            // first failure, and files already written stay.
            if (! System.IO.File.Exists(DiskName)) {
                Console.WriteLine("disk:{0}が見つかりません.", DiskName);
                return;
            }
            // ファイルを読み込む
            var fi = new System.IO.FileInfo(DiskName);
            if (fi.Length > 2 * 1024 * 1024 || fi.Length < 0x2b0) {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] SrcDsk;
            try {
                SrcDsk = System.IO.File.ReadAllBytes(DiskName);
            }
            catch {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            // UDOSのディレクトリ情報を取得する.
            if (!EnumFiles(SrcDsk)) {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            if (!ReadAllFiles(SrcDsk)) {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            // outディレクトリに保存する
            if (!System.IO.Directory.Exists(DirName)) {
                System.IO.Directory.CreateDirectory(DirName);
            }
            // Made absolute so the containment check below compares two full paths.
            DirName = System.IO.Path.GetFullPath(DirName);

            for (int i = 0; i < FileCount; i++) {
                // Guards against a damaged entry: sizes above 1 MiB stop extraction.
                if (DS[i].FileSize > 1024 * 1024) {
                    Console.WriteLine("ディスク不正のため中断します.");
                    return;
                }
                byte[] SrcFile = new byte[DS[i].FileSize];
                System.Array.Copy(AllFile[i], 0, SrcFile, 0, DS[i].FileSize);

                try {
                    string outPath = System.IO.Path.GetFullPath(DirName + System.IO.Path.DirectorySeparatorChar + DS[i].FileName.Replace(" ", ""));
                    string baseDir = DirName.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                    // The resolved path must lie inside DirName and name more than the folder
                    // itself. Otherwise a directory name containing path characters could write
                    // elsewhere.
                    if (!outPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || outPath.Length <= baseDir.Length) {
                        Console.WriteLine("ファイルが出力できないため中断します.");
                        return;
                    }
                    System.IO.File.WriteAllBytes(outPath, SrcFile);
                }
                catch {
                    Console.WriteLine("ファイルが出力できないため中断します.");
                    return;
                }

                // Same ceiling division as in EnumFiles, used only for the printed sector column.
                int sec = DS[i].FileSize >> 8;
                if ((DS[i].FileSize % 256) == 0) {
                    sec += 0;
                }
                else {
                    sec += 1;
                }
                string s = string.Format("{0}  {1,7:#,0}  {2,2}  {3,2}  {4,3}", DS[i].FileName, DS[i].FileSize, DS[i].Trk, DS[i].Sec, sec);
                Console.WriteLine(s);
            }
            Console.WriteLine("done.");
        }

        /// <summary>
        /// ディレクトリ内の全ファイルをD88に書き込む.
        /// </summary>
        /// <param name="DiskName"></param>
        /// <param name="DirName"></param>
        public static void UDOSWriteDir(string DiskName, string DirName, int Trk, int Sec) {
            // Writes each file in the folder one after another, starting at the given track and
            // sector. It then replaces the directory with entries for just those files and ignores
            // whatever the image listed before.
            if (! System.IO.Directory.Exists(DirName)) {
                Console.WriteLine("ディレクトリ:{0}が見つかりません.", DirName);
                return;
            }
            if (! System.IO.File.Exists(DiskName)) {
                Console.WriteLine("ディスク:{0}が見つかりません.", DiskName);
                return;
            }

            // ファイルを読み込む
            var fi = new System.IO.FileInfo(DiskName);
            if (fi.Length > 2 * 1024 * 1024 || fi.Length < 0x2b0) {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] SrcDsk;
            try {
                SrcDsk = System.IO.File.ReadAllBytes(DiskName);
            }
            catch {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }

            // Five sectors of 16-byte entries, zero-filled, so older entries are not carried over.
            byte[] DirSector = new byte[1 * 256 * 5];
            int fc = 0;

            // ディスクの種類を確認する.
            MaxTrk = 40; MaxSec = 16;
            DiskType imgtype = DiskType.Unknown;
            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D) == 80) {
                // 2D format
                imgtype = DiskType.Disk2D; MaxTrk = 80; MaxSec = 16;
            }
            else {
                // トラック1,セクタ1が1Dか.
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D) == 40) {
                    // 1D format
                    imgtype = DiskType.Disk1D; MaxTrk = 40; MaxSec = 16;
                }
                // トラック1,セクタ1が1DDか.
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D) == 80) {
                    // 1DD format
                    imgtype = DiskType.Disk1DD; MaxTrk = 80; MaxSec = 16;
                }
            }
            if (imgtype == DiskType.Unknown) {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            // ディレクトリにあるファイルを書き込む.
            string[] files = System.IO.Directory.GetFiles(DirName);
            // Only files directly inside the folder are taken, in the order Directory.GetFiles
            // returns them.
            Console.WriteLine("File Count={0}", files.Length);
            if (files.Length == 0) {
                return;
            }

            // ひとつのファイルを取り出し.
            foreach (var f in files) {
                fi = new System.IO.FileInfo(f);
                // Empty files, a start track past the last track, and a full 80-entry directory
                // are skipped, not fatal. Once either limit is reached, every later file is
                // skipped too.
                if (fi.Length == 0 || Trk >= MaxTrk || fc >= 80) {
                    Console.WriteLine("[{0}] skip.", System.IO.Path.GetFileName(f));
                    continue;
                }
                if (fi.Length > 2 * 1024 * 1024) {
                    Console.WriteLine("ファイルが大きすぎます.");
                    return;
                }
                byte[] SrcFile;
                try {
                    SrcFile = System.IO.File.ReadAllBytes(f);
                }
                catch {
                    Console.WriteLine("[{0}] 読み込みできませんでした.", System.IO.Path.GetFileName(f));
                    return;
                }

                // どんどん書き込む
                int sec = SrcFile.Length / 256;
                // Example: a 4660-byte file needs 18 + 1 = 19 sectors.
                if ((SrcFile.Length % 256) != 0) {
                    sec++;
                }
                // Data is written before its directory entry, so a failure here leaves no entry
                // for this file.
                if (! D88CS.D88.D88WriteAllByte(ref SrcDsk, ref SrcFile, 1, Trk, Sec,(int)imgtype, SectorN)) {
                    Console.WriteLine("書き込みできませんでした.");
                    return;
                }

                // ディレクトリに書き込む
                string fn = string.Format("{0,-8}", System.IO.Path.GetFileNameWithoutExtension(GetShortPath(f)).ToUpper());
                // Names are not checked for duplicates here, so two host files with the same short
                // name get two entries.
                string ext = string.Format("{0,-3}", System.IO.Path.GetExtension(GetShortPath(f)).Replace(".", "").ToUpper());
                System.Array.Copy(Encoding.GetEncoding("shift_jis").GetBytes(fn), 0, DirSector, fc * 16 + 0, 8);
                System.Array.Copy(Encoding.GetEncoding("shift_jis").GetBytes(ext), 0, DirSector, fc * 16 + 8, 3);
                DirSector[fc * 16 + 11] = (byte)(SrcFile.Length & 0xff);
                DirSector[fc * 16 + 12] = (byte)((SrcFile.Length >> 8) & 0xff);
                DirSector[fc * 16 + 13] = (byte)((SrcFile.Length >> 16) & 0xff);
                DirSector[fc * 16 + 14] = (byte)Trk;
                DirSector[fc * 16 + 15] = (byte)Sec;
                // Works out the file's last sector for the log line. Starting at track 1 sector 1,
                // 20 sectors give 1 + 19 / 16 = track 2 and 1 + 19 % 16 = sector 4.
                int nextTrk = Trk + ((sec - 1) / MaxSec);
                int nextSec = Sec + ((sec - 1) % MaxSec);
                if (nextSec > MaxSec) {
                    nextSec -= MaxSec;
                    nextTrk++;
                }
                Console.WriteLine("[{0}] Trk.{1} Sec.{2} - Trk.{3} Sec.{4} ({5})", System.IO.Path.GetFileName(f), Trk, Sec, nextTrk, nextSec, sec);
                // Moves to the first free sector after the file. From track 1 sector 1, 20 sectors
                // lead to track 2 sector 5.
                Trk += (sec / MaxSec);
                Sec += (sec % MaxSec);
                if (Sec > MaxSec) {
                    Sec -= MaxSec;
                    Trk++;
                }
                fc++;
            }

            // ディレクトリを書き込む.
            if (! D88CS.D88.D88WriteAllByte(ref SrcDsk, ref DirSector, 1, 0, 12, (int)imgtype, SectorN)) {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }

            // The image file is saved only after every file and the directory were written in
            // memory.
            try {
                System.IO.File.WriteAllBytes(DiskName, SrcDsk);
            }
            catch {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }

            Console.WriteLine("done.");
        }
    }
}
