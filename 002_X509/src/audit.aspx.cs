using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

public class Audit : System.Web.UI.Page
{
    /// <summary>
    /// Caps both the lines kept in memory and the rows shown, so a large log file costs no more
    /// than 200 lines of memory.
    /// </summary>
    private const Int32 _MAX_DISPLAYED_LOG_LINES_ = 200;

    protected HtmlForm form1;
    protected Label LabelInfo;
    protected Button ButtonReturn;
    protected Button ButtonRefresh;
    protected Button ButtonDownloadCSV;
    protected Repeater Repeater1;

    #region Methods

    /// <summary>
    /// Shows the newest 200 non-blank log lines, newest first, numbered from "1." down the page. If
    /// the file is missing it only shows a message and leaves the repeater unbound.
    /// </summary>
    private void LoadLogList()
    {
        try
        {
            // Check if there is any log message
            if (!File.Exists(Server.MapPath(Helper._FILE_LOG_)))
            {
                Helper.ShowMessage(LabelInfo, true, "Log file was not found.");
                return;
            }

            // Read log lines in reverse order using a queue
            Queue<string> lastLines = new Queue<string>(_MAX_DISPLAYED_LOG_LINES_);

            // Read log file line by line
            foreach (string line in File.ReadLines(Server.MapPath(Helper._FILE_LOG_)))
            {
                // Blank lines are skipped before counting, so they never use up one of the 200
                // slots.
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // The queue works as a sliding window. Once it is full, each new line pushes
                    // out the oldest, so after the loop it holds the last 200 lines in file order.
                    if (lastLines.Count == _MAX_DISPLAYED_LOG_LINES_)
                    {
                        lastLines.Dequeue(); // Remove the oldest line
                    }
                    lastLines.Enqueue(line); // Add the new line
                }
            }

            // Reverse the queue to have the newest first in lines
            string[] allLines = lastLines.ToArray();
            // Reversing puts the most recent entry first. For example, lines A,B,C come out as
            // C,B,A.
            Array.Reverse(allLines);


            // Parse lines and populate the repeater
            ArrayList logEntries = new ArrayList();
            int lineNumber = 1;

            foreach (string line in allLines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    try
                    {
                        string[] parts = ParseCsvLine(line);
                        // Rows that do not split into exactly four fields are dropped without a
                        // message, and they take no row number.
                        if (parts.Length == 4)
                        {
                            // Parse split data
                            // parts[0]: Date/Time
                            // parts[1]: IP
                            // parts[2]: Event
                            // parts[3]: Message

                            logEntries.Add(new TSALogEntries(lineNumber++.ToString() + ".", parts[0], parts[1], parts[3], parts[2]));
                        }
                    }
                    catch
                    {
                        // Ignore malformed lines
                    }
                }
            }
            Repeater1.DataSource = logEntries;
            Repeater1.DataBind();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Splits on commas that are outside double quotes. The quote characters are dropped and never
    /// kept in a field, so a doubled quote inside a field leaves nothing behind. A line with no
    /// commas returns one field.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        // Split CSV line handling quotes and commas
        List<string> result = new List<string>();
        StringBuilder currentField = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '\"')
            {
                // Each quote toggles the state, so a,"b,c",d gives three fields: a | b,c | d.
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(currentField.ToString());
                currentField.Clear();
            }
            else
            {
                currentField.Append(c);
            }
        }

        // Add last field
        result.Add(currentField.ToString());
        return result.ToArray();
    }
    #endregion

    #region Web events

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            if (!Helper.ReadLoginCookie(Request))
            {
                // Passing true ends the response, so the log is never read for a request that is
                // not logged in.
                Response.Redirect(Helper._PAGE_LOGIN_, true);
                return;
            }

            LoadLogList();
        }
        catch (System.Threading.ThreadAbortException)
        {
            // The login redirect's end of the response: Mono does not always raise it again after a
            // catch, and the postback's button events would then run.
            throw;
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
        }
    }

    protected void ButtonRefresh_Click(object sender, EventArgs e)
    {
        try
        {
            // Redirecting to the same URL gives a fresh GET, so a browser refresh afterwards does
            // not repost the button.
            Page.Response.Redirect(Page.Request.RawUrl, false);
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
        }
    }
    protected void ButtonReturn_Click(object sender, EventArgs e)
    {
        try
        {
            Response.Redirect(Helper._PAGE_MAIN_, false);
        }
        catch { }
    }

    protected void ButtonDownloadCSV_Click(object sender, EventArgs e)
    {
        try
        {
            if (!File.Exists(Server.MapPath(Helper._FILE_LOG_)))
            {
                Helper.ShowMessage(LabelInfo, false, "The TSA server file log is empty.");
                return;
            }

            Response.ContentType = "application/CSV";
            Response.AppendHeader("Content-Disposition", "attachment;filename=TSAServerLog.csv");
            // Sends the raw file with no header row, exactly as it is stored on disk.
            Response.Write(File.ReadAllText(Server.MapPath(Helper._FILE_LOG_)));
            Response.Flush(); Response.SuppressContent = true; // Mono goes on rendering the page after End
            Response.End();
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "An error has occurred: " + ex.Message);
        }
    }
    #endregion

}
