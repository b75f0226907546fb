namespace ImageWebApp.Tests
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using Xunit;

    /// <summary>A waybill with a .jpg (发件联) and a .tif (签收联), and another with an 其它 image.</summary>
    public class TwoWaybills
    {
        public readonly string Awb = Site.NewAwb(), Other = Site.NewAwb();
        public readonly byte[] Jpeg = Site.Scan(ImageFormat.Jpeg), Tiff = Site.Scan(ImageFormat.Tiff);

        public TwoWaybills()
        {
            var site = new Site();
            Assert.Equal("OK", site.Upload(Jpeg, $"SZX_SZX02_B002_0_B_{Awb}.jpg"));
            Assert.Equal("OK", site.Upload(Tiff, $"SZX_SZX02_B002_0_Y_{Awb}.tif"));
            Assert.Equal("OK", site.Upload(Jpeg, $"SZX_SZX02_B002_1_O_{Other}.jpg"));
        }

        public string Url(string awb, string suffix) => $"../Images/SZX/SZX02/B002/{awb}_{suffix}";
    }

    public class ImagePageTests : IClassFixture<TwoWaybills>
    {
        readonly Site site = new Site();
        readonly TwoWaybills w;

        public ImagePageTests(TwoWaybills w)
        {
            this.w = w;
        }

        static Bitmap Png(HttpResponseMessage response)
        {
            Assert.Equal("image/Png", response.Content.Headers.ContentType.MediaType);
            return new Bitmap(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result));
        }

        static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void GetImageShowsTheWaybillsImage()
        {
            using (var png = Png(site.Get($"GetImage.aspx?awb={w.Awb}&type=1")))
            {
                Assert.Equal(new Size(640, 480), png.Size);
            }

            Assert.Contains($"window.parent.idRight.location='{w.Url(w.Awb, "B.jpg")}'", Text(site.Get($"GetImage.aspx?awb={w.Awb}&type=0")));
            Assert.Equal(w.Jpeg, site.Get(w.Url(w.Awb, "B.jpg")).Content.ReadAsByteArrayAsync().Result);
            Assert.Contains("window.parent.idRight.location='a\\u0027b.jpg'", Text(site.Get("GetImage.aspx?img=a'b.jpg")));
        }

        [Fact]
        public void GetImageAnswersErrorsInText()
        {
            Assert.StartsWith("图片不存在 - x", Text(site.Get("GetImage.aspx?err=x")));
            Assert.StartsWith("图片不存在 - a&amp;b", Text(site.Get("GetImage.aspx?err=a%26b")));
            Assert.StartsWith("查无记录", Text(site.Get($"GetImage.aspx?awb={Site.NewAwb()}&type=0")));
            Assert.StartsWith("查无记录", Text(site.Get($"GetImage.aspx?awb={w.Other}&type=1")));
        }

        [Fact]
        public void SignaturePageCutsTheConfiguredRegion()
        {
            using (var png = Png(site.Get($"WebForm1.aspx?awb={w.Awb}&type=1")))
            {
                Assert.Equal(new Size(300, 150), png.Size);
                Assert.Equal(Color.Red.ToArgb(), png.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), png.GetPixel(200, 100).ToArgb());
            }

            Assert.StartsWith("查无签收图片.", Text(site.Get($"WebForm1.aspx?awb={Site.NewAwb()}&type=1")));
        }

        [Fact]
        public void SearchPageListsAWaybillsImagesAndShowsTheFirst()
        {
            site.Open("SearchPage.aspx");
            var search = new Dictionary<string, string> { ["TextBoxHawb"] = w.Awb, ["ButtonSearch"] = "搜索" };
            site.PostBack(search);

            var first = "GetImage.aspx?img=" + w.Url(w.Awb, "B.jpg");
            var second = "GetImage.aspx?img=" + w.Url(w.Awb, "Y.tif");
            Assert.Equal(new[] { (first, "1 - 发件联"), (second, "2 - 签收联") }, site.Options("ListResult"));
            Assert.Contains($"window.parent.idRight.location='{first}'", site.Page);
            Assert.Contains("window.parent.idRight.location = list.options[list.selectedIndex].value", site.Page);
            using (var png = Png(site.Get(second)))
            {
                Assert.Equal(new Size(640, 480), png.Size);
            }

            var sessions = Site.Sessions();
            site.PostBack(search);
            site.PostBack(search);
            Assert.Equal(sessions, Site.Sessions());

            site.PostBack(new Dictionary<string, string> { ["TextBoxHawb"] = " ", ["ButtonSearch"] = "搜索" });
            Assert.Equal("请先输入运单号！", site.Text("LabelInfo"));
            Assert.Empty(site.Options("ListResult"));
        }

        [Fact]
        public void DownloadSendsTheChosenImage()
        {
            site.Open("SearchPage.aspx");
            site.PostBack(new Dictionary<string, string> { ["TextBoxHawb"] = w.Awb, ["ButtonSearch"] = "搜索" });

            var response = site.Submit(new Dictionary<string, string> { ["ListResult"] = site.Options("ListResult")[1].Value, ["BtnDownload"] = "下载" });

            Assert.Equal($"attachment; filename={w.Awb}_Y.tif", string.Join("", response.Content.Headers.GetValues("Content-Disposition")));
            Assert.Equal(w.Tiff, response.Content.ReadAsByteArrayAsync().Result);
        }

        [Fact]
        public void SearchListSplitsFoundAndNotFoundWaybills()
        {
            var unknown = Site.NewAwb();
            site.Open("SearchList.aspx");
            var search = new Dictionary<string, string> { ["TextBoxHawb"] = $"{w.Awb}\r\n{w.Other}\r\n{unknown}", ["ButtonSearch"] = "搜索" };
            site.PostBack(search);

            Assert.Equal(new[] { $"{w.Awb} 发件联", $"{w.Awb} 签收联", $"{w.Other} 其它" }, site.Options("ListBoxSuccess").Select(o => o.Text).OrderBy(t => t));
            Assert.Equal("成功\r\n3", site.Text("LabelSuccess"));
            Assert.Equal("失败\r\n1", site.Text("LabelFailure"));
            Assert.Equal(unknown, site.Text("TextboxFailure").Trim());
            Assert.Contains("window.parent.idRight.location='GetImage.aspx?img=../Images/SZX/SZX02/B002/", site.Page);

            var sessions = Site.Sessions();
            site.PostBack(search);
            site.PostBack(search);
            Assert.Equal(sessions, Site.Sessions());

            search["CheckBoxYellow"] = null;
            site.PostBack(search);
            Assert.Equal(new[] { $"{w.Awb} 发件联", $"{w.Other} 其它" }, site.Options("ListBoxSuccess").Select(o => o.Text).OrderBy(t => t));
            Assert.Equal("成功\r\n2", site.Text("LabelSuccess"));
        }
    }
}
