/*
 * Pages through image query results for the condition that the Style1 master stored in Session.
 * The master runs page 1 and sets the page count and pager controls. After that, Prev, Next and Go
 * call MyPaging, which reruns BllQuery for the requested page, rebinds imagesList and re-enables
 * only the buttons that apply. The current page number travels between postbacks in the
 * CommandArgument of both arrow buttons.
 */
namespace ImageWebApp
{
    using NLog;
    using System;
    using System.Data;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    /// <summary>
    /// 查询界面，以图片方式显示
    /// </summary>
    public partial class Default : Page
    {
        /// <summary>
        /// A new instance is created inside each MyPaging call.
        /// </summary>
        private BllQuery bllQuery;

        /// <summary>
        /// 页面加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Only the first request sets the pager to page 1 of 1, turns every button off and
            // hides divPaging. Postbacks keep whatever state the master or MyPaging left.
            if (!IsPostBack)
            {
                txtCurrent.Text = "1";
                lblTotal.Text = "1";
                lbtnGo.Enabled = false;
                lbtnNext.Enabled = false;
                lbtnNext.CommandArgument = "1";
                lbtnPrev.Enabled = false;
                lbtnPrev.CommandArgument = "1";

                lblPerPage.Text = BllHelpers.GetRecordsPerPage().ToString();
                lblTotalRecord.Text = "0";

                //隐藏分页控件
                this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), "hidePagingCtrl", "document.getElementById('divPaging').style.display='none';", true);
            }
        }

        /// <summary>
        /// 上一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void lbtnPrev_Click(object sender, EventArgs e)
        {
            int current;

            // CommandArgument holds the page now shown, so "3" asks for page 2. Prev is enabled
            // only when that page is above 1.
            if (int.TryParse(lbtnPrev.CommandArgument, out current))
            {
                //上一页
                MyPaging(current - 1);
            }
        }

        /// <summary>
        /// 下一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void lbtnNext_Click(object sender, EventArgs e)
        {
            int current;

            // Next is enabled only while the shown page is below the page count, so "2" of 3 pages
            // asks for page 3.
            if (int.TryParse(lbtnNext.CommandArgument, out current))
            {
                //下一页
                MyPaging(current + 1);
            }
        }

        /// <summary>
        /// 跳转到指定页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void lbtnGo_Click(object sender, EventArgs e)
        {
            int current;

            if (int.TryParse(txtCurrent.Text.Trim(), out current))
            {
                // lblTotal holds the page count written by the master's MyPagingControl, or "1"
                // before any query. With 3 pages, an entry of 5 shows the range alert.
                if (current > 0 && current <= int.Parse(lblTotal.Text))
                {
                    MyPaging(current);
                }
                else
                {
                    txtCurrent.Focus();
                    ShowAlertBox(string.Format("输入的页值必须介于1和{0}之间！！", lblTotal.Text));
                }
            }
            else
            {
                txtCurrent.Focus();
                ShowAlertBox("输入的页值必须是数字！");
            }
        }

        /// <summary>
        /// 弹出警告窗口
        /// </summary>
        /// <param name="msg"></param>
        private void ShowAlertBox(string msg)
        {
            //弹出Alert窗口，start up
            this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), "PopupMsg", string.Format("window.alert('{0}');", msg), true);
        }

        /// <summary>
        /// 按照指定页面查询数据并显示
        /// </summary>
        /// <param name="page2Show"></param>
        private void MyPaging(int page2Show)
        {
            // All three buttons start disabled, so a failed or empty query leaves on only what the
            // checks below allow.
            lbtnPrev.Enabled = false;
            lbtnNext.Enabled = false;
            lbtnGo.Enabled = false;

            int recordsPerPage = BllHelpers.GetRecordsPerPage();
            // Stays 1 when Session holds no condition or the query throws. Then Next and Go stay
            // off, and Prev is on only for pages above 1.
            int totalPage = 1;
            int totalRecords = 0;

            try
            {
                if (Session[BllHelpers.SK_QUERY_CONDITION] != null)
                {
                    QueryCdtEntity queryCdt = Session[BllHelpers.SK_QUERY_CONDITION] as QueryCdtEntity;

                    if (queryCdt != null)
                    {
                        bllQuery = new BllQuery();

                        DataSet dsImage = bllQuery.QueryData(queryCdt, page2Show, ref totalRecords);

                        // Ceiling division: 25 records at 10 per page gives 25 % 10 = 5, so 2 + 1
                        // = 3 pages. 20 records gives exactly 2, and 0 records gives 0 pages.
                        totalPage = (totalRecords % recordsPerPage == 0) ? (totalRecords / recordsPerPage) : (totalRecords / recordsPerPage + 1);

                        imagesList.DataSource = dsImage.Tables[0].DefaultView;
                        imagesList.DataBind();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException("分页查询出错", ex);
                ShowAlertBox("查询出错...");
            }

            if (page2Show < totalPage)
            {
                lbtnNext.Enabled = true;
            }

            if (page2Show > 1)
            {
                lbtnPrev.Enabled = true;
            }

            if (totalPage > 1)
            {
                lbtnGo.Enabled = true;
            }

            // Both arrows store the same page, so Prev and Next each step one page away from it.
            lbtnPrev.CommandArgument = page2Show.ToString();
            lbtnNext.CommandArgument = page2Show.ToString();
            txtCurrent.Text = page2Show.ToString();
        }

        /// <summary>
        /// Logger named "Default", used for query failures.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("Default");
    }
}
