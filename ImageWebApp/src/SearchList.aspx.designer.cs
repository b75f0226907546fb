namespace ImageWebApp
{
    public partial class SearchList
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.TextBox TextBoxHawb;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxBlue;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxYellow;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxOthers;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected global::System.Web.UI.WebControls.Button ButtonSearch;
        protected global::System.Web.UI.WebControls.Label LabelSuccess;
        protected global::System.Web.UI.WebControls.ListBox ListBoxSuccess;
        protected global::System.Web.UI.WebControls.Label LabelFailure;
        protected global::System.Web.UI.WebControls.TextBox TextboxFailure;
        protected global::System.Web.UI.WebControls.Label LabelInfo;
    }
}
