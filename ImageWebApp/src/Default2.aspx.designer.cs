namespace ImageWebApp
{
    public partial class Default2
    {
        protected global::System.Web.UI.WebControls.DataList imagesList;
        protected global::System.Web.UI.WebControls.Label lblPerPage;
        protected global::System.Web.UI.WebControls.Label lblTotalRecord;
        protected global::System.Web.UI.WebControls.LinkButton lbtnPrev;
        protected global::System.Web.UI.WebControls.LinkButton lbtnNext;
        protected global::System.Web.UI.WebControls.TextBox txtCurrent;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.Label lblTotal;
        protected global::System.Web.UI.WebControls.LinkButton lbtnGo;
    }
}
