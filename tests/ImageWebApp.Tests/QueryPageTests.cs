namespace ImageWebApp.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>Sixteen images at a station of their own, one more than a page of recordsPerPage (15).</summary>
    public class SixteenUploads
    {
        /// <summary>
        /// A station of its own keeps other tests' uploads out of the station queries, so the count
        /// stays at exactly 16.
        /// </summary>
        public readonly string Station = "P" + Site.NewAwb();
        public readonly List<string> Awbs = new List<string>();

        public SixteenUploads()
        {
            var site = new Site();
            var jpeg = Site.Scan(ImageFormat.Jpeg);
            // 16 is one page of 15 plus one, giving pages of 15 and 1; uploads go in list order,
            // so newest-first display is Awbs reversed.
            for (int i = 0; i < 16; i++)
            {
                Awbs.Add(Site.NewAwb());
                Assert.Equal("OK", site.Upload(jpeg, $"SZX_{Station}_B001_0_B_{Awbs[i]}.jpg"));
            }
        }
    }

    public class QueryPageTests : IClassFixture<SixteenUploads>
    {
        const string Content = "ctl00$ContentPlaceHolder1$";
        readonly Site site = new Site();
        readonly SixteenUploads sixteen;

        public QueryPageTests(SixteenUploads sixteen)
        {
            this.sixteen = sixteen;
        }

        /// <summary>
        /// Each query opens the page fresh, so the posted form holds only that page's fields plus
        /// these; empty strings leave a filter blank.
        /// </summary>
        void Query(string page, string awb = "", string type = "ALL", string station = "", string begin = "", string end = "")
        {
            site.Open(page);
            site.PostBack(new Dictionary<string, string>
            {
                ["ctl00$txtAwb"] = awb, ["ctl00$ddlType"] = type, ["ctl00$txtOrg"] = station,
                ["ctl00$mcldBegin"] = begin, ["ctl00$mcldEnd"] = end, ["ctl00$btnQuery"] = "查询",
            });
        }

        /// <summary>
        /// Captures the waybill from each image link in page order; only links under SZX and batch
        /// B001 count.
        /// </summary>
        List<string> Images() => Regex.Matches(site.Page, "ImageHandler.ashx\\?fn=SZX/[^/]+/B001/(\\d+)_").Cast<Match>().Select(m => m.Groups[1].Value).ToList();

        string Label(string id) => site.Text("ctl00_ContentPlaceHolder1_" + id);

        [Fact]
        public void QueryByWaybillTypeStationAndTimeFindsTheirImages()
        {
            var awb = Site.NewAwb();
            var station = "Q" + awb;
            var jpeg = Site.Scan(ImageFormat.Jpeg);
            Assert.Equal("OK", site.Upload(jpeg, $"SZX_{station}_B001_0_B_{awb}.jpg"));
            Assert.Equal("OK", site.Upload(jpeg, $"SZX_{station}_B001_0_Y_{awb}.jpg"));

            // Both uploads share the waybill and differ only in the letter before it, so the type
            // filter must keep just the _Y image.
            Query("Default.aspx", awb: awb, type: "签收联");
            Assert.Contains($"ImageHandler.ashx?fn=SZX/{station}/B001/{awb}_Y.jpg", site.Page);
            Assert.Equal(new[] { awb }, Images());
            Assert.Equal("1", Label("lblTotalRecord"));
            Assert.Equal("1", Label("lblTotal"));
            Assert.DoesNotContain("ctl00_lblMsg", site.Page);

            // A lower-cased station still finds both images, so the station match ignores case.
            Query("Default.aspx", station: station.ToLower());
            Assert.Equal(new[] { awb, awb }, Images());

            Query("Default.aspx", station: station, begin: DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"), end: DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Equal(2, Images().Count);

            // An end date a day back leaves out uploads made just now, and the page shows its
            // no-records message.
            Query("Default.aspx", station: station, end: DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
            Assert.Empty(Images());
            Assert.Equal("没有找到符合条件的记录。", site.Text("ctl00_lblMsg"));
        }

        [Fact]
        public void BadDatesAlertAndQueryNothing()
        {
            // Begin after end is rejected before any query runs, so no images and no no-records
            // message appear.
            Query("Default.aspx", station: sixteen.Station, begin: "2026-12-14", end: "2026-12-13");
            Assert.Equal("输入的起始上传时间不能大于截止时间！", site.Alert);
            Assert.Empty(Images());

            Query("Default.aspx", station: sixteen.Station, begin: "2026-13-40");
            Assert.Equal("输入的起始上传时间格式不正确！", site.Alert);
            Query("Default.aspx", station: sixteen.Station, end: "2026-13-40");
            Assert.Equal("输入的截止上传时间格式不正确！", site.Alert);
            Assert.Empty(Images());
            Assert.DoesNotContain("ctl00_lblMsg", site.Page);
        }

        [Fact]
        public void PagingShowsEachPageNewestFirst()
        {
            // The newest upload is listed first, so page order is upload order reversed.
            var newest = Enumerable.Reverse(sixteen.Awbs).ToList();
            Query("Default.aspx", station: sixteen.Station);
            Assert.Equal(newest.Take(15), Images());
            Assert.Equal("16", Label("lblTotalRecord"));
            Assert.Equal("2", Label("lblTotal"));
            Assert.Contains("style.display='block'", site.Page);

            // An empty change set posts the form as shown; only the event target picks the action.
            site.PostBack(new Dictionary<string, string>(), Content + "lbtnNext");
            Assert.Equal(newest.Skip(15), Images());

            site.PostBack(new Dictionary<string, string>(), Content + "lbtnPrev");
            Assert.Equal(newest.Take(15), Images());

            site.PostBack(new Dictionary<string, string> { [Content + "txtCurrent"] = "2" }, Content + "lbtnGo");
            Assert.Equal(newest.Skip(15), Images());
        }

        [Fact]
        public void GoToABadPageNumberAlertsAndStays()
        {
            Query("Default.aspx", station: sixteen.Station);
            var firstPage = Images();

            site.PostBack(new Dictionary<string, string> { [Content + "txtCurrent"] = "abc" }, Content + "lbtnGo");
            Assert.Equal("输入的页值必须是数字！", site.Alert);
            Assert.Equal(firstPage, Images());

            site.PostBack(new Dictionary<string, string> { [Content + "txtCurrent"] = "3" }, Content + "lbtnGo");
            // The upper bound 2 is the page count for 16 records at 15 per page.
            Assert.Equal("输入的页值必须介于1和2之间！！", site.Alert);
            Assert.Equal(firstPage, Images());
        }

        [Fact]
        public void ListPageShowsTheSameQueryAndPaging()
        {
            Query("Default2.aspx", station: sixteen.Station);
            // A list row reads waybill | type | station | time; the station in the pattern limits
            // matches to this fixture's rows.
            var rows = Regex.Matches(site.Page, $"(\\d+) \\| 发件联 \\| {sixteen.Station} \\| \\d{{4}}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(Enumerable.Reverse(sixteen.Awbs).Take(15), rows);
            Assert.Equal("2", Label("lblTotal"));

            site.PostBack(new Dictionary<string, string>(), Content + "lbtnNext");
            Assert.Contains($"{sixteen.Awbs[0]} | 发件联 | {sixteen.Station}", site.Page);
            Assert.Contains($"ImageHandler.ashx?fn=SZX/{sixteen.Station}/B001/{sixteen.Awbs[0]}_B.jpg", site.Page);
            // Awbs[1] belongs on page one, so it must not show on page two.
            Assert.DoesNotContain($"{sixteen.Awbs[1]} | ", site.Page);
        }

        [Fact]
        public void ImageHandlerServesImagesInsideTheRootOnly()
        {
            var awb = Site.NewAwb();
            Assert.Equal("OK", site.Upload(Site.Scan(ImageFormat.Jpeg), $"SZX_H01_B001_0_B_{awb}.jpg"));
            Assert.Equal("OK", site.Upload(Site.Scan(ImageFormat.Tiff), $"SZX_H01_B001_0_Y_{awb}.tif"));

            var jpeg = site.Get($"ImageHandler.ashx?fn=SZX/H01/B001/{awb}_B.jpg");
            Assert.Equal("image/Jpeg", jpeg.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Content.ReadAsByteArrayAsync().Result.Take(2));

            // A TIFF upload is served with a PNG content type and a body to match, so the handler
            // converts it.
            var png = site.Get($"ImageHandler.ashx?fn=SZX/H01/B001/{awb}_Y.tif");
            Assert.Equal("image/Png", png.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Content.ReadAsByteArrayAsync().Result.Take(4));

            // A path leaving the image root and a file never uploaded both give an empty body.
            Assert.Empty(site.Get("ImageHandler.ashx?fn=../Web.config").Content.ReadAsByteArrayAsync().Result);
            Assert.Empty(site.Get($"ImageHandler.ashx?fn=SZX/H01/B001/{awb}_O.jpg").Content.ReadAsByteArrayAsync().Result);
        }

        [Fact]
        public void DateBoxesOpenTheCalendar()
        {
            site.Open("Default.aspx");
            foreach (var box in new[] { "ctl00$mcldBegin", "ctl00$mcldEnd" })
            {
                Assert.Matches($"<input type=\"text\" value=\"[^\"]*\" name=\"{Regex.Escape(box)}\"[^>]*/><span><input type=\"button\" id=\"Button{Regex.Escape(box)}\" value=\"...\" onclick=\"[^\"]*ifrm.src = '/Common/calendar.htm\\?{Regex.Escape(box)}'", site.Page);
            }
            // The calendar finds its target box by name, the same name each button passes in the
            // query string.
            Assert.Contains("getElementsByName(boxName)", site.Get("../Common/calendar.htm").Content.ReadAsStringAsync().Result);
        }
    }
}
