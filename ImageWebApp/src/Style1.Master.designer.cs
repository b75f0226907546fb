namespace ImageWebApp
{
    public partial class Style1
    {
        protected global::System.Web.UI.WebControls.ContentPlaceHolder head;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.TextBox txtAwb;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.DropDownList ddlType;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.TextBox txtOrg;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected global::MyCalendar.Controls.MyCalendar mcldBegin;
        protected global::System.Web.UI.WebControls.Label Label5;
        protected global::MyCalendar.Controls.MyCalendar mcldEnd;
        protected global::System.Web.UI.WebControls.Button btnQuery;
        protected global::System.Web.UI.WebControls.Label lblMsg;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder1;
        protected global::System.Web.UI.WebControls.Button btnClose;
    }
}
