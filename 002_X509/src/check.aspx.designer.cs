public partial class CreateCertificate
{
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.WebControls.Label LabelInfo;
    protected global::System.Web.UI.WebControls.Button ButtonDownloadCertificate;
    protected global::System.Web.UI.WebControls.TextBox CN;
    protected global::System.Web.UI.WebControls.TextBox O;
    protected global::System.Web.UI.WebControls.TextBox OU;
    protected global::System.Web.UI.WebControls.TextBox E;
    protected global::System.Web.UI.WebControls.TextBox C;
    protected global::System.Web.UI.WebControls.DropDownList DropDownListPeriod;
    protected global::System.Web.UI.WebControls.TextBox TextBoxPeriod;
    protected global::System.Web.UI.WebControls.DropDownList DropDownListKeyAlgorithm;
    protected global::System.Web.UI.WebControls.DropDownList DropDownListKeySize;
    protected global::System.Web.UI.WebControls.DropDownList DropDownListSHAAlgorithm;
    protected global::System.Web.UI.WebControls.TextBox Password;
    protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox CheckBoxSaveAsDefaultCertificate;
    protected global::System.Web.UI.WebControls.Button ButtonCancel;
    protected global::System.Web.UI.WebControls.Button ButtonGenerateCertificate;
}
