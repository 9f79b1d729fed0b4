/*
 * Reads, writes, fetches and compares contact pictures. Outlook and server pictures are moved
 * through uniquely named JPEG files in the temp folder, or as Base64 text. EqualImages scales both
 * images to 32×32 and turns each into black and white with a threshold from its own brightness
 * histogram. It then calls them equal when fewer than 10% of pixels differ. The unsafe helpers
 * lock the bitmap and step through its raw bytes, using BytesPerPixel for the pixel stride and
 * Stride for row padding.
 */
using System;
using System.IO;
using System.Windows;
using System.Drawing.Imaging;
using System.Drawing;
using System.Net;

using Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using FenreNex.WebServiceClient;

namespace FenreNex.Plugin
{
    static class ImageUtils
    {
        /// <summary>
        /// Side length in pixels of the square that both images are scaled to before comparing.
        /// </summary>
        const int height_scaled_image = 32;
        /// <summary>
        /// Percentage of differing pixels below which two images still count as equal.
        /// </summary>
        const int nonequal_pixels_percents_allowed = 10;

        /// <summary>
        /// Returns an empty string when there is no picture or on any failure; the temp file is
        /// deleted once read.
        /// </summary>
        public static string GetContactPictureToBase64String(ContactItem c)
        {
            string st = String.Empty;
            try
            {
                string img_filename = GetContactPictureToFile(c);
                if (String.IsNullOrEmpty(img_filename) == false)
                {
                    using (Stream stream = System.IO.File.OpenRead(img_filename))
                    {
                        List<byte> b = new List<byte>();
                        int ind = 0;
                        // ReadByte returns -1 at end of stream, which ends the loop.
                        while ((ind = stream.ReadByte()) >= 0)
                        {
                            b.Add((byte)ind);
                        }
                        st = System.Convert.ToBase64String(b.ToArray());
                    }
                    // The temp file made by GetContactPictureToFile is needed only for this read.
                    File.Delete(img_filename);
                }
            }
            catch { }
            return st;
        }

        public static string GetContactPictureToFile(ContactItem c)
        {
            string img_filename = String.Empty;
            if (c.HasPicture)
            {
                foreach (Attachment at in c.Attachments)
                {
                    // Outlook stores a contact's picture as an attachment with this display name;
                    // other attachments are ignored.
                    if (at.DisplayName == "ContactPicture.jpg")
                    {
                        try
                        {
                            img_filename = ImageUtils.GetImgTmpPath();
                            at.SaveAsFile(img_filename);
                            break;
                        }
                        catch
                        {
                            img_filename = string.Empty;
                            break;
                        }
                    }
                }
            }
            return img_filename;
        }

        public static string GetImgTmpPath()
        {
            Guid guid = System.Guid.NewGuid();
            // GetTempPath ends in a separator, which GetDirectoryName strips, so exactly one
            // backslash is added back before the GUID file name.
            return Path.GetDirectoryName(Path.GetTempPath()) + @"\" + guid.ToString() + ".jpg";
        }

        public static string GetServerPictureToFile(AddInContact c)
        {
            string img_filename = string.Empty;
            // With no Base64 picture on the server contact, no file is made and an empty string is
            // returned.
            if (!string.IsNullOrEmpty(c.Picture))
            {
                try
                {
                    img_filename = ImageUtils.GetImgTmpPath();

                    using (FileStream fs = new FileStream(img_filename, FileMode.Create))
                    {
                        // FromBase64String throws on malformed text; the catch below swallows
                        // that.
                        byte[] bytes = System.Convert.FromBase64String(c.Picture);
                        fs.Write(bytes, 0, bytes.Length);
                    }
                }
                catch { }
            }
            return img_filename;
        }

        public static bool FetchAndStoreImage(Uri imageUrl, string localFilename)
        {
            try
            {

                HttpWebRequest req = WebRequest.Create(imageUrl) as HttpWebRequest;
                // Timeout is in milliseconds, so the request gives up after 30 seconds.
                req.Timeout = 30000;

                using (HttpWebResponse res = req.GetResponse() as HttpWebResponse)
                using (Stream inputStream = res.GetResponseStream())
                {
                    // Decoding and saving again means the file is always JPEG, whatever format the
                    // server sent.
                    System.Drawing.Image img = System.Drawing.Image.FromStream(inputStream);

                    using (Stream outStream = System.IO.File.Create(localFilename))
                    {
                        img.Save(outStream, System.Drawing.Imaging.ImageFormat.Jpeg);

                        outStream.Close();
                    }
                    inputStream.Close();
                    img.Dispose();
                }
            }
            catch { return false; }
            return true;
        }

        public static bool EqualImages(string fn1, string fn2)
        {
            using (System.Drawing.Image i1 = System.Drawing.Image.FromFile(fn1))
            {
                using (System.Drawing.Image i2 = System.Drawing.Image.FromFile(fn2))
                {
                    return ImageUtils.EqualImages(i1, i2);
                }
            }
        }

        public static bool EqualImages(System.Drawing.Image image1, System.Drawing.Image image2)
		{
            using (System.Drawing.Bitmap bmp1 = ResizeImage(image1, height_scaled_image, height_scaled_image))
            {
                // Each image is scaled to the same 32×32 size before thresholding, so the
                // pixel-by-pixel comparison lines up.
                using (System.Drawing.Bitmap bmp2 = ImageUtils.Convert2BlackAndWhite(ResizeImage(image2, height_scaled_image, height_scaled_image), 75))
                {
                    using (System.Drawing.Bitmap bw1 = ImageUtils.Convert2BlackAndWhite(bmp1, 75))
                    {
                        using (System.Drawing.Bitmap bw2 = ImageUtils.Convert2BlackAndWhite(bmp2, 75))
                        {
                            return EqualExcludingColor(bw1, bw2);
                        }
                    }
                }
            }
		}

        private static bool EqualExcludingColor(Bitmap bmp1, Bitmap bmp2)
        {
            // Differing sizes count as unequal before any pixel is read.
            if (bmp1.Size != bmp2.Size)
                return false;

            int nonequal_pixels = 0;
            for (int i = 0; i < bmp1.Width; i++)
            {
                for (int j = 0; j < bmp1.Height; j++)
                {
                    if (bmp1.GetPixel(i, j) != bmp2.GetPixel(i, j))
                    {
                        nonequal_pixels++;
                    }
                }
            }
            // For a 32×32 image the limit is 1024 × 10 / 100 = 102 in integer arithmetic, so up to
            // 101 differing pixels still count as equal.
            return nonequal_pixels < (bmp1.Height * bmp1.Width * nonequal_pixels_percents_allowed) / 100;
        }

        public static int BytesPerPixel(System.Drawing.Imaging.PixelFormat format)
        {
            // Returns the number of bytes per pixel for the given pixel format
            switch (format)
            {
                case PixelFormat.Format16bppRgb555:
                case PixelFormat.Format16bppRgb565:
                    return 2;
                case PixelFormat.Format24bppRgb:
                    return 3;
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppPArgb:
                case PixelFormat.Format32bppArgb:
                    return 4;
                case PixelFormat.Format48bppRgb:
                    return 6;
                case PixelFormat.Format64bppArgb:
                case PixelFormat.Format64bppPArgb:
                default:
                    // Formats not listed, including the 64-bit ones, fall through to 8 bytes.
                    return 8;
            }
        }

        /// <summary>
        /// Changes the given bitmap in place and returns that same instance. The threshold argument
        /// is a percentage, which is turned into a gray level first.
        /// </summary>
        private static unsafe Bitmap Convert2BlackAndWhite(Bitmap bmp, byte threshold)
        {
            int bytes_per_pixel = BytesPerPixel(bmp.PixelFormat);

            threshold = ImageUtils.DividingLineBasedOnPercent(bmp, threshold);

            // Provides direct access to the memory contents of the image.
            System.Drawing.Imaging.BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);

            byte avg;
            byte* pPixel = (byte*)(void*)data.Scan0;
            // Stride can exceed the pixel bytes per row; this many bytes are skipped at the end of
            // each row to reach the next.
            int padding = data.Stride - data.Width * bytes_per_pixel;

            for (int y = 0; y < data.Height; y++)
            {
                for (int x = 0; x < data.Width; x++)
                {
                    // The first three bytes of each pixel are averaged as its gray level; any
                    // fourth byte, such as alpha, is left untouched.
                    avg = (byte)((pPixel[0] + pPixel[1] + pPixel[2]) / 3);

                    if (avg >= threshold)
                    {
                        pPixel[0] = 255;
                        pPixel[1] = 255;
                        pPixel[2] = 255;
                    }
                    else
                    {
                        pPixel[0] = 0;
                        pPixel[1] = 0;
                        pPixel[2] = 0;
                    }
                    pPixel += bytes_per_pixel;
                }
                pPixel += padding;
            }

            bmp.UnlockBits(data);
            // Callers get the mutated input back, not a copy.
            return bmp;
        }

        /// <summary>
        /// Returns the lowest gray level at which the cumulative share of pixels goes above
        /// threshold percent. For a 32×32 image and 75, that is the first level where the running
        /// count exceeds 768 of 1024 pixels. If no level qualifies, 255 is returned.
        /// </summary>
        private static unsafe byte DividingLineBasedOnPercent(Bitmap bmp, byte threshold)
        {
            int[] pixel_count = new int[256];
            byte ret = 255;
            byte avg;
            int bytes_per_pixel = BytesPerPixel(bmp.PixelFormat);

            // Provides direct access to the memory contents of the image.
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, bmp.PixelFormat);

            fixed (int* pixels = pixel_count)
            {
                for (int i = 0; i <= 255; i++)
                {
                    pixels[i] = 0;
                }

                byte* pPixel = (byte*)(void*)data.Scan0;
                int padding = data.Stride - data.Width * bytes_per_pixel;

                for (int y = 0; y < data.Height; y++)
                {
                    for (int x = 0; x < data.Width; x++)
                    {
                        avg = (byte)((pPixel[0] + pPixel[1] + pPixel[2]) / 3);

                        // Builds a 256-bucket histogram of per-pixel gray levels.
                        pixels[avg]++;
                        pPixel += bytes_per_pixel;
                    }
                    pPixel += padding;
                }

                int sum = 0;
                int total_pixels = data.Width * data.Height;
                for (int i = 0; i <= 255; i++)
                {
                    sum += pixels[i];
                    if (((double)sum / total_pixels) * 100d > threshold)
                    {
                        ret = (byte)i;
                        // Setting i past the loop bound ends the scan at the first qualifying
                        // level.
                        i = 256;
                    }
                }
            }

            // Unlocks before Convert2BlackAndWhite locks the same bitmap again.
            bmp.UnlockBits(data);
            return ret;
        }

        private static Bitmap ResizeImage(System.Drawing.Image image, int width, int height)
        {
            // The new Bitmap uses the 32 bpp ARGB format, which BytesPerPixel maps to 4 bytes.
            var destImage = new Bitmap(width, height);

            using (Graphics g = Graphics.FromImage(destImage))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                // The image is stretched to fill the target, so the aspect ratio is not kept.
                g.DrawImage(image, 0, 0, destImage.Width, destImage.Height);
            }

            return destImage;
        }
    }
}
