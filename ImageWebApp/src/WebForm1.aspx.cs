/*
 * Looks up a scanned image for a tracking number with the same query and first-existing-file rule
 * as GetImage, but always returns a cropped region of it as PNG. Page_Load runs mySearchImage,
 * which fills the shared DataSet through the connection and adapter fields. ShowPartialImage maps
 * the resulting URL back to a file and asks ImageHelper.CaptureImage for a window of the
 * configured width and height at offset x,y, clamped to the picture. Errors are logged to a daily
 * file under ImgRoot and shown as a short message.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Configuration;

namespace ImageWebApp
{
    public partial class GetImage2 : System.Web.UI.Page
    {
        public DataSet oDs = new DataSet();
        public SqlConnection oConn;
        public SqlDataAdapter oAdp;

        public string DBConnectionString = ConfigurationManager.AppSettings["dbConnectionString"];
        public string UrlRoot = "../Images";
        public string ConvertTiff = ConfigurationManager.AppSettings["convertTiff"];
        public string ImgRoot = Path.GetFullPath(ConfigurationManager.AppSettings["ImageRoot"]);

        /// <summary>
        /// The four crop settings are parsed with int.Parse when the page object is created, so a
        /// missing or non-numeric value throws before Page_Load runs.
        /// </summary>
        private int imgwidth = int.Parse(ConfigurationManager.AppSettings["width"]);
        private int imgheight = int.Parse(ConfigurationManager.AppSettings["height"]);
        private int imgx = int.Parse(ConfigurationManager.AppSettings["x"]);
        private int imgy = int.Parse(ConfigurationManager.AppSettings["y"]);

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // Only the "awb" plus non-empty "type" mode exists here, and any other request
                // renders the page markup.
                if (!string.IsNullOrEmpty(Request["awb"]) && !string.IsNullOrEmpty(Request["type"]))
                {
                    var imgUrl = mySearchImage(Request["awb"], Request["type"]);
                    ShowPartialImage(imgUrl);
                    return;
                }
            }
        }

        private void ShowPartialImage(string imgUrl)
        {
            if (string.IsNullOrEmpty(imgUrl))
            {
                Response.Write("查无签收图片.");
                return;
            }

            try
            {
                // Server.MapPath turns the "../Images/..." URL back into a file path. The cropped
                // image returned by CaptureImage is disposed by this using block after encoding.
                using (Image img = ImageHelper.CaptureImage(Server.MapPath(imgUrl), imgwidth, imgheight, imgx, imgy))
                {
                    using (var ms = new MemoryStream())
                    {
                        img.Save(ms, ImageFormat.Png);

                        Response.ClearContent();
                        Response.ContentType = "image/Png";
                        Response.BinaryWrite(ms.ToArray());
                        Response.Flush();
                        // Suppressing content after the flush keeps the page markup out of the PNG
                        // response.
                        Response.SuppressContent = true;
                    }
                }
            }
            catch (Exception ex)
            {
                myWriteToLog("GetImage2.aspx - " + ex.Message);
                Response.Write("出错了...可能是文件不存在.");
            }
        }

        private string mySearchImage(string strTrackNo, string type)
        {
            try
            {
                // "0", "1" and "2" map to stored ImageType values. Any other code removes the type
                // filter from the query.
                switch (type)
                {
                    case "0":
                        type = "发件联";
                        break;

                    case "1":
                        type = "签收联";
                        break;

                    case "2":
                        type = "其它";
                        break;

                    default:
                        type = "";
                        break;
                }

                if (this.oConn == null)
                {
                    this.oConn = new SqlConnection(this.DBConnectionString);
                }
                if (this.oConn.State == ConnectionState.Closed)
                {
                    this.oConn.Open();
                }

                if (type != "")
                {
                    this.oAdp = new SqlDataAdapter("Select Awb,ImageType,FileName from ScanImage where Awb=@awb and ImageType=@type", this.oConn);
                    this.oAdp.SelectCommand.Parameters.AddWithValue("@awb", strTrackNo);
                    this.oAdp.SelectCommand.Parameters.AddWithValue("@type", type);
                }
                else
                {
                    this.oAdp = new SqlDataAdapter("Select Awb,ImageType,FileName from ScanImage where Awb=@awb", this.oConn);
                    this.oAdp.SelectCommand.Parameters.AddWithValue("@awb", strTrackNo);
                }
                oDs.Clear();
                this.oAdp.Fill(oDs);
                // The first row whose file exists under ImgRoot wins. No match or any exception
                // returns "", which is shown as "查无签收图片.".
                foreach (DataRow dr in oDs.Tables[0].Rows)
                {
                    var strFileName = dr["FileName"].ToString();
                    if (File.Exists(this.ImgRoot + "\\" + strFileName))
                    {
                        return myGetUrl(strFileName);
                    }
                }
            }
            catch (Exception EE)
            {
                myWriteToLog(EE.Message);
            }
            finally
            {
                if (this.oConn != null && this.oConn.State != ConnectionState.Closed)
                {
                    this.oConn.Close();
                }
            }
            return "";
        }

        private string myGetUrl(string strFileName)
        {
            // For example, "ST\B1\123_Y.jpg" becomes "../Images/ST/B1/123_Y.jpg".
            return this.UrlRoot + "/" + strFileName.Replace('\\', '/');
        }

        public void myWriteToLog(string strMessage)
        {
            // Uses the same daily ERR_ file pattern in ImgRoot as GetImage, and write failures are
            // swallowed.
            string strFileName = this.ImgRoot + "\\ERR_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            try
            {
                strMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strMessage;
                using (FileStream oFS = new FileStream(strFileName, FileMode.Append))
                {
                    var oBytes = Encoding.Default.GetBytes(strMessage + "\r\n");
                    oFS.Write(oBytes, 0, oBytes.Length);
                    oFS.Close();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Crops pictures for GetImage2. CaptureImage returns a new Image that the caller must dispose.
    /// </summary>
    public class ImageHelper
    {
        /// <summary>  
        /// 截取图片  
        /// </summary>  
        /// <param name="sFromFilePath">图片源地址</param>  
        /// <param name="width">宽度</param>  
        /// <param name="height">高度</param>  
        /// <param name="spaceX">左边偏离位置</param>  
        /// <param name="spaceY">上边偏离位置</param>  
        public static Image CaptureImage(string sFromFilePath, int width, int height, int spaceX, int spaceY)
        {
            Image pFrom = Image.FromFile(sFromFilePath);
            // 计算偏移量  
            int xflag = 0;
            int yflag = 0;
            // x and y are how far the source exceeds the requested size. When it is larger, the
            // offset is the configured space capped by that excess, keeping the window inside the
            // picture. Otherwise the size shrinks to the source and the offset stays 0. Example: a
            // 1000×800 source with a 600×300 window, spaceX 500 and spaceY 100 gives x=400, so
            // xflag=400, and y=500, so yflag=100, cropping from (400,100) to (1000,400).
            int x = pFrom.Width - width;
            int y = pFrom.Height - height;
            if (x > 0)
            {
                xflag = x > spaceX ? spaceX : x;
            }
            else
            {
                width = pFrom.Width;
            }
            if (y > 0)
            {
                yflag = y > spaceY ? spaceY : y;
            }
            else
            {
                height = pFrom.Height;
            }
            // 开始截取  
            Bitmap bitmap = new Bitmap(width, height);
            Graphics g = Graphics.FromImage(bitmap);
            // Copies the source rectangle starting at xflag,yflag onto the new bitmap at 0,0 with
            // the same width and height, so nothing is scaled.
            g.DrawImage(pFrom, new Rectangle(0, 0, width, height), xflag, yflag, width, height, GraphicsUnit.Pixel);

            // The result is copied into a fresh Bitmap before the drawing surface and source are
            // disposed. Disposing pFrom releases the hold Image.FromFile keeps on the file.
            Image backImage = new Bitmap(bitmap);
            //释放资源
            bitmap.Dispose();
            g.Dispose();
            pFrom.Dispose();
            return backImage;
        }
    }
}
