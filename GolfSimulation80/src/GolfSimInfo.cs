/*
 * Holds shared state for building output: two T88 tape images set to 600 baud, flags for whether
 * tpaint2 or gturbo files exist, and buffers for BASIC lines and binary data. CreateT88 must run
 * before CloseT88, and InitializeProgram before the streams are written and SetArray takes their
 * contents.
 */
using System.Collections.Generic;
using System.IO;
using System;
namespace GolfSimulation80
{
    class GolfSimInfo
    {
        public void CreateT88()
        {
            t88mkII = new T88("3dGolfSimulation80mkII.t88");
            t88sr = new T88("3dGolfSimulation80SR.t88");
            foreach (var x in new T88[] { t88mkII, t88sr })
                x.SetBaudrate(600);
            tpaintExists = (File.Exists("tpaint2.t88")
                         || File.Exists("tpaint2.cmt"));
            gturboExists = (File.Exists("gturbo.t88")
                         || File.Exists("gturbo.cmt"));
        }
        /// <summary>
        /// Calls AddEnd before Save, so the saved image includes what AddEnd appends.
        /// </summary>
        static Action<T88> finishTape = (x) =>
        {
            x.AddEnd();
            x.Save();
        };
        /// <summary>
        /// Saves a tape only if its matching file was found in CreateT88: tpaintExists governs the
        /// mkII image and gturboExists the SR image.
        /// </summary>
        public void CloseT88()
        {
            if (tpaintExists)
                finishTape(t88mkII);
            if (gturboExists)
                finishTape(t88sr);
        }
        public void InitializeProgram()
        {
            bas.Clear();
            msbin1 = new MemoryStream();
            msbin2 = new MemoryStream();
            msdat = new MemoryStream();
        }
        /// <summary>
        /// ToArray copies, so writes made to the streams after this call do not reach these arrays.
        /// </summary>
        public void SetArray()
        {
            bin1 = msbin1.ToArray();
            bin2 = msbin2.ToArray();
            dat = msdat.ToArray();
        }
        public T88 t88mkII = null;
        public T88 t88sr = null;
        public List<KeyValuePair<int, string>> bas
            = new List<KeyValuePair<int, string>>();
        public MemoryStream msbin1 = null, msbin2 = null, msdat = null;
        public byte[] bin1 = null, bin2 = null, dat = null;
        public byte[] bin80bas = null, bin80basDisk = null;
        public byte[] bin801 = null, bin802 = null;
        public bool loadGturbo = false;
        public bool gturboExists = false;
        public bool tpaintExists = false;
    }
}
