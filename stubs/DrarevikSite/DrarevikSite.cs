// Stand-in for the Drarevik web site (www.drarevik.no), which can't be reached from here.
// It plays the login page and the SMS page as DrarevikProxy drives them, and records the messages it is asked to send.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Drarevik.Stubs
{
    public class DrarevikSite
    {
        private static readonly string[] hiddenNames = { "__VIEWSTATE", "__EVENTVALIDATION", "REQUEST_SYNC_TOKEN_STRING" };
        private HttpListener listener;
        private string prefix;
        private string username;
        private string password;
        private HashSet<string> issued = new HashSet<string>();

        /// <summary>
        /// The messages sent, as phone number and text
        /// </summary>
        public List<KeyValuePair<string, string>> Messages = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Usage: DrarevikSite.exe http://127.0.0.1:8181/ USERNAME PASSWORD
        /// </summary>
        public static void Main(string[] args)
        {
            new DrarevikSite(args[0], args[1], args[2]).Start();
            Console.WriteLine("Drarevik site stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public DrarevikSite(string prefix, string username, string password)
        {
            this.prefix = prefix;
            this.username = username;
            this.password = password;
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            HttpListener serving = listener;
            new Thread(() => Serve(serving)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve(HttpListener serving)
        {
            while (serving.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = serving.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            bool posted = request.HttpMethod == "POST" && Echoed(form);
            string page;
            if (request.RawUrl == "/default____3.aspx")
            {
                // The login post must carry the session cookie that the login page set
                if (posted && CookieEchoed(request, "ASP.NET_SessionId") && form["defaultframework$login$tbxUsername"] == username && form["defaultframework$login$tbxPassword"] == password)
                {
                    string login = Issue(".EPiServerLogin");
                    context.Response.Headers.Add("Set-Cookie", ".EPiServerLogin=" + login + "; path=/");
                    page = "<a href=\"/logout.aspx\">Logg ut</a>";
                }
                else
                {
                    context.Response.Headers.Add("Set-Cookie", "ASP.NET_SessionId=" + Issue("ASP.NET_SessionId") + "; path=/");
                    page = Form("tbxUsername tbxPassword");
                }
            }
            else if (request.RawUrl == "//Templates/SMS____24.aspx")
            {
                string number = form["defaultframework$ctl02$Smssend$txtPhonenumber"] ?? string.Empty;
                string text = form["defaultframework$ctl02$Smssend$txtText"] ?? string.Empty;
                if (posted && CookieEchoed(request, ".EPiServerLogin") && Regex.IsMatch(number, @"^\d{8}$") && text.Length >= 1 && text.Length <= 192)
                {
                    Messages.Add(new KeyValuePair<string, string>(number, text));
                    Console.WriteLine("SMS to {0}: {1}", number, text);
                    page = "SMS sendt";
                }
                else
                {
                    page = Form("txtPhonenumber txtText");
                }
            }
            else
            {
                context.Response.StatusCode = 404;
                page = "Not found";
            }
            byte[] body = Encoding.UTF8.GetBytes("<html><body>" + page + "</body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// A form with fresh hidden values, each on a line of its own as ASP.NET writes them
        /// </summary>
        private string Form(string fields)
        {
            string form = "<form method=\"post\">\n";
            foreach (string name in hiddenNames)
                form += string.Format("<input type=\"hidden\" name=\"{0}\" id=\"{0}\" value=\"{1}\" />\n", name, Issue(name));
            return form + fields + "\n</form>";
        }

        private bool Echoed(NameValueCollection form)
        {
            foreach (string name in hiddenNames)
            {
                if (!issued.Contains(name + "=" + form[name]))
                    return false;
            }
            return true;
        }

        private bool CookieEchoed(HttpListenerRequest request, string name)
        {
            Match cookie = Regex.Match(request.Headers["Cookie"] ?? string.Empty, Regex.Escape(name) + @"=(\w+)");
            return issued.Contains(name + "=" + cookie.Groups[1].Value);
        }

        private string Issue(string name)
        {
            string value = Guid.NewGuid().ToString("N");
            issued.Add(name + "=" + value);
            return value;
        }
    }
}
