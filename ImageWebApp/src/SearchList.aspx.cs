/*
 * Searches several waybill numbers at once, one per line of TextBoxHawb, optionally narrowed to
 * the image types whose check boxes are ticked. mySearch builds an OR of parameterized Awb matches
 * and reads matching rows from ScanImage. It lists each found image in ListBoxSuccess with a
 * GetImage.aspx link and points the parent frame idRight at the first one. Matched waybills are
 * removed from the input text, and whatever remains is reported as failures in TextboxFailure,
 * with counts in LabelSuccess and LabelFailure.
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

    public partial class SearchList : System.Web.UI.Page
    {
		/// <summary>
		/// Reused across searches on this page instance. mySearch clears it before each fill.
		/// </summary>
		public System.Data.DataSet oDs=new System.Data.DataSet();
		public System.Data.SqlClient.SqlConnection oConn;
		public System.Data.SqlClient.SqlDataAdapter oAdp;
        public string DBConnectionString=System.Configuration.ConfigurationManager.AppSettings["dbConnectionString"];
        /// <summary>
        /// Relative URL prefix that myGetUrl adds in front of stored file names, and that
        /// myGetFullFilePath swaps back for ImgRoot.
        /// </summary>
        public string UrlRoot="../Images";
        public string ImgRoot=System.Configuration.ConfigurationManager.AppSettings["ImageRoot"];
        public string m_strTiffFileName="";
        protected void Page_Load(object sender, System.EventArgs e)
        {
          if(!IsPostBack)
            {
                // Wires the list box to a client-side handler. WebControl attributes are kept in
                // view state, so adding the handler on the first request is enough.
                ListBoxSuccess.Attributes.Add("onchange", "ListResult_onchange()");
            
            }
        }

        protected void ButtonSearch_Click(object sender, System.EventArgs e)
        {
            // Clears earlier results first, so the counts and lists reflect only this search.
            myReset();
            mySearch();
        }

        public void myReset()
        {
            ListBoxSuccess.Items.Clear();
            TextboxFailure.Text="";
            LabelFailure.Text="失败\r\n0";
            LabelSuccess.Text="成功\r\n0";
           
        }

        private string myGetUrl(string strFileName)
        {
            // Example: "dir\\a.tif" becomes "../Images/dir/a.tif".
            return UrlRoot + "/"+ strFileName.Replace('\\','/');
        }

        private string myGetFullFilePath(string strURLFile)
        {
            string strUrl=strURLFile;
            // Reverses myGetUrl: "GetImage.aspx?img=../Images/dir/a.tif" ends up as ImgRoot
            // followed by "\\dir\\a.tif".
            strUrl=strUrl.Replace(UrlRoot,ImgRoot);
            strUrl=strUrl.Replace('/','\\');
            strUrl=strUrl.Replace("GetImage.aspx?img=","");
            return strUrl;		
        }

        public void mySearch()
        {
            string strWhere="";
            string strTypeWhere="";

            string strHawb=TextBoxHawb.Text;
            string[] strArry;
            string strSql;
            string strFileName;

            string strType;

            int i;
            string strTitle;
            System.Web.UI.WebControls.ListItem item;
            //生成FileName表达式
            strArry=strHawb.Split(System.Convert.ToChar(13));
            if(strArry==null)
            {
                myReset();
                return;
            }
            // Three lines yield "Awb=@Awb2 or Awb=@Awb1 or Awb=@Awb0". Every piece, even an empty
            // one, gets a placeholder, so empty input still queries Awb=''.
            for(i=0;i<strArry.Length;i++)
            {
                if(i==0)
                {
                    strWhere="Awb=@Awb" + i.ToString();
                }
                else
                {
                    strWhere="Awb=@Awb" + i.ToString() + " or " + strWhere;		
                }
            }
            //生成图片类型的表达式
            if(CheckBoxBlue.Checked)
            {
                strTypeWhere =" ImageType='发件联'";
            }
            if(CheckBoxYellow.Checked)
            {
                if(strTypeWhere.Length>0)
                {
                    strTypeWhere=strTypeWhere + " or ImageType='签收联'";
                }
                else
                {
                    strTypeWhere=" ImageType='签收联'";
                }
            }
            if(CheckBoxOthers.Checked)
            {
                if(strTypeWhere.Length>0)
                {
                    strTypeWhere = strTypeWhere +" or ImageType='其它'";
                }
                else
                {
                    strTypeWhere=" ImageType='其它'";
                }

            }

            if(strTypeWhere.Length>0)
            {
                // The parentheses keep the two OR lists apart, so the type filter applies to every
                // waybill and not just the last one.
                strWhere ="( " + strWhere + " ) "  + "and (" + strTypeWhere + ")";
            }


            try
            {
                if(oConn==null)
                {
                    oConn=new SqlConnection(DBConnectionString);
                }
                if(oConn.State==System.Data.ConnectionState.Closed)
                {
                    oConn.Open();
                }

                strSql="Select Awb,ImageType,FileName from ScanImage where " + strWhere + " order by Awb,ImageType";

                oAdp=new SqlDataAdapter(strSql,oConn);
                for(int k=0;k<strArry.Length;k++)
                {
                    // Parameter names match the @Awb0..@AwbN placeholders built above, index for
                    // index.
                    oAdp.SelectCommand.Parameters.Add("@Awb" + k.ToString(), SqlDbType.VarChar).Value = strArry[k].Trim();
                }
                oDs.Clear();
                oAdp.Fill(oDs);


                i=0;
                foreach(System.Data.DataRow dr in  oDs.Tables[0].Rows)
                {
                    item=new System.Web.UI.WebControls.ListItem();
                    // DataRow gives DBNull rather than null for an empty column. Its ToString is
                    // empty, so the length check skips such rows.
                    if(dr["ImageType"]!=null)
                    {
                        strType=dr["ImageType"].ToString();
                        if(strType.Length>0)
                        {
                            strTitle=dr["Awb"].ToString() ;
                            i++;
                            // Deletes every line of the input that equals this waybill apart from
                            // surrounding spaces or tabs, leaving an empty line. After all rows
                            // are processed, only unmatched waybills remain. Further rows for the
                            // same waybill find nothing left to delete.
                            strHawb=System.Text.RegularExpressions.Regex.Replace(strHawb,"(?m)^[ \\t]*"+System.Text.RegularExpressions.Regex.Escape(strTitle)+"[ \\t]*(?=\\r|$)","");
                            strFileName = strTitle + " " + strType;
                            item.Text=strFileName;
                            item.Value="GetImage.aspx?img=" + myGetUrl(dr["FileName"].ToString());

                            ListBoxSuccess.Items.Add(item);
                        }


                    }


                }
                // i counts listed images, not distinct waybills.
                if(i<=0)
                {

                    // When no image is found, the parent frame is pointed at a default page.
                    myJavaScript("idRight","RightFrame.htm");

                }
                else
                {
                    //默认选中第一个
                    ListBoxSuccess.SelectedIndex=0;
                    myDisplayImage();
                }
                LabelSuccess.Text="成功\r\n" + i.ToString();
                
            
            }
            catch(System.Exception exc)
            {

                // On a database error, the message is shown and the method returns before the
                // failure list is built. finally still closes the connection.
                LabelInfo.Text= exc.Message;
                return;
            }
            finally
            {
                if(oConn!=null && oConn.State!=System.Data.ConnectionState.Closed)
                {
                    oConn.Close();
                }
            }
            strFileName = strHawb;
            strArry=strFileName.Split(System.Convert.ToChar(13));	
            //判断哪些运单号没有找到记录
            i=0;
            // Example: input "A\r\nB\r\nC" with A and C found leaves "\r\nB\r\n". Its only
            // non-empty trimmed piece is "B", so the failure count is 1.
            if((strHawb.Trim()!="")&&(strArry!=null))
            {
                strFileName="";
                for(int j=0;j<strArry.Length;j++)
                {
                    if(strArry[j].Trim().Length>0)
                    {
                        i++;
                        strFileName =  strFileName + strArry[j].Trim() + "\r\n";
                    }
                }
                TextboxFailure.Text=strFileName;
                LabelFailure.Text="失败\r\n" + i.ToString();

            }

        }

        private void myDisplayImage()
        {
            string strURL;
            strURL=ListBoxSuccess.SelectedValue;
            // An empty selection shows Blank.htm instead.
            if(strURL.Length<=0)
            {
                myJavaScript("idRight","Blank.htm");
                return;
            }

            myJavaScript("idRight",strURL);
        }

        private void myJavaScript(string strId,string strMsg)
        {
            Response.Write("<script language=javascript>"); 
            // Writes an inline script straight into the response that sets
            // window.parent.<strId>.location. The page must therefore be loaded inside a frameset
            // that has a frame with that id.
            Response.Write("window.parent." + strId + ".location='" + strMsg + "'"); 
            Response.Write("</script>");
        }

        private string myGetReturnFileName(string[] strFileArray)
        {
            // Builds a name from the current local time to the millisecond in the form
            // yyyyMMddHHmmssfff plus ".tif". The array argument does not affect it.
            return DateTime.Now.ToString("yyyyMMddHHmmssfff")+".tif";

        }

    }
}
