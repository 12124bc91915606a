using System;
using X509;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Text;
using System.Collections;

/// <summary>
/// Admin page that lists TSA users and adds, changes, deletes and exports them. Only one of the
/// three operations is active at a time, held in CurrentOperation.
/// </summary>
public class Users : System.Web.UI.Page
{
    private const string OP_ADD = "Add";
    private const string OP_CHANGE = "Change";
    private const string OP_DELETE = "Delete";

    protected HtmlForm form1;
    protected Label LabelInfo;
    protected Label LabelOperation;
    protected TextBox TextBoxUsername;
    protected TextBox TextBoxPasswd1;
    protected TextBox TextBoxMaximumReq;
    protected HtmlInputCheckBox CheckBoxIsActive;
    protected HtmlInputCheckBox CheckBoxUnlimitedReq;
    protected Button ButtonAddChange;
    protected Button ButtonCancelChange;
    protected Repeater Repeater1;
    protected Button ButtonReturn;
    protected Button ButtonExportList;
    protected Button ButtonRefresh;

    /// <summary>
    /// The operation is kept in ViewState so the mode picked from the Repeater survives the
    /// postback of ButtonAddChange. It falls back to Add when nothing was stored yet, for example
    /// on the first load.
    /// </summary>
    private string CurrentOperation
    {
        get { return ViewState["CurrentOperation"] as string ?? OP_ADD; }
        set { ViewState["CurrentOperation"] = value; }
    }
        
    /// <summary>
    /// Verifies the new user data
    /// </summary>
    private void VerifyAddUser()
    {
        //Verify username
        if (String.IsNullOrEmpty(this.TextBoxUsername.Text.Trim()))
        {
            throw new Exception(StringsEN.UsernameCannotBeEmpty);
        }
        // After Trim the first character cannot be whitespace, so any index above 0 means an inner
        // space, as in "john doe".
        if (this.TextBoxUsername.Text.Trim().IndexOf(" ") > 0)
        {
            throw new Exception(StringsEN.UsernameCannotContainWhitespace);
        }

        //Verify password
        if (String.IsNullOrEmpty(this.TextBoxPasswd1.Text.Trim()))
        {
            throw new Exception(StringsEN.PasswordCannotBeEmpty);
        }

        //Verify maximum number of requests parameter
        int mR = 0;
        // Parsing is skipped when unlimited is checked, because the text box then holds the
        // Unlimited label. ButtonAddUser parses the same text again and relies on this check
        // having passed.
        if ((!this.CheckBoxUnlimitedReq.Checked) && (!Int32.TryParse(this.TextBoxMaximumReq.Text, out mR)))
        {
            throw new Exception(StringsEN.MaximumNumberOfRequestsParameterIsInvalid);
        }

        //Verify whether the user already exists
        if (System.IO.File.Exists(Server.MapPath(Helper._TSA_USERS_)))
        {
            TSAUsers tsaUsers = new TSAUsers(Server.MapPath(Helper._TSA_USERS_));
            tsaUsers.ReadUsers();
            TSAUser user = tsaUsers.GetUser(this.TextBoxUsername.Text);
            if (user != null)
            {
                throw new Exception(StringsEN.TheUsernameIsAlreadyTaken);
            }
        }
    }

    /// <summary>
    /// Loads the list with the TSA users
    /// </summary>
    private void LoadUserList()
    {
        try
        {
            //Verify whether the users' file exists
            if (!System.IO.File.Exists(Server.MapPath(Helper._TSA_USERS_)))
            {
                Helper.ShowMessage(this.LabelInfo, false, StringsEN.ThereAreNoUsersInTheDatabase);
                return;
            }

            //Read users
            TSAUsers tsaUsers = new TSAUsers(Server.MapPath(Helper._TSA_USERS_));
            tsaUsers.ReadUsers();

            //Criar ArrayList to hold data to bind to repeater
            ArrayList records = new ArrayList();
            // Row numbers start at 1 and carry a trailing dot, giving "1.", "2." and so on.
            int cont = 1;
            foreach (TSAUser user in tsaUsers.TSAUserList)
            {
                //Verify the number of maximum requests
                String mR = String.Empty;
                // Int32.MaxValue is the marker for unlimited requests. ButtonAddUser writes it,
                // and LinkButtonChangeUser and the export read it back the same way.
                if (user.MaximumNumberOfRequests == Int32.MaxValue)
                {
                    mR = StringsEN.Unlimited;
                }
                else
                {
                    mR = user.MaximumNumberOfRequests.ToString();
                }

                //Verify if the user reached the maximum number of requests
                if (user.NumberOfRequests >= user.MaximumNumberOfRequests)
                {
                    // The value carries HTML markup, so the Repeater template must output it
                    // unescaped for the colour to show.
                    mR = "<font color='red'>" + mR + "</font>";
                }

                //Verify whether the user is active or not
                String isA = StringsEN.Active;
                if (!user.IsActive)
                {
                    isA = "<font color='red'>" + StringsEN.Inactive + "</font>";
                }

                //Add data to the array that will be bound to the repeater
                records.Add(new TSADBUser(cont++.ToString() + ".", user.UserName, user.NumberOfRequests.ToString(),
                    mR, user.CreationDate.ToShortDateString(), isA));
            }

            //Show ArrayList content on repeater control
            this.Repeater1.DataSource = records;
            this.Repeater1.DataBind();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Performs the logout
    /// </summary>
    protected void ButtonLogout_Click(object sender, EventArgs e)
    {
        try
        {
            //Perform logout
            Helper.WriteLoginCookie(Response, null, false);

            //Redirect to login page
            Response.Redirect(Helper._PAGE_LOGIN_);
        }
        catch (Exception ex)
        {
            this.LabelInfo.Text = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Page load event
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            //Verify authentication cookie
            if (!Helper.ReadLoginCookie(Request))
            {
                Response.Redirect(Helper._PAGE_LOGIN_, true);
                return;
            }

            //Load list with users
            this.LoadUserList();

            //Show flash messages
            Helper.ShowFlashMessage(this.Context, this.LabelInfo);
        }
        catch (System.Threading.ThreadAbortException)
        {
            // The login redirect's end of the response: Mono does not always raise it again after a
            // catch, and the postback's button events would then run.
            throw;
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(this.LabelInfo, true, ex.Message);
        }
    }

    /// <summary>
    /// Handles the command buttons in the Repeater control events
    /// </summary>
    protected void LinkButtonChangeUser(object sender, EventArgs e)
    {
        try
        {
            LinkButton lb = (LinkButton)sender;
            this.LabelInfo.Visible = false;

            //Verify command name
            if (lb.CommandName == OP_CHANGE)
            {
                this.CurrentOperation = OP_CHANGE;
                this.LabelOperation.Text = StringsEN.ChangeuserinformationfromtheTSAdatabase;
                this.ButtonAddChange.Text = StringsEN.Changeuser;
            }

            if (lb.CommandName == OP_DELETE)
            {
                this.CurrentOperation = OP_DELETE;
                this.LabelOperation.Text = StringsEN.DeletetheuserfromtheTSAdatabase;
                this.ButtonAddChange.Text = StringsEN.Deleteuser;
            }

            this.ButtonCancelChange.Visible = true;
            // The username is locked because Change and Delete look up the user by the text in
            // this box.
            this.TextBoxUsername.Enabled = false;

            //Load user information
            TSAUsers tsaUsers = new TSAUsers(Server.MapPath(Helper._TSA_USERS_));
            tsaUsers.ReadUsers();
            TSAUser user = tsaUsers.GetUser(lb.CommandArgument);

            //Load data on form fields
            this.TextBoxUsername.Text = user.UserName;
            // This placeholder stands for the stored password. ButtonAddUser compares against it
            // and keeps the existing hash when it is unchanged.
            this.TextBoxPasswd1.Text = "******";
            this.CheckBoxIsActive.Checked = user.IsActive;
            // Maps the Int32.MaxValue marker back to the checked box and the disabled text field.
            if (user.MaximumNumberOfRequests == Int32.MaxValue)
            {
                this.CheckBoxUnlimitedReq.Checked = true;
                this.TextBoxMaximumReq.Text = StringsEN.Unlimited;
                this.TextBoxMaximumReq.Enabled = false;
            }
            else
            {
                this.CheckBoxUnlimitedReq.Checked = false;
                this.TextBoxMaximumReq.Text = user.MaximumNumberOfRequests.ToString();
                this.TextBoxMaximumReq.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            this.ClearFileds();
            Helper.ShowMessage(this.LabelInfo, true, ex.Message);
            // On failure the form goes back to adding a user whose name is typed.
            this.ButtonCancelChange.Enabled = false;
            this.TextBoxUsername.Enabled = true;
        }
    }

    /// <summary>
    /// Restart all form fields
    /// </summary>
    private void ClearFileds()
    {
        // Puts the form back in Add mode. The 10000 default matches the one set when the unlimited
        // box is unchecked.
        this.CurrentOperation = OP_ADD;
        this.LabelOperation.Text = StringsEN.AddusertotheTSAdatabase;
        this.ButtonAddChange.Text = StringsEN.Adduser;
        this.TextBoxUsername.Text = String.Empty;
        this.TextBoxUsername.Enabled = true;
        this.TextBoxPasswd1.Text = String.Empty;
        this.TextBoxMaximumReq.Text = "10000";
        this.TextBoxMaximumReq.Enabled = true;
        this.CheckBoxUnlimitedReq.Checked = false;
        this.CheckBoxIsActive.Checked = true;
        this.ButtonCancelChange.Visible = false;
    }

    /// <summary>
    /// Cancel the data changes
    /// </summary>
    protected void ButtonCancelChange_Click(object sender, EventArgs e)
    {
        this.ClearFileds(); //Remove loaded user data
    }

    /// <summary>
    /// Gets the IP of the requester
    /// </summary>
    private String GetIP()
    {
        try
        {
            return Request.UserHostAddress;
        }
        catch
        {
            return String.Empty;
        }
    }

    /// <summary>
    /// Adds, changes or deletes a TSA user
    /// </summary>
    protected void ButtonAddUser_Click(object sender, EventArgs e)
    {
        try
        {
            switch (this.CurrentOperation)
            {
                case OP_ADD:
                    //Verify the user data
                    VerifyAddUser();

                    //Process the data
                    TSAUser newUser = new TSAUser();
                    newUser.UserName = this.TextBoxUsername.Text.Trim();
                    // The password is trimmed before hashing. The Change branch trims it the same
                    // way, so both produce the same hash for the same input.
                    newUser.Password = newUser.PasswordHash(this.TextBoxPasswd1.Text.Trim());
                    newUser.NumberOfRequests = 0;
                    newUser.IsActive = this.CheckBoxIsActive.Checked;
                    if (this.CheckBoxUnlimitedReq.Checked)
                    {
                        newUser.MaximumNumberOfRequests = Int32.MaxValue;
                    }
                    else
                    {
                        // VerifyAddUser has already confirmed that this text parses.
                        newUser.MaximumNumberOfRequests = Int32.Parse(this.TextBoxMaximumReq.Text);
                    }
                    // The creation date uses server local time.
                    newUser.CreationDate = DateTime.Now;

                    //Write the data
                    TSAUsers tsaUsers = new TSAUsers(Server.MapPath(Helper._TSA_USERS_));
                    tsaUsers.ReadUsers();
                    tsaUsers.AddUser(newUser);
                    tsaUsers.WriteUsers();

                    //Audit TSA application usage
                    Log.WriteLog(Log._CREATE_USER, "The user " + this.TextBoxUsername.Text.Trim() + " was added", GetIP());

                    //Return to this page
                    Helper.SetFlashMessage(this.Context, false, StringsEN.Theuser + this.TextBoxUsername.Text.Trim() + StringsEN.wasaddedtothedatabase);

                    break;

                case OP_CHANGE:
                    //Process the data
                    TSAUsers tsaUsersChange = new TSAUsers(Server.MapPath(Helper._TSA_USERS_));
                    tsaUsersChange.ReadUsers();
                    // If the user is no longer in the file, the null result fails on the next line
                    // and the outer catch shows the error.
                    TSAUser userChange = tsaUsersChange.GetUser(this.TextBoxUsername.Text.Trim());
                    userChange.IsActive = this.CheckBoxIsActive.Checked;
                    if (this.CheckBoxUnlimitedReq.Checked)
                    {
                        userChange.MaximumNumberOfRequests = Int32.MaxValue;
                    }
                    else
                    {
                        userChange.MaximumNumberOfRequests = Int32.Parse(this.TextBoxMaximumReq.Text);
                    }
                    
                    //Verificar se a palavra-passe foi alterada
                    if (String.IsNullOrEmpty(this.TextBoxPasswd1.Text.Trim()))
                    {
                        throw new Exception(StringsEN.PasswordCannotBeEmpty);
                    }
                    // Only a new entry is hashed. The comparison uses the untrimmed text, so the
                    // placeholder with spaces around it counts as a new password.
                    if (this.TextBoxPasswd1.Text != "******")
                    {
                        userChange.Password = userChange.PasswordHash(this.TextBoxPasswd1.Text.Trim());
                    }

                    //Write the data
                    tsaUsersChange.RemoveUser(this.TextBoxUsername.Text.Trim());
                    tsaUsersChange.AddUser(userChange);
                    tsaUsersChange.WriteUsers();

                    //Audit TSA application usage
                    Log.WriteLog(Log._CHANGE_USER, "The properties for the user " + this.TextBoxUsername.Text.Trim() + " was changed", GetIP());

                    //Return to this page
                    Helper.SetFlashMessage(this.Context, false, StringsEN.Theuser + this.TextBoxUsername.Text.Trim() + StringsEN.waschangedsuccesfully);

                    break;

                case OP_DELETE:
                    //Process the data
                    TSAUsers tsaUsersDelete = new TSAUsers(Server.MapPath(Helper._TSA_USERS_));
                    tsaUsersDelete.ReadUsers();
                    tsaUsersDelete.RemoveUser(this.TextBoxUsername.Text.Trim());

                    //Write the data
                    tsaUsersDelete.WriteUsers();

                    //Audit TSA application usage
                    Log.WriteLog(Log._DELETE_USER, "The user " + this.TextBoxUsername.Text.Trim() + " was deleted", GetIP());

                    //Return to this page
                    Helper.SetFlashMessage(this.Context, false, StringsEN.Theuser + this.TextBoxUsername.Text.Trim() + StringsEN.wasdeletedsuccesfully);

                    break;

                default:
                    break;
            }

            //Return to this page
            Response.Redirect(Request.RawUrl, false);
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(this.LabelInfo, true, ex.Message);
        }
    }

    /// <summary>
    /// Defines whether a user can perform unlimited requests to the TSA module
    /// </summary>
    protected void CheckBoxUnlimitedReq_CheckedChanged(object sender, EventArgs e)
    {
        try
        {
            if (this.CheckBoxUnlimitedReq.Checked)
            {
                this.TextBoxMaximumReq.Enabled = false;
                this.TextBoxMaximumReq.Text = StringsEN.Unlimited;                
            }
            else
            {
                this.TextBoxMaximumReq.Enabled = true;
                this.TextBoxMaximumReq.Text = "10000";
            }
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(this.LabelInfo, true, ex.Message);
        }
    }

    /// <summary>
    /// Exports the list of TSA users to a CSV file
    /// </summary>
    protected void ButtonExportList_Click(object sender, EventArgs e)
    {
        try
        {
            //Read users
            TSAUsers tsaUsers = new TSAUsers(Server.MapPath(Helper._TSA_USERS_));
            tsaUsers.ReadUsers();
            // With no users nothing is sent and the page renders as usual.
            if (tsaUsers.TSAUserList.Count == 0)
            {
                return;
            }

            //Create string to write
            StringBuilder sb = new StringBuilder();
            String text = null;
            // The header row is unquoted, while every data field is wrapped in double quotes.
            text += StringsEN.No + "," + StringsEN.Username + "," + StringsEN.Requests + "," +
                StringsEN.Maximum + "," + StringsEN.CreationDate + "," + StringsEN.IsActive + "\r\n";
            sb.Append(text);

            //Load users
            int cont = 1;
            foreach (TSAUser user in tsaUsers.TSAUserList)
            {
                //Verify the number of maximum requests
                String mR = String.Empty;
                if (user.MaximumNumberOfRequests == Int32.MaxValue)
                {
                    mR = StringsEN.Unlimited;
                }
                else
                {
                    mR = user.MaximumNumberOfRequests.ToString();
                }

                //Verify whether the user is active or not
                String isA = StringsEN.Active;
                if (!user.IsActive)
                {
                    isA = StringsEN.Inactive;
                }

                //Add content to CSV file
                text = "\"";
                text += cont++.ToString();
                text += "\",\"";
                text += user.UserName;
                text += "\",\"";
                text += user.NumberOfRequests.ToString();
                text += "\",\"";
                text += mR;
                text += "\",\"";
                // Unlike the list on screen, the export gives the full date and time in server
                // culture format.
                text += user.CreationDate.ToString();
                text += "\",\"";
                text += isA + "\"\r\n";
                sb.Append(text);
            }

            //Send stream to client
            Response.ContentType = "application/CSV";
            Response.AppendHeader("Content-Disposition", "attachment;filename=TSAUsers.csv");
            Response.Write(sb.ToString());
            // Response.End stops page rendering, so the response body is the CSV text only.
            Response.Flush(); Response.SuppressContent = true; // Mono goes on rendering the page after End
            Response.End();
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(this.LabelInfo, true, ex.Message);
        }
    }

    /// <summary>
    /// Refreshes the page
    /// </summary>
    protected void ButtonRefresh_Click(object sender, EventArgs e)
    {
        try
        {            
            // Redirect without false ends the request at this point.
            this.Page.Response.Redirect(this.Page.Request.RawUrl);
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(this.LabelInfo, true, ex.Message);
        }
    }

    /// <summary>
    /// Returns to TSA configurations page
    /// </summary>
    protected void ButtonReturn_Click(object sender, EventArgs e)
    {
        try
        {
            Response.Redirect(Helper._PAGE_CONFIGURATION_);
        }
        catch
        {
        }
    }
}
