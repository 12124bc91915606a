<%@ Application Language="C#" %>
<script runat="server">
    // Under Mono 6.8 the abort of Response.End and Response.Redirect is often still requested when
    // the request ends; a later request on the same thread then fails with "Unable to reset abort
    // because no abort was requested". It is reset when each request ends.
    void Application_EndRequest(object sender, EventArgs e)
    {
        if ((System.Threading.Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) != 0)
            System.Threading.Thread.ResetAbort();
    }
</script>
