namespace Privedor.Core.Video;

/// <summary>
/// Conversión BT.601 entre 8-bit BGRA y YUV420 planar.
/// La luminancia se calcula en todos los píxeles; la crominancia (que vive a la mitad de
/// resolución) se toma del píxel superior izquierdo de cada bloque 2x2. Coeficientes enteros (>>8)
/// para evitar coma flotante en el bucle caliente.
/// </summary>
public static class ColorConverter
{
    /// <summary>
    /// Width and height are taken to be even. Then u and v each need (width/2)*(height/2) bytes, y
    /// needs width*height, and bgra needs width*height*4.
    /// </summary>
    public static void BgraToYuv420p(ReadOnlySpan<byte> bgra, int width, int height, Span<byte> y, Span<byte> u, Span<byte> v)
    {
        int chromaWidth = width >> 1;
        for (int row = 0; row < height; row++)
        {
            int bgraRow = row * width * 4;
            int yRow = row * width;
            int uvRow = (row >> 1) * chromaWidth;
            for (int col = 0; col < width; col++)
            {
                int p = bgraRow + col * 4;
                int b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                // Output is limited range. White (255,255,255) gives 56228>>8 = 219, plus 16 =
                // 235. Black gives 0 + 16 = 16.
                y[yRow + col] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                // Only the top-left pixel of each 2x2 block sets chroma. The other three pixels
                // add luma only.
                if ((row & 1) == 0 && (col & 1) == 0)
                {
                    int ci = uvRow + (col >> 1);
                    // Grey input cancels out here (-38 - 74 + 112 = 0), so u and v stay at 128.
                    u[ci] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    v[ci] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            }
        }
    }

    public static void Yuv420pToBgra(ReadOnlySpan<byte> y, ReadOnlySpan<byte> u, ReadOnlySpan<byte> v, int width, int height, Span<byte> bgra)
    {
        int chromaWidth = width >> 1;
        for (int row = 0; row < height; row++)
        {
            int bgraRow = row * width * 4;
            int yRow = row * width;
            for (int col = 0; col < width; col++)
            {
                int c = y[yRow + col] - 16;
                int ci = (row >> 1) * chromaWidth + (col >> 1);
                int cb = u[ci] - 128;
                int cr = v[ci] - 128;
                // Luma above 235 overshoots. With y = 255, c = 239 and red = 71350>>8 = 278, which
                // ClampByte cuts to 255.
                int red = ClampByte((298 * c + 409 * cr + 128) >> 8);
                int green = ClampByte((298 * c - 100 * cb - 208 * cr + 128) >> 8);
                int blue = ClampByte((298 * c + 516 * cb + 128) >> 8);
                int p = bgraRow + col * 4;
                bgra[p] = (byte)blue;
                bgra[p + 1] = (byte)green;
                bgra[p + 2] = (byte)red;
                // Alpha is always written as opaque.
                bgra[p + 3] = 255;
            }
        }
    }

    private static int ClampByte(int value) => value < 0 ? 0 : value > 255 ? 255 : value;
}
