/*
 * Looks up the scanned images for one waybill number and lists them in ListResult. Each item
 * points at GetImage.aspx with either the image URL or, when the file is missing under ImgRoot, an
 * err argument. After a search, the parent frame idRight is sent to the first item. The download
 * button maps the selected item's URL back to a disk path, checks that the path lies inside
 * ImgRoot, and streams that file as an attachment.
 */
namespace ImageWebApp
{
    using System;
    using System.Data;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Data.SqlClient;
    using System.Configuration;

    /// <summary>
    /// 运单图片搜索类
    /// </summary>
    public partial class SearchPage : System.Web.UI.Page
    {
        /// <summary>
        /// Reused across calls and cleared before each fill.
        /// </summary>
        public System.Data.DataSet oDs = new System.Data.DataSet();
        public System.Data.SqlClient.SqlConnection oConn;
        public System.Data.SqlClient.SqlDataAdapter oAdp;
        public string DBConnectionString = System.Configuration.ConfigurationManager.AppSettings["dbConnectionString"];
        public string UrlRoot = "../Images";
        /// <summary>
        /// Resolved to an absolute path when the page is constructed. The ImageRoot setting must be
        /// present, since GetFullPath throws on null.
        /// </summary>
        public string ImgRoot = System.IO.Path.GetFullPath(System.Configuration.ConfigurationManager.AppSettings["ImageRoot"]);

        /// <summary>
        /// 初始化时的事件句柄
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Attached once, because attributes persist in view state across postbacks.
            if (!IsPostBack)
            {
                //设置列表的单选界面的事件句柄
                ListResult.Attributes.Add("onchange", "ListResult_onchange()");
            }
        }

        /// <summary>
        /// 搜索按钮触发事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void ButtonSearch_Click(object sender, System.EventArgs e)
        {
            //reset all.
            myReset();
            //判断查询的运单号类型
            string strHawb = TextBoxHawb.Text.Trim();

            // Blank or whitespace-only input gets a prompt instead of a query.
            if (strHawb.Length > 0)
            {

                LabelInfo.Text = "查询结果";
                //运单查询
                mySearchImage(strHawb);

                // mySearchImage selects index 0 whenever it adds items, so SelectedItem is set
                // here.
                if (ListResult.Items.Count > 0)
                {
                    Response.Write("<script language=javascript>");
                    Response.Write("window.parent.idRight.location='" + ListResult.SelectedItem.Value + "'");
                    Response.Write("</script>");
                }
            }
            else
            {
                LabelInfo.Text = "请先输入运单号！";
            }

        }

        private void myReset()
        {
            ListResult.Items.Clear();

        }

        private string myGetUrl(string strFileName)
        {
            return UrlRoot + "/" + strFileName.Replace('\\', '/');

        }

        private string myGetFullFilePath(string strURLFile)
        {
            string strUrl = strURLFile;
            // Reverses myGetUrl: "GetImage.aspx?img=../Images/dir/a.tif" becomes ImgRoot joined to
            // dir and a.tif with the platform separator.
            strUrl = strUrl.Replace(UrlRoot, ImgRoot);
            strUrl = strUrl.Replace('/', System.IO.Path.DirectorySeparatorChar);
            strUrl = strUrl.Replace("GetImage.aspx?img=", "");
            return strUrl;

        }

        private bool myIsInImageRoot(string strFullPath)
        {
            // An empty root falls back to the current directory.
            string strRoot = System.IO.Path.GetFullPath(string.IsNullOrEmpty(ImgRoot) ? "." : ImgRoot);
            // The trailing separator stops a sibling such as "C:\img2\a.tif" from matching the
            // root "C:\img".
            if (!strRoot.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                strRoot += System.IO.Path.DirectorySeparatorChar;
            }
            // Normalizing the path resolves ".." segments before the case-insensitive prefix test,
            // so a path that climbs out of the root fails.
            return System.IO.Path.GetFullPath(strFullPath).StartsWith(strRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 搜索图片地址
        /// </summary>
        /// <param name="strTrackNo">运单号</param>
        private void mySearchImage(string strTrackNo)
        {
            try
            {
                if (oConn == null)
                {
                    oConn = new SqlConnection(DBConnectionString);
                }

                if (oConn.State == System.Data.ConnectionState.Closed)
                {
                    oConn.Open();
                }

                // A single exact-match lookup on Awb through a parameter.
                oAdp = new SqlDataAdapter("Select Awb,ImageType,FileName from ScanImage where Awb=@Awb", oConn);
                oAdp.SelectCommand.Parameters.Add("@Awb", SqlDbType.VarChar).Value = strTrackNo;
                oDs.Clear();
                oAdp.Fill(oDs);
                foreach (System.Data.DataRow dr in oDs.Tables[0].Rows)
                {
                    string strResultFile = dr["FileName"].ToString();

                    System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem();

                    // Items are numbered from 1 in result order, for example "2 - " followed by
                    // the image type.
                    int iTotal = ListResult.Items.Count + 1;
                    item.Text = iTotal.ToString() + " - " + dr["ImageType"].ToString();

                    // The path is built with a backslash and the stored name as it is. A missing
                    // file gets an err link carrying that stored name instead of an image URL.
                    if (System.IO.File.Exists(ImgRoot + "\\" + strResultFile))
                    {
                        item.Value = "GetImage.aspx?img=" + myGetUrl(strResultFile);
                    }
                    else
                    {
                        item.Value = "GetImage.aspx?err=" + strResultFile;
                    }

                    ListResult.Items.Add(item);
                }

                if (ListResult.Items.Count > 0)
                {
                    //如果列表中有数据，则默认选中第一个
                    ListResult.SelectedIndex = 0;
                }
            }
            catch (System.Exception exc)
            {

                // The error is shown with the method name as a prefix, and finally still closes
                // the connection.
                LabelInfo.Text = "[mySearchImage]" + exc.Message;
                return;
            }
            finally
            {
                if (oConn != null && oConn.State != System.Data.ConnectionState.Closed)
                {
                    oConn.Close();
                }
            }

        }

        protected void BtnDownload_Click(object sender, System.EventArgs e)
        {

            // With no results there is nothing to download.
            if (ListResult.Items.Count <= 0)
            {
                return;
            }

            string strURL = ListResult.SelectedItem.Value;

            try
            {
                string strFullPath = myGetFullFilePath(strURL);
                // A path that resolves outside the image root ends the request here with no file
                // output.
                if (!myIsInImageRoot(strFullPath))
                {
                    return;
                }

                System.IO.FileInfo fileInfo = new System.IO.FileInfo(strFullPath);
                Response.Clear();
                // Only the file name, without directories, is offered to the browser.
                Response.AddHeader("Content-Disposition", "attachment; filename=" + fileInfo.Name);
                Response.AddHeader("Content-Length", fileInfo.Length.ToString());
                Response.ContentType = "application/octet-stream";
                Response.WriteFile(strFullPath);
                // Ends the response so no page markup is added after the file bytes.
                Response.End();
            }
            catch (Exception ex)
            {
                LabelInfo.Text = ex.Message;
            }
        }

    }
}
