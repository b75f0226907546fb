namespace ImageWebApp
{
    public partial class GetImage2
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
