/*
 * Produces greyscale masks of single characters from bitmap images stored as embedded resources. A
 * character is turned into a resource file name, the 76×68 image is read into a byte array, and
 * the result is cached per character in a static dictionary. GetMask(c, dx, dy) then resizes the
 * cached mask: it changes the width first, then the height, stretching or shrinking each dimension
 * depending on whether the target is larger or smaller than the stored size. A character with no
 * matching resource name gives null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Utils.Forms.Basic
{
    public partial class Letters
    {
        /// <summary>
        /// Cache keyed by character; only masks that were found are stored, so unknown characters
        /// go through the lookup again on every call.
        /// </summary>
        private static readonly Dictionary<char, byte[,]> masks =
            new Dictionary<char, byte[,]>();

        const int dimx = 76;

        const int dimy = 68;

        public static byte[,] GetMask(char c, int dx, int dy)
        {
            var bytes = GetMask(c);

            // An unsupported character returns null before any resizing is done.
            if (bytes == null)
            {
                return bytes;
            }

            byte[,] bytesDY;

            if (dx > dimx)
            {
                // The first index of the array is x, so changing dx resamples along the width
                // while every row of height is kept.
                bytesDY = InterpolateRows(bytes, dx);
            }
            else if (dx < dimx)
            {
                bytesDY = AverageRows(bytes, dx);
            }
            else
            {
                bytesDY = bytes;
            }

            if (dy > dimy)
            {
                return InterpolateCols(bytesDY, dy);
            }

            return dy < dimy ? AverageCols(bytesDY, dy) : bytesDY;
        }

        private static byte[,] AverageRows(byte[,] bytes, int dx)
        {
            var result = new byte[dx, dimy];

            return result;
        }

        // width
        private static byte[,] InterpolateRows(byte[,] bytes, int dx)
        {
            var result = new byte[dx, dimy];

            for (var i = 0; i < dx; ++i)
            {
                // Maps output column i onto the source range 0 to 75. With dx = 151, i = 1 gives p
                // = 0.5, so columns 0 and 1 are blended half and half; i = 150 gives p = 75, the
                // last source column.
                var p = i / (double)(dx - 1) * 75;

                // The small epsilon lets a value that should be whole, but comes out just below
                // it, still floor to that whole number.
                var p1 = (int)Math.Floor((p + 1e-6));
                var p2 = p1 + 1;

                // At the last source column there is no neighbour to the right, so that column is
                // copied unchanged.
                if (p2 == dimx)
                {
                    for (var j = 0; j < dimy; ++j)
                    {
                        result[i, j] = bytes[p1, j];
                    }
                }
                else
                {
                    for (var j = 0; j < dimy; ++j)
                    {
                        result[i, j] = Weight(bytes[p1, j], bytes[p2, j], p1, p2, p);
                    }
                }
            }

            return result;
        }

        private static byte Weight(byte b1, byte b2, int ind1, int ind2, double ind)
        {
            // Linear weights: each weight grows as ind gets closer to that neighbour's index. The
            // two weights add up to 1, so the result stays within 0 to 255.
            var w1 = (ind2 - ind) / (ind2 - ind1);
            var w2 = (ind - ind1) / (ind2 - ind1);

            return (byte)Math.Round(w1 * b1 + w2 * b2);
        }

        private static byte[,] GetMask(char c)
        {
            if (!masks.ContainsKey(c))
            {
                var mask = GetMaskImpl(c);

                if (mask == null)
                {
                    return null;
                }

                masks.Add(c, mask);
            }

            return masks[c];
        }

        private static byte[,] GetMaskImpl(char c)
        {
            var bitmap = GetBitmap(c);

            if (bitmap == null)
            {
                return null;
            }

            var mask = new byte[dimx, dimy];

            for (var x = 0; x < dimx; x++)
            {
                for (var y = 0; y < dimy; y++)
                {
                    // The red channel is inverted, so dark pixels in the image become high mask
                    // values and white becomes 0.
                    mask[x, y] = (byte)(255 - bitmap.GetPixel(x, y).R);
                }
            }

            return mask;
        }

        private static Bitmap GetBitmap(char c)
        {
            var filename = GetFilename(c);

            if (filename == null)
            {
                return null;
            }

            var stream = GetResourceStream(filename);

            return (Bitmap)Image.FromStream(stream);
        }

        private static string GetFilename(char c)
        {
            // Uppercase letters and digits map to "char" plus the character, for example 'A' to
            // "charA.bmp" and '7' to "char7.bmp". Lowercase letters add an underscore, so 'a' maps
            // to "char_a.bmp".
            if (c >= 'A' && c <= 'Z')
            {
                return "char" + c + ".bmp";
            }

            if (c >= 'a' && c <= 'z')
            {
                return "char_" + c + ".bmp";
            }

            if (c >= '0' && c <= '9')
            {
                return "char" + c + ".bmp";
            }

            switch (c)
            {
                case '!':
                    return "char_exclamation.bmp";
                case '"':
                    // Cases that break out of the switch fall through to the final null, so these
                    // characters have no mask.
                    break;
                case '#':
                    return "char_hash.bmp";
                case '$':
                    break;
                case '%':
                    return "char_percent.bmp";

                case '*':
                    return "char_asterisk.bmp";
                case '+':
                    break;
                case ',':
                    break;
                case '-':
                    return "char_minus.bmp";
                case '.':
                    return "char_fullstop.bmp";
                case '/':
                    return "char_slash.bmp";

                case ':':
                    return "char_colon.bmp";

                case '=':
                    return "char_equal.bmp";
                case '?':
                    return "char_question.bmp";

                case '\\':
                    return "char_backslash.bmp";


                case '_':
                    return "char_underscore.bmp";
                case '~':
                    return "char_tilde.bmp";
            }

            return null;
        }

        private static Stream GetResourceStream(string filename)
        {
            var assembly = Assembly.GetExecutingAssembly();

            // Resources are looked up under the "Utils.Forms.chars." prefix in the executing
            // assembly; GetManifestResourceStream returns null when no resource has that name.
            return assembly.GetManifestResourceStream("Utils.Forms.chars." + filename);
        }
    }
}
