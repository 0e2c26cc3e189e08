/*
 * Checks that Thumbs.Map turns each readable picture into a JPEG data URI of a 132×132 thumbnail,
 * keyed by its path, and leaves out files that cannot be read rather than failing. A 400×200 PNG
 * comes back square, and a .jpg holding plain text is left out, so the map has one entry.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace Zenvetor.Tests
{
    public class ThumbTests
    {
        [Fact]
        public void MapGivesASquareJpegForAPictureAndLeavesOutAnUnreadableFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zenvetor-thumbs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string pic = Path.Combine(dir, "wide.png"), junk = Path.Combine(dir, "junk.jpg");
            using (var bmp = new Bitmap(400, 200))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
                bmp.Save(pic, System.Drawing.Imaging.ImageFormat.Png);
            }
            File.WriteAllText(junk, "not a picture");

            var map = Thumbs.Map(new[] { pic, junk });

            Assert.Single(map);
            const string prefix = "data:image/jpeg;base64,";
            Assert.StartsWith(prefix, map[pic]);
            // Strips the data-URI prefix, decodes the base64 and reopens the image to check its
            // real format by GUID rather than by name.
            using (var ms = new MemoryStream(Convert.FromBase64String(map[pic].Substring(prefix.Length))))
            using (var thumb = Image.FromStream(ms))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, thumb.RawFormat.Guid);
                Assert.Equal(new Size(132, 132), thumb.Size);
            }
        }
    }
}
