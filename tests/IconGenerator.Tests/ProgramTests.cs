/*
 * Tests start the program's entry point by reflection on a temporary file laid out like a DWG with
 * an embedded preview, then read back the BMP path they passed in. A small colour drawing is
 * embedded in either preview format. A successful run must turn it into a BMP that matches the
 * drawing pixel for pixel, and refused calls must leave the existing file alone.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace IconGenerator.Tests
{
    public class ProgramTests
    {
        static ProgramTests()
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        // Starts the program as its caller does.
        static void Run(params string[] args)
        {
            // The entry point is static, so the target is null, and the string array is wrapped so
            // that it arrives as a single argument.
            Assembly.Load("IconGenerator").EntryPoint.Invoke(null, new object[] { args });
        }

        // DWG-shaped bytes: the preview's address at 0x0D; at address+30 its type, start and size.
        static string WriteDwg(byte type, byte[] preview)
        {
            var path = Path.GetTempFileName();
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Seek(0x0D, SeekOrigin.Begin);
                // An int literal, so four bytes go to 0x0D through 0x10. Seeking past the end
                // zero-fills any gap.
                writer.Write(0x20);
                writer.Seek(0x20 + 30, SeekOrigin.Begin);
                writer.Write(type);
                // The type byte sits at 0x3E, so the start fills 0x3F through 0x42 and the size
                // fills 0x43 through 0x46. Both end before the preview begins at 0x50.
                writer.Write(0x50);
                writer.Write(preview.Length);
                writer.Seek(0x50, SeekOrigin.Begin);
                writer.Write(preview);
            }
            return path;
        }

        static Bitmap Drawing()
        {
            var bitmap = new Bitmap(5, 3);
            for (var x = 0; x < 5; x++)
                for (var y = 0; y < 3; y++)
                    bitmap.SetPixel(x, y, Color.FromArgb(255, x * 60, y * 120, 90));
            return bitmap;
        }

        // Type 6 is a PNG; type 2 a bitmap without its 14-byte file header.
        static byte[] Preview(byte type, Bitmap drawing)
        {
            var stream = new MemoryStream();
            drawing.Save(stream, type == 6 ? ImageFormat.Png : ImageFormat.Bmp);
            return stream.ToArray().Skip(type == 6 ? 0 : 14).ToArray();
        }

        [Theory]
        [InlineData(6)]
        [InlineData(2)]
        public void WritesThePreviewAsBmp(byte type)
        {
            var drawing = Drawing();
            var dwg = WriteDwg(type, Preview(type, drawing));
            var bmp = Path.ChangeExtension(dwg, ".bmp");
            // The placeholder text proves that the BMP gets replaced.
            File.WriteAllText(bmp, "old");

            Run(dwg, bmp, "Autodesk");

            using (var thumbnail = new Bitmap(bmp))
            {
                Assert.Equal(ImageFormat.Bmp.Guid, thumbnail.RawFormat.Guid);
                Assert.Equal(drawing.Size, thumbnail.Size);
                for (var x = 0; x < 5; x++)
                    for (var y = 0; y < 3; y++)
                        Assert.Equal(drawing.GetPixel(x, y), thumbnail.GetPixel(x, y));
            }
        }

        [Fact]
        public void RefusedCallsLeaveTheOldBmp()
        {
            var dwg = WriteDwg(6, Preview(6, Drawing()));
            var bmp = Path.ChangeExtension(dwg, ".bmp");
            File.WriteAllText(bmp, "old");

            // Three runs are refused: one with different casing of the third argument, one without
            // it, and one with a DWG path that does not exist.
            Run(dwg, bmp, "autodesk");
            Run(dwg, bmp);
            Run(dwg + ".missing", bmp, "Autodesk");

            Assert.Equal("old", File.ReadAllText(bmp));
        }
    }
}
