/*
 * Reads and writes uncompressed 32-bit Windows bitmaps that use a fixed 54-byte header: a 14-byte
 * file header plus a 40-byte info header. GetBitmapInfo extracts the size fields, which
 * GetBitmapPixels32bpp then needs in order to walk the pixel rows. WriteBitmap builds a complete
 * file from a width, a height and a byte, Color or Color32 array.
 */
using UnityEngine;

internal class BitmapEncoder
{
    /// <summary>
    /// Width and height are little-endian 32-bit integers at offsets 18 and 22, just past the file
    /// header and the 4-byte biSize; for example, bytes 0x80 0x02 0x00 0x00 give 640.
    /// </summary>
    public static void GetBitmapInfo(byte[] bytes, out int width, out int height)
    {
        int i = 18;
        width = bytes[i + 0] + (bytes[i + 1] << 8) + (bytes[i + 2] << 16) + (bytes[i + 3] << 24);
        height = bytes[i + 4] + (bytes[i + 5] << 8) + (bytes[i + 6] << 16) + (bytes[i + 7] << 24);
    }

    public static Color32[] GetBitmapPixels32bpp(byte[] bytes, int width, int height, Color32[] preallocatedPixels = null)
    {
        // A supplied array is reused as is and must hold at least width*height entries.
        Color32[] pixels = preallocatedPixels != null ? preallocatedPixels : new Color32[width * height];

        for (int y = 0; y < height; y++)
        {
            // Rows are packed at 4 bytes per pixel from offset 54 with no padding, and each row
            // lands at index y*width in the order it is stored in the file.
            int i = 54 + width * 4 * y;
            int j = y * width;
            int countX = width;

            do
            {
                // Each stored pixel is blue, green, red, then a fourth byte that is ignored, since
                // alpha is forced opaque.
                pixels[j] = new Color32(bytes[i + 2], bytes[i + 1], bytes[i + 0], 0xFF);
                i += 4;
                j++;
            } while (--countX > 0);
        }

        return pixels;
    }

    public static byte[] WriteBitmap(int width, int height, System.Array anyImageData)
    {
        // For 640x480 this is 1,228,800 bytes, so the file is 1,228,854 bytes.
        uint imageSize = (uint)(width * height * 4);
        uint fileSize  = 54 + imageSize;

        // Header bytes that are skipped rather than written, such as the reserved fields and the
        // zero compression, stay zero from the array allocation.
        byte[] bytes = new byte[fileSize];

        int i = 0;

        // BITMAPFILEHEADER
        bytes[i++] = (byte)'B';
        bytes[i++] = (byte)'M';
        bytes[i++] = (byte)(fileSize >> 0);
        bytes[i++] = (byte)(fileSize >> 8);
        bytes[i++] = (byte)(fileSize >> 16);
        bytes[i++] = (byte)(fileSize >> 24);
        i += 2; // reserved 1
        i += 2; // reserved 2
        bytes[i++] = 54; // offsetToBits
        i += 3;

        // BITMAPINFOHEADER
        bytes[i++] = 40; // biSize
        i += 3;
        bytes[i++] = (byte)(width >> 0);
        bytes[i++] = (byte)(width >> 8);
        bytes[i++] = (byte)(width >> 16);
        bytes[i++] = (byte)(width >> 24);
        bytes[i++] = (byte)(height >> 0);
        bytes[i++] = (byte)(height >> 8);
        bytes[i++] = (byte)(height >> 16);
        bytes[i++] = (byte)(height >> 24);
        bytes[i++] = 1; // biPlanes
        bytes[i++] = 0; // biPlanes
        bytes[i++] = 32; // biBitCount
        bytes[i++] = 0; // biBitCount
        i += 4; // biCompression
        bytes[i++] = (byte)(imageSize >> 0); // biSizeImage
        bytes[i++] = (byte)(imageSize >> 8); // biSizeImage
        bytes[i++] = (byte)(imageSize >> 16); // biSizeImage
        bytes[i++] = (byte)(imageSize >> 24); // biSizeImage
        i += 4; // biXPelsPerMeter
        i += 4; // biYPelsPerMeter
        i += 4; // biClrUsed
        i += 4; // biClrImportant

        // BITMAPIMAGE
        System.Type eType = anyImageData.GetType().GetElementType();

        // The output is sized from width and height, so the input must hold exactly width*height
        // pixels, three bytes each for byte arrays; any other element type leaves the pixel area
        // all zero.
        if (eType ==  typeof(byte)) // 24bpp BGRA with byte
        {
            // input has no alpha channel, so alpha is written opaque

            byte[] bgrData = anyImageData as byte[];

            for (int k = 0; k < bgrData.Length; k += 3)
            {
                // Each input triple is written in reverse order, third byte first.
                bytes[i++] = bgrData[k + 2];
                bytes[i++] = bgrData[k + 1];
                bytes[i++] = bgrData[k + 0];
                bytes[i++] = 0xFF;
            }
        }
        else if (eType == typeof(Color)) // 32bpp BGRA with float
        {
            Color[] pixels = anyImageData as Color[];

            int xLen = pixels.Length;

            for (int x = 0; x < xLen; x++)
            {
                Color p = pixels[x];
                // Scales by 255*256, adds half of 256 and shifts back, which rounds to the nearest
                // value: 1.0 gives 255 and 0.5 gives 128.
                bytes[i++] = (byte)(((uint)(p.b * (255 << 8)) + (1 << 7)) >> 8);
                bytes[i++] = (byte)(((uint)(p.g * (255 << 8)) + (1 << 7)) >> 8);
                bytes[i++] = (byte)(((uint)(p.r * (255 << 8)) + (1 << 7)) >> 8);
                bytes[i++] = 0xFF;
            }
        }
        else if (eType == typeof(Color32)) // 32bpp BGRA with byte
        {
            Color32[] pixels = anyImageData as Color32[];

            int xLen = pixels.Length;

            for (int x = 0; x < xLen; x++)
            {
                Color32 p = pixels[x];
                bytes[i++] = p.b;
                bytes[i++] = p.g;
                bytes[i++] = p.r;
                bytes[i++] = 0xFF;
            }
        }

        return bytes;
    }
}
