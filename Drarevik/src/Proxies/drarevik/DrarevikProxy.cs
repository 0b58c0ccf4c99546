/*
 * Drives a web portal's login and SMS forms over HTTP by replaying its ASP.NET postbacks. Login
 * fetches the login page, pulls the hidden view state, event validation and sync token fields out
 * of its HTML, and posts them back with the credentials; the shared CookieContainer keeps the
 * session cookies that result. SendSms must run after Login on the same instance: it stops unless
 * the login cookie is in that container, then repeats the fetch, scrape and post cycle on the SMS
 * page. Failures surface as ArgumentException, AuthenticationException, DrarevikException or the
 * WebException raised by the requests.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Web;
using System.Security.Authentication;

namespace Drarevik
{
    public class DrarevikProxy
    {
        /// <summary>
        /// Shared by every request of this instance, so the session cookies set during Login are
        /// sent again by SendSms; one instance holds one session.
        /// </summary>
        private CookieContainer cookies;
        /// <summary>
        /// Read once per instance from the application settings, falling back to the built-in
        /// address when the key is absent; page paths are appended to it as is.
        /// </summary>
        private String baseUri = System.Configuration.ConfigurationManager.AppSettings["DrarevikBaseUri"] ?? "https://www.drarevik.no/";
        
        public DrarevikProxy()
        {
            this.cookies = new CookieContainer();
        }

        public void Login(string username, string password)
        {                        
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("You must provide a username!", "username");
            if (string.IsNullOrEmpty(password))                
                throw new ArgumentException("You must provide a password!", "password");
            
            // The login page is requested twice, first with a GET to read the form's hidden fields
            // and then with a POST to the same address.
            string requestUriString = baseUri + "default____3.aspx";
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(requestUriString);

            // Only this first GET sets a user agent; every later request uses the default.
            webRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; InfoPath.2)";
            webRequest.CookieContainer = cookies;
            HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            webResponse.Cookies = webRequest.CookieContainer.GetCookies(new Uri(baseUri));

            //Get needed response meta data
            StreamReader responseStreamReader = new StreamReader(webResponse.GetResponseStream());
            string aspxPageData = responseStreamReader.ReadToEnd();
            responseStreamReader.Close();
            // Each helper returns its value URL-encoded, or an empty string when the field is not
            // found, so a changed page layout gives an empty field rather than an error.
            string viewState = GetViewState(aspxPageData);
            string eventValidation = GetEventValidation(aspxPageData);
            string requestSyncTokenString = GetRequestSyncTokenString(aspxPageData);

            //Login POST data
            string postData = string.Format("__VIEWSTATE={0}&__EVENTVALIDATION={3}&REQUEST_SYNC_TOKEN_STRING={4}&defaultframework$login$tbxUsername={1}&defaultframework$login$tbxPassword={2}&defaultframework$login$LoginButton.x=10&defaultframework$login$LoginButton.y=15", viewState, HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password), eventValidation, requestSyncTokenString);

            // A new request object is needed for the POST; giving it the same container carries
            // over the cookies from the GET.
            webRequest = (HttpWebRequest)HttpWebRequest.Create(requestUriString);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.CookieContainer = cookies;

            //Insert username and password and redirect to main page 
            StreamWriter requestStream = new StreamWriter(webRequest.GetRequestStream());            
            requestStream.Write(postData);
            requestStream.Close();
            try
            {
                // A failure here is only written to debug output, and aspxPageData then still
                // holds the page from the GET, so the check below decides on that.
                WebResponse response = webRequest.GetResponse();
                responseStreamReader = new StreamReader(response.GetResponseStream());
                aspxPageData = responseStreamReader.ReadToEnd();
                responseStreamReader.Close();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }

            // Success needs both the login cookie in the container and the marker text, matched
            // case-insensitively, in the returned page; if either is missing,
            // AuthenticationException is thrown, which SendMessage maps to
            // InvalidUsernameOrPassword.
            int resultIndex = aspxPageData.IndexOf("Logg ut", StringComparison.OrdinalIgnoreCase);            
            if (!this.CheckAuthenticationCookies() || resultIndex == -1)
            {
                throw new AuthenticationException("Unable to authenticate user. Check your username and password.");
            }
        }

        public void SendSms(string phoneNumber, string message)
        {
            if (string.IsNullOrEmpty(phoneNumber))
                throw new ArgumentException("You need to provide a phone number!");
            if (string.IsNullOrEmpty(message))
                throw new ArgumentException("You need to provide a message!");
            // Only checks that the login cookie exists in this instance's container; the server is
            // not asked whether the session is still valid.
            if (!this.CheckAuthenticationCookies())
                throw new AuthenticationException("User not authenticated. Call Login first!");

            // As in Login, the SMS page is first read with a GET for its hidden fields and then
            // posted to the same address.
            string requestUriString = baseUri + "/Templates/SMS____24.aspx";
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(requestUriString);
            webRequest.CookieContainer = cookies;

            StreamReader responseStreamReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
            string aspxData = responseStreamReader.ReadToEnd();
            string viewState = GetViewState(aspxData);
            string eventValidation = GetEventValidation(aspxData);
            string requestSyncTokenString = GetRequestSyncTokenString(aspxData);                  
            // The phone number and message are URL-encoded here, while the scraped fields were
            // already encoded by their helpers; the fixed .x and .y values submit the form as if
            // its image button was clicked.
            string postData = string.Format("__VIEWSTATE={0}&__EVENTVALIDATION={3}&REQUEST_SYNC_TOKEN_STRING={4}&defaultframework$ctl02$Smssend$txtPhonenumber={1}&defaultframework$ctl02$Smssend$txtText={2}&defaultframework$ctl02$Smssend$butSend.x=10&defaultframework$ctl02$Smssend$butSend.y=15", viewState, HttpUtility.UrlEncode(phoneNumber), HttpUtility.UrlEncode(message), eventValidation, requestSyncTokenString);
           
            responseStreamReader.Close();
            
            webRequest = (HttpWebRequest)HttpWebRequest.Create(requestUriString);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.CookieContainer = cookies;

            StreamWriter requestStream = new StreamWriter(webRequest.GetRequestStream());
            requestStream.Write(postData);
            requestStream.Close();

            // Unlike Login, a failure of this POST is not caught here and reaches the caller as a
            // WebException.
            responseStreamReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
            aspxData = responseStreamReader.ReadToEnd();
            responseStreamReader.Close();

            // The reply counts as success only when it contains the literal success text, compared
            // case-sensitively; any other page raises DrarevikException, which SendMessage reports
            // as Unknown1881Exception.
            if (!aspxData.Contains("SMS sendt"))
            {
                throw new DrarevikException("Unable to send SMS message. Unknown error.");
            }
        }

        #region Private methods

        /// <summary>
        /// Looks only at cookies held for the base address and returns true if any has the login
        /// cookie's name, compared case-insensitively.
        /// </summary>
        private bool CheckAuthenticationCookies()
        {
            bool authenticationFound = false;
            if (cookies != null)
            {
                foreach (Cookie cookie in cookies.GetCookies(new Uri(baseUri)))
                {                    
                    if (cookie.Name != null && cookie.Name.Equals(".EPiServerLogin", StringComparison.OrdinalIgnoreCase))
                        authenticationFound = true;                    
                }
            }
            return authenticationFound;
        }

        private string GetViewState(string aspxPage)
        {
            // The lookbehind needs the field name, a quote, any one character, value, any one
            // character and a quote; the greedy .* then takes the rest of that line up to the last
            // quote followed by one character and />. For <input id="__VIEWSTATE" value="abc" />
            // the result is abc.
            Regex rx = new Regex(@"(?<=(__VIEWSTATE"".value.""))" + @".*(?=""./>)", RegexOptions.IgnoreCase);
            Match match = rx.Match(aspxPage);
            // With no match Match.Value is empty, so an empty string is returned.
            return HttpUtility.UrlEncode(match.Value);
        }

        private string GetEventValidation(string aspxPage)
        {
            // Same pattern as GetViewState, applied to the event validation field.
            Regex rx = new Regex(@"(?<=(__EVENTVALIDATION"".value.""))" + @".*(?=""./>)", RegexOptions.IgnoreCase);
            Match match = rx.Match(aspxPage);
            return HttpUtility.UrlEncode(match.Value);
        }

        private string GetRequestSyncTokenString(string aspxPage)
        {
            // Same pattern as GetViewState, applied to the sync token field.
            Regex rx = new Regex(@"(?<=(REQUEST_SYNC_TOKEN_STRING"".value.""))" + @".*(?=""./>)", RegexOptions.IgnoreCase);
            Match match = rx.Match(aspxPage);
            return HttpUtility.UrlEncode(match.Value);
        }

        #endregion
    }
}
