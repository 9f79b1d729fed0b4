using stdole;
using System;
using System.Drawing;

namespace FenreNex.Plugin
{
    /// <summary>
    /// Field order and layout have to match the native PICTDESC for the bitmap case, including the
    /// padding field.
    /// </summary>
    internal struct PICTDESC
    {
        // The Size In Bytes Of This Structure.
        public int cbSizeOfStruct;
        // The PICTDESC.picType Value For A Bitmap.
        public int picType;
        // The Bitmap Handle.
        public IntPtr hPic;
        // Unused, But Needed To Align Properly.
        public int _pad;
    }
}
