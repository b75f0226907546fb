namespace ImageWebApp
{
    public partial class SearchPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label LabelTitle;
        protected global::System.Web.UI.WebControls.TextBox TextBoxHawb;
        protected global::System.Web.UI.WebControls.Button ButtonSearch;
        protected global::System.Web.UI.WebControls.Label LabelInfo;
        protected global::System.Web.UI.WebControls.ListBox ListResult;
    }
}
