public partial class Default
{
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.WebControls.Label LabelInfo;
    protected global::System.Web.UI.WebControls.Label LabelLicensing;
    protected global::System.Web.UI.WebControls.Panel PanelRegistered;
    protected global::System.Web.UI.WebControls.Label LabelRegistered;
    protected global::System.Web.UI.WebControls.Button ButtonRegister;
    protected global::System.Web.UI.WebControls.HyperLink HyperLinkBuy;
    protected global::System.Web.UI.WebControls.Label LabelServerVersion;
    protected global::System.Web.UI.WebControls.HyperLink HyperLinkServerAddress;
    protected global::System.Web.UI.WebControls.Label LabelNoOfIssuedTimestamps;
    protected global::System.Web.UI.WebControls.HyperLink HyperLink1;
    protected global::System.Web.UI.WebControls.HyperLink HyperLink3;
    protected global::System.Web.UI.WebControls.HyperLink HyperLink2;
    protected global::System.Web.UI.WebControls.HyperLink HyperLink5;
    protected global::System.Web.UI.WebControls.HyperLink HyperLinkDownloadCert;
    protected global::System.Web.UI.WebControls.Button ButtonLogout;
}
