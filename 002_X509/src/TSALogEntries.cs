/// <summary>
/// One row of the audit page: an audit log line with its number, exposed through read-only
/// properties for binding.
/// </summary>
public class TSALogEntries
{
    private string no;
    private string date;
    private string ip;
    private string message;
    private string eventName;

    public TSALogEntries(string No, string Date, string IP, string Message, string Event)
    {
        no = No;
        date = Date;
        ip = IP;
        message = Message;
        eventName = Event;
    }

    public string No { get { return no; } }

    public string Date { get { return date; } }

    public string IP { get { return ip; } }

    public string Message { get { return message; } }

    public string Event { get { return eventName; } }
}
