/*
 * Serves a scanned image for a tracking number, either as a PNG stream or as a script that points
 * the parent frame at the image URL. Page_Load picks one of three query modes. For "awb" plus
 * "type", mySearchImage queries ScanImage through the shared connection and adapter fields, keeps
 * the first row whose file exists under ImgRoot, and myGetUrl turns it into a "../Images" URL for
 * ShowPartialImage. Lookup and rendering failures are appended to a daily log file under ImgRoot
 * instead of being thrown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Configuration;
using System.Web;

namespace ImageWebApp
{
    public partial class GetImage : System.Web.UI.Page
    {
        public DataSet oDs = new DataSet();
        public SqlConnection oConn;
        public SqlDataAdapter oAdp;

        public string DBConnectionString = ConfigurationManager.AppSettings["dbConnectionString"];
        public string UrlRoot = "../Images";
        public string ConvertTiff = ConfigurationManager.AppSettings["convertTiff"];
        /// <summary>
        /// ImgRoot is both the base for the file existence check and the folder that holds the
        /// error log.
        /// </summary>
        public string ImgRoot = Path.GetFullPath(ConfigurationManager.AppSettings["ImageRoot"]);

        protected void Page_Load(object sender, EventArgs e)
        {
            // Modes are tried in order: "err" only echoes an HTML-encoded message, "img" shows the
            // given relative URL directly, and "awb" with a non-empty "type" runs the database
            // search. A request with none of these renders the page markup unchanged.
            if (!Page.IsPostBack)
            {
                if (!string.IsNullOrEmpty(Request["err"]))
                {
                    Response.Write("图片不存在 - " + Server.HtmlEncode(Request["err"]));
                    return;
                }
                if (!string.IsNullOrEmpty(Request["img"]))
                {
                    ShowPartialImage(Request["img"]);
                    return;
                }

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
                Response.Write("查无记录");
                return;
            }

            try
            {
                var ext = Path.GetExtension(imgUrl).ToLower();
                // The file is decoded on the server and re-encoded as PNG only when convertTiff is
                // "1" and the extension is ".tif". In every other case the browser loads the URL
                // itself in the parent window's "idRight" frame.
                if (this.ConvertTiff == "1" && ext == ".tif")
                {
                    using (Image img = Image.FromFile(Server.MapPath(imgUrl)))
                    {
                        using (var ms = new MemoryStream())
                        {
                            img.Save(ms, ImageFormat.Png);

                            Response.ClearContent();
                            Response.ContentType = "image/Png";
                            Response.BinaryWrite(ms.ToArray());
                            Response.Flush();
                            // Suppressing content after the flush keeps the page's own markup from
                            // being appended to the image bytes.
                            Response.SuppressContent = true;
                        }
                    }
                }
                else
                {
                    Response.Write("<script language=javascript>");
                    Response.Write("window.parent.idRight.location='" + HttpUtility.JavaScriptStringEncode(imgUrl) + "'");
                    Response.Write("</script>");
                }
            }
            catch (Exception ex)
            {
                myWriteToLog("GetImage.aspx - " + ex.Message);
                Response.Write("出错了...可能是文件不存在.");
            }
        }

        private string mySearchImage(string strTrackNo, string type)
        {
            try
            {
                // Maps "0", "1" and "2" to the ImageType values stored in ScanImage. Any other
                // code becomes "", so the query below drops the type filter and returns every
                // image for the tracking number.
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
                // Rows are checked in returned order, and the first whose file exists wins, so a
                // row pointing at a missing file is skipped. No match or any exception yields "",
                // which ShowPartialImage reports as "查无记录".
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
                // Runs on every path, including the return from inside the loop, so the connection
                // is closed before the next call reopens it.
                if (this.oConn != null && this.oConn.State != ConnectionState.Closed)
                {
                    this.oConn.Close();
                }
            }
            return "";
        }

        private string myGetUrl(string strFileName)
        {
            // Turns the stored relative path into a URL, for example "ST\B1\123_B.jpg" becomes
            // "../Images/ST/B1/123_B.jpg".
            return this.UrlRoot + "/" + strFileName.Replace('\\', '/');
        }

        public void myWriteToLog(string strMessage)
        {
            // One ERR_ file per day, named by the current yyyyMMdd. Any error while writing is
            // swallowed so logging cannot break the page.
            string strFileName = this.ImgRoot + "\\ERR_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            try
            {
                strMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strMessage;
                using (var oFS = new FileStream(strFileName, FileMode.Append))
                {
                    var oBytes = Encoding.Default.GetBytes(strMessage + "\r\n");
                    oFS.Write(oBytes, 0, oBytes.Length);
                    oFS.Close();
                }
            }
            catch { }
        }
    }
}
