/*
 * Loads and saves the list of time-stamping users, kept as XML encrypted with Helper.Encrypt under
 * Helper._GENERAL_PASSWD_. ReadUsers replaces TSAUserList with the decrypted file's contents, and
 * WriteUsers rebuilds the whole document from the list. Changes made through AddUser, RemoveUser
 * or ChangeUserSettings therefore reach disk only on a later WriteUsers. Both methods lock a
 * static object around the file access itself, which serializes it across instances within one
 * process.
 */
using System;
using X509;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;
using System.Xml;

public class TSAUsers
{
    private string _configurationFile;

    // Serializes every read and write of the users file within this process.
    private static readonly object _usersFileLock = new object();

    public TSAUsers(string configFile)
    {
        _configurationFile = configFile;
    }

    /// <summary>
    /// Public and filled by ReadUsers. WriteUsers writes exactly its contents, in list order.
    /// </summary>
    public List<TSAUser> TSAUserList= new List<TSAUser>();

    /*Configuraton file parameters.
     */ 
    public string UserName = "UserName";
    /// <summary>
    /// These instance fields, with UserName above, are the element names ReadUsers matches and
    /// WriteUsers emits. The file only round-trips while both methods see the same values.
    /// </summary>
    public string Password = "Password";
    public string NumberOfRequests = "NumberOfRequests";
    public string MaximumNumberOfRequests = "MaximumNumberOfRequests";
    public string IsActive = "IsActive";
    public string CreationDate = "CreationDate";

    public void ReadUsers()
    {
        try
        {
            // A missing file is not an error: the method returns and the list keeps what it held,
            // which is empty for a new instance.
            if (!File.Exists(_configurationFile))
            {
                return;
            }

            XmlDocument xmldoc = new XmlDocument();
            lock (_usersFileLock)
            {
                // Only the file read and decryption are under the lock; parsing happens after it
                // is released.
                xmldoc.LoadXml(Helper.Decrypt(Helper._GENERAL_PASSWD_, File.ReadAllBytes(_configurationFile)));
            }

            // GetElementsByTagName matches user elements at any depth below the root.
            XmlNodeList xmlnodeList = xmldoc.DocumentElement.GetElementsByTagName("user");

            // The list is cleared only after decrypting and loading the XML succeeded, so those
            // failures leave the old list intact. A bad field value later throws with the list
            // partly rebuilt.
            TSAUserList.Clear(); 
            foreach (XmlNode xmlnode in xmlnodeList)
            {
                TSAUser user = new TSAUser();

                // Unknown child elements are ignored, a missing one leaves the TSAUser default,
                // and a repeated one keeps its last value.
                foreach (XmlNode childnode in xmlnode.ChildNodes)
                {
                    if (childnode.Name == IsActive)
                    {
                        user.IsActive = bool.Parse(childnode.InnerText.Trim());
                    }
                    if (childnode.Name == MaximumNumberOfRequests)
                    {
                        user.MaximumNumberOfRequests = int.Parse(childnode.InnerText.Trim());
                    }
                    if (childnode.Name == NumberOfRequests)
                    {
                        user.NumberOfRequests = int.Parse(childnode.InnerText.Trim());
                    }
                    if (childnode.Name == Password)
                    {
                        user.Password = childnode.InnerText.Trim();
                    }
                    if (childnode.Name == UserName)
                    {
                        user.UserName = childnode.InnerText.Trim();
                    }
                    if (childnode.Name == CreationDate)
                    {
                        // Stored as the tick count WriteUsers produces, so it reads back to the
                        // same DateTime value, with Unspecified kind.
                        user.CreationDate = new DateTime(long.Parse(childnode.InnerText.Trim()));
                    }
                }

                TSAUserList.Add(user);
            }
        } catch (Exception ex)
        {
            // Errors are logged and passed on, so no caller writes back an empty or partial list.
            Log.WriteLog(Log._IO_OPERATION, "Error on reading users database:" + ex.Message, "localhost");
            throw;
        }
    }

    public void WriteUsers()
    {
        try
        {
            XmlDocument xmldoc = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = xmldoc.CreateXmlDeclaration("1.0", null, null);

            xmldoc.AppendChild(xmldecl);

            XmlElement configNode = xmldoc.CreateElement("userConfiguration");
            xmldoc.AppendChild(configNode);

            foreach (TSAUser user in TSAUserList)
            {
                XmlElement xmlelemUser = xmldoc.CreateElement("user");

                XmlElement xmlelemField = xmldoc.CreateElement(UserName);
                xmlelemField.InnerText = user.UserName.Trim();
                xmlelemUser.AppendChild(xmlelemField);

                xmlelemField = xmldoc.CreateElement(Password);
                // The password value is written exactly as held in the list, while the user name
                // is trimmed.
                xmlelemField.InnerText = user.Password;
                xmlelemUser.AppendChild(xmlelemField); 

                xmlelemField = xmldoc.CreateElement(NumberOfRequests);
                xmlelemField.InnerText = user.NumberOfRequests.ToString();
                xmlelemUser.AppendChild(xmlelemField);

                xmlelemField = xmldoc.CreateElement(MaximumNumberOfRequests);
                xmlelemField.InnerText = user.MaximumNumberOfRequests.ToString();
                xmlelemUser.AppendChild(xmlelemField);

                xmlelemField = xmldoc.CreateElement(IsActive);
                xmlelemField.InnerText = user.IsActive.ToString();
                xmlelemUser.AppendChild(xmlelemField);

                xmlelemField = xmldoc.CreateElement(CreationDate);
                xmlelemField.InnerText = user.CreationDate.Ticks.ToString() ;
                xmlelemUser.AppendChild(xmlelemField);

                configNode.AppendChild(xmlelemUser);
            }

            lock (_usersFileLock)
            {
                // The file is replaced as a whole by the newly encrypted document.
                File.WriteAllBytes(_configurationFile, Helper.Encrypt(Helper._GENERAL_PASSWD_, xmldoc.OuterXml));
            }
        } catch (Exception ex)
        {
            Log.WriteLog(Log._IO_OPERATION, "Error on writing users database:" + ex.Message, "localhost");
            throw;
        }
    }

    public void AddUser(TSAUser tsaUser)
    {
        TSAUserList.Add(tsaUser);
    }

    public void RemoveUser(string username)
    {
        // Names compare case-insensitively after trimming. The method returns right after the
        // first removal, so the foreach never continues over the list it has just changed.
        foreach (TSAUser tsaUser in TSAUserList)
        {
            if (tsaUser.UserName.ToUpper().Trim() == username.ToUpper().Trim())
            {
                TSAUserList.Remove(tsaUser);
                return;
            }
        }
    }

    public void ChangeUserSettings(string username, TSAUser tsaUser) 
    {
        foreach (TSAUser user in TSAUserList)
        {
            if (user.UserName.ToUpper().Trim() == username.ToUpper().Trim())
            {
                // The replacement is appended, so the user moves to the end of the list and of the
                // written file. Nothing happens when no name matches.
                TSAUserList.Remove(user);
                TSAUserList.Add(tsaUser);
                return;
            }
        }
    }

    /// <summary>
    /// Returns the list's own object, so changes to it show up in a later WriteUsers. It returns
    /// null when no name matches, and a null username throws from ToUpper.
    /// </summary>
    public TSAUser GetUser(string username)
    {
        try
        {
            foreach (TSAUser tsaUser in TSAUserList)
            {
                if (tsaUser.UserName.ToUpper().Trim() == username.ToUpper().Trim())
                {
                    return tsaUser;
                }
            }

            return null;
        }
        catch
        {
            throw;
        }
    }
}
