/*
 * Decodes raw image bytes, re-encodes them in the requested format and exposes the image's size,
 * its Base64 text and a data URL built from that text. Every value is fixed in the constructor and
 * has only a private setter, so each instance is a read-only snapshot.
 */
using System;
using Syvilor.WebDocuScan.InteropScanner.Interfaces;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Syvilor.WebDocuScan.InteropScanner.Objects
{
    public class CapturedImage : ICapturedImage
    {
        public CapturedImage(ImgFormat format, byte[] binaryData)
        {
            // Any format other than PNG or BMP keeps these JPEG defaults, so the JPG case only
            // restates them.
            var extension = "jpeg";
            ImageFormat imageFormat = ImageFormat.Jpeg;

            switch (format)
            {
                case ImgFormat.JPG:
                    extension = "jpeg";
                    break;
                case ImgFormat.PNG:
                    extension = "png";
                    imageFormat = ImageFormat.Png;
                    break;
                case ImgFormat.BMP:
                    extension = "bmp";
                    imageFormat = ImageFormat.Bmp;
                    break;
            }

            // The input may be any format that GDI+ can decode, and the stored data is the
            // re-encoded image rather than the original bytes.
            System.Drawing.Image img = System.Drawing.Image.FromStream(new MemoryStream(binaryData));
            Width = img.Width;
            Height = img.Height; 
            MemoryStream streamImg = new MemoryStream();
            img.Save(streamImg, imageFormat);
            img.Dispose();
            Base64Data = Convert.ToBase64String(streamImg.ToArray()); 
            // For PNG this yields "data:image/png;base64," followed by Base64Data.
            DataURL = "data:image/" + extension + ";base64," + Base64Data;
            Format = format;

            Console.WriteLine("Format: "+ DataURL.Substring(0,50));
            
        }

        public float Width { get; private set; }
        public float Height { get; private set; }
        public string DataURL { get; private set; }
        public string Base64Data { get; private set; }
        public ImgFormat Format { get; private set; }

    }
}
