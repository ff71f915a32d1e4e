namespace BulkListActions
{
    public partial class UpdateMetadata
    {
        protected global::System.Web.UI.WebControls.Literal litMessages;

        protected global::System.Web.UI.WebControls.Panel pnlMetadata;

        protected global::System.Web.UI.WebControls.Panel inputForm;

        protected global::System.Web.UI.WebControls.Button btnSave;

        protected global::System.Web.UI.WebControls.Button btnCancel;
    }
}
