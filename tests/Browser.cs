using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Security.Tests
{
    // Posts a Web Forms page back as a browser does: the form's fields as the last page rendered
    // them (hidden fields, texts, checked boxes, selected options), the clicked button's name, and
    // the cookies the site set.
    public class Browser
    {
        private readonly CookieContainer cookies = new CookieContainer();
        public string Html;
        public byte[] Bytes;
        public string ContentType;
        public Uri Address;

        public Browser Get(string url)
        {
            return Send((HttpWebRequest)WebRequest.Create(url));
        }

        // fields: name/value pairs over the page's own; a null value leaves the field out (an unchecked box).
        public Browser Post(string button, params string[] fields)
        {
            return Post(button, null, fields);
        }

        public Browser Post(string button, Dictionary<string, byte[]> files, params string[] fields)
        {
            Dictionary<string, string> values = Fields();
            if (button != null)
                values[button] = Attribute(Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(button) + "\"[^>]*>").Value, "value");
            for (int i = 0; i < fields.Length; i += 2)
            {
                if (fields[i + 1] == null)
                    values.Remove(fields[i]);
                else
                    values[fields[i]] = fields[i + 1];
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address);
            // Set before the body is written: Mono sends the headers with it.
            request.CookieContainer = cookies;
            request.Method = "POST";
            byte[] body;
            if (files == null)
            {
                request.ContentType = "application/x-www-form-urlencoded";
                List<string> pairs = new List<string>();
                foreach (KeyValuePair<string, string> value in values)
                    pairs.Add(HttpUtility.UrlEncode(value.Key) + "=" + HttpUtility.UrlEncode(value.Value));
                body = Encoding.UTF8.GetBytes(string.Join("&", pairs));
            }
            else
            {
                string boundary = "----" + Guid.NewGuid().ToString("N");
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                MemoryStream multipart = new MemoryStream();
                foreach (KeyValuePair<string, string> value in values)
                    Write(multipart, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + value.Key + "\"\r\n\r\n" + value.Value + "\r\n");
                foreach (KeyValuePair<string, byte[]> file in files)
                {
                    Write(multipart, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + file.Key + "\"; filename=\"" + file.Key + ".bin\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    multipart.Write(file.Value, 0, file.Value.Length);
                    Write(multipart, "\r\n");
                }
                Write(multipart, "--" + boundary + "--\r\n");
                body = multipart.ToArray();
            }
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            return Send(request);
        }

        // A LinkButton's postback: __doPostBack(target, '').
        public Browser PostBack(string target)
        {
            return Post(null, "__EVENTTARGET", target, "__EVENTARGUMENT", "");
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private Browser Send(HttpWebRequest request)
        {
            request.CookieContainer = cookies;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (MemoryStream body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                Address = response.ResponseUri;
                ContentType = response.ContentType;
                Bytes = body.ToArray();
                Html = Encoding.UTF8.GetString(Bytes);
            }
            return this;
        }

        private Dictionary<string, string> Fields()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
            {
                string tag = input.Value;
                string name = Attribute(tag, "name"), type = Attribute(tag, "type") ?? "text";
                if (name == null || tag.Contains("disabled=") || type == "submit" || type == "file")
                    continue;
                if ((type == "checkbox" || type == "radio") && !tag.Contains("checked="))
                    continue;
                values[name] = HttpUtility.HtmlDecode(Attribute(tag, "value") ?? (type == "checkbox" || type == "radio" ? "on" : ""));
            }
            foreach (Match select in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                Match selected = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (selected.Success)
                    values[select.Groups[1].Value] = HttpUtility.HtmlDecode(selected.Groups[1].Value);
            }
            return values;
        }

        private static string Attribute(string tag, string name)
        {
            Match match = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        // The text of an element by its id, HTML tags left in.
        public string Text(string id)
        {
            return Regex.Match(Html, "id=\"" + id + "\"[^>]*>(.*?)</", RegexOptions.Singleline).Groups[1].Value;
        }
    }
}
