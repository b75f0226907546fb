/*
 * Tests the image service through one Site helper: a SOAP TestFunc call must add a timestamped
 * line to the day's log, and uploads named by underscore-separated segments must save the bytes
 * and insert a row per image. Each test takes a fresh awb so files and rows from other runs don't
 * collide.
 */
namespace ImageWebApp.Tests
{
    using System;
    using System.Data;
    using System.Drawing.Imaging;
    using System.IO;
    using Xunit;

    public class UploadServiceTests
    {
        readonly Site site = new Site();

        [Fact]
        public void TestFuncWritesTheServiceLog()
        {
            var word = "hello " + Site.NewAwb();

            Assert.Equal("OK", site.Soap("TestFunc", $"<str>{word}</str>"));

            var log = File.ReadAllText(Path.Combine(Site.ImageRoot, "LOG", $"WS_{DateTime.Now:yyyyMMdd}.log"));
            // Braces are doubled because the pattern is interpolated, and the line must end in
            // CRLF right after the word.
            Assert.Matches($@"\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d {word}\r\n", log);
        }

        [Fact]
        public void UploadSmallFileSavesTheImageAndItsRow()
        {
            var awb = Site.NewAwb();
            var jpeg = Site.Scan(ImageFormat.Jpeg);

            // The first three segments become folders, so 0 and B yield
            // SZX\SZX01\B001\{awb}_B.jpg.
            Assert.Equal("OK", site.Upload(jpeg, $"SZX_SZX01_B001_0_B_{awb}.jpg"));

            Assert.Equal(jpeg, File.ReadAllBytes(Path.Combine(Site.ImageRoot, "SZX", "SZX01", "B001", $"{awb}_B.jpg")));
            var row = Site.Rows(awb).Rows[0];
            Assert.Equal("发件联", row["ImageType"]);
            Assert.Equal("SZX01", row["ScanStation"]);
            Assert.Equal("B001", row["BatchNo"]);
            Assert.Equal($"SZX\\SZX01\\B001\\{awb}_B.jpg", row["FileName"]);
            // The upload time must fall in the last minute, allowing one second of clock skew.
            Assert.InRange((DateTime)row["UploadDtm"], DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));
        }

        [Fact]
        public void UploadNamesTypesAndRejectsBadNames()
        {
            var awb = Site.NewAwb();
            var jpeg = Site.Scan(ImageFormat.Jpeg);

            // A nonzero fourth segment is appended after the letter, so 2 and O give
            // {awb}_O_2.jpg; later checks assume rows return in upload order.
            Assert.Equal("OK", site.Upload(jpeg, $"SZX_SZX01_B001_2_O_{awb}.jpg"));
            Assert.Equal("OK", site.Upload(jpeg, $"SZX_SZX01_B001_0_2_{awb}.jpg"));
            var rows = Site.Rows(awb);
            Assert.Equal($"SZX\\SZX01\\B001\\{awb}_O_2.jpg", rows.Rows[0]["FileName"]);
            Assert.Equal("其它", rows.Rows[0]["ImageType"]);
            Assert.Equal("签收联", rows.Rows[1]["ImageType"]);

            Assert.StartsWith("SERVER ERROR[", site.Upload(jpeg, $"SZX_B_{awb}.jpg"));

            // Dot-dot segments must be refused before writing, leaving no file above the image
            // root and no third row.
            var climbing = site.Upload(jpeg, $".._.._.._0_B_{awb}.jpg");
            Assert.StartsWith("SERVER ERROR[", climbing);
            Assert.Contains("Invalid file name.", climbing);
            Assert.False(File.Exists(Path.GetFullPath(Path.Combine(Site.ImageRoot, "..", "..", "..", $"{awb}_B.jpg"))));
            Assert.Equal(2, Site.Rows(awb).Rows.Count);
        }
    }
}
