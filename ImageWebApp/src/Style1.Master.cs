/*
 * Master page holding the search form shared by the image pages. btnQuery_Click validates the
 * dates, stores a QueryCdtEntity in Session, runs page 1 through BllQuery and binds the content
 * page's imagesList, which it finds by id in ContentPlaceHolder1. MyPagingControl then sets that
 * page's pager labels and buttons. The content pages' own MyPaging reads the same Session
 * condition for later pages, so a query must first run here.
 */
namespace ImageWebApp
{
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public partial class Style1 : System.Web.UI.MasterPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                ddlType.Items.Clear();

                // Each entry is "text|value". An entry without '|' makes items[1] throw.
                List<string> imageTypes = BllHelpers.GetImageTypes();
                foreach (string imageType in imageTypes)
                {
                    string[] items = imageType.Split('|');
                    ListItem item = new ListItem(items[0], items[1]);
                    ddlType.Items.Add(item);
                }

                // The default range runs from today at 00:00:00 to the current time.
                mcldBegin.Text = string.Format("{0} 00:00:00", DateTime.Now.ToString("yyyy-MM-dd"));
                mcldEnd.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                txtAwb.Focus();
            }
        }

        protected void btnQuery_Click(object sender, EventArgs e)
        {
            DateTime beginDate = DateTime.MinValue;
            DateTime endDate = DateTime.MinValue;
            string beginDateStr = mcldBegin.Text.Trim();
            string endDateStr = mcldEnd.Text.Trim();
            string awb = txtAwb.Text.Trim();
            // Organization codes are sent upper-cased.
            string queryOrg = txtOrg.Text.Trim().ToUpper();
            string dtmBegin = "";
            string dtmEnd = "";
            string awbType = ddlType.SelectedValue;

            if (!string.IsNullOrEmpty(beginDateStr))
            {
                if (!DateTime.TryParse(beginDateStr, out beginDate))
                {
                    ShowAlertBox("输入的起始上传时间格式不正确！");
                    return;
                }

                // Reformatting gives both bounds one fixed text layout, whatever the user typed.
                dtmBegin = beginDate.ToString("yyyy-MM-dd HH:mm:ss");
            }

            if (!string.IsNullOrEmpty(endDateStr))
            {
                if (!DateTime.TryParse(endDateStr, out endDate))
                {
                    ShowAlertBox("输入的截止上传时间格式不正确！");
                    return;
                }

                dtmEnd = endDate.ToString("yyyy-MM-dd HH:mm:ss");
            }

            // Comparison happens after reformatting, so fractions of a second drop out: 10:00:00.5
            // to 10:00:00.2 both become 10:00:00 and pass. If either bound is empty, this check is
            // skipped.
            if (!string.IsNullOrEmpty(dtmBegin) && !string.IsNullOrEmpty(dtmEnd)
                && DateTime.Parse(dtmBegin) > DateTime.Parse(dtmEnd))
            {
                ShowAlertBox("输入的起始上传时间不能大于截止时间！");
                return;
            }

            QueryCdtEntity queryCdt = new QueryCdtEntity();
            queryCdt.Awb = awb;
            queryCdt.BeginDate = dtmBegin;
            queryCdt.EndDate = dtmEnd;
            queryCdt.QueryOrg = queryOrg;
            queryCdt.AwbType = awbType;

            // Stored before querying, so the content page's paging can rerun the condition even if
            // this first query fails.
            Session[BllHelpers.SK_QUERY_CONDITION] = queryCdt;

            try
            {
                DataSet dsImage = null;
                // Overwritten through ref by QueryData.
                int totalRecords = 1;

                DataList imagesList = ContentPlaceHolder1.FindControl("imagesList") as DataList;

                // A content page without imagesList skips the query, and lblMsg then shows as if
                // there were no rows.
                if (imagesList != null)
                {
                    dsImage = bllQuery.QueryData(queryCdt, 1, ref totalRecords);

                    imagesList.DataSource = dsImage.Tables[0].DefaultView;
                    imagesList.DataBind();

                    MyPagingControl(totalRecords);
                }

                if (dsImage != null && dsImage.Tables[0].Rows.Count > 0)
                {
                    lblMsg.Visible = false;
	            }
                else
                {
                    lblMsg.Visible = true;
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException("查询出错", ex);
                ShowAlertBox("查询出错...");
            }
        }

        private void ShowAlertBox(string msg)
        {
            //弹出Alert窗口，start up
            this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), "PopupMsg", string.Format("window.alert('{0}');", msg), true);
        }

        private void MyPagingControl(int totalRecords)
        {
            int recordsPerPage = BllHelpers.GetRecordsPerPage();
            // 25 records at 10 per page give 3 pages. 0 records give 0, which is raised to 1 below
            // so lblTotal never shows 0 pages.
            int totalPage = (totalRecords % recordsPerPage == 0) ? (totalRecords / recordsPerPage) : (totalRecords / recordsPerPage + 1);

            if (totalPage == 0)
            {
                totalPage = 1;
            }

            Label lblTotal = ContentPlaceHolder1.FindControl("lblTotal") as Label;

            if (lblTotal != null)
            {
                lblTotal.Text = totalPage.ToString();
            }

            lblTotal = ContentPlaceHolder1.FindControl("lblTotalRecord") as Label;

            if (lblTotal != null)
            {
                lblTotal.Text = totalRecords.ToString();
            }

            LinkButton lbtnPrev = ContentPlaceHolder1.FindControl("lbtnPrev") as LinkButton;

            if (lbtnPrev != null)
            {
                lbtnPrev.Enabled = false;
                // Page 1 is current, so Next's argument "1" makes its click ask for page 2.
                lbtnPrev.CommandArgument = "1";
            }

            LinkButton lbtnNext = ContentPlaceHolder1.FindControl("lbtnNext") as LinkButton;

            if (lbtnNext != null)
            {
                lbtnNext.Enabled = (totalPage > 1);
                lbtnNext.CommandArgument = "1";
            }

            TextBox txtCurrent = ContentPlaceHolder1.FindControl("txtCurrent") as TextBox;

            if (txtCurrent != null)
            {
                txtCurrent.Text = "1";
            }

            LinkButton lbtnGo = ContentPlaceHolder1.FindControl("lbtnGo") as LinkButton;

            if (lbtnGo != null)
            {
                lbtnGo.Enabled = totalPage > 1;
            }

            // The pager is shown only when results exceed one page, for example 11 records at 10
            // per page.
            if (totalRecords <= recordsPerPage)
            {
                //隐藏分页控件
                this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), "hidePagingCtrl", "document.getElementById('divPaging').style.display='none';", true);
            }
            else
            {
                //显示分页控件
                this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), "showPagingCtrl", "document.getElementById('divPaging').style.display='block';", true);
            }
        }

        /// <summary>
        /// Created with the master page on each request and used by btnQuery_Click.
        /// </summary>
        private BllQuery bllQuery = new BllQuery();
        /// <summary>
        /// Logger named "ImageSearch", used for first-page query failures.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("ImageSearch");
    }
}
