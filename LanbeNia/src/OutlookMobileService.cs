/*
 * Answers the three Outlook Mobile Service web methods, each returning its reply as an XML string
 * in the OMS namespace. SendXms parses the posted xmsData, creates one DrarevikClient from the
 * user's credentials and sends every content element to every recipient. It then reports each
 * failed send under its OMS error code, or a single neutral "ok" when nothing failed. GetUserInfo
 * only tries a login through DrarevikProxy and turns the exception it catches into an error code.
 * GetServiceInfo describes the SMS service and its limits.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Web.Services;
using System.Xml.Linq;
using Drarevik;

namespace LanbeNia
{
    /// <summary>
    /// The Outlook Mobile Service (OMS) that Outlook sends its text messages through, sending them with Drarevik
    /// </summary>
    [WebService(Namespace = "http://schemas.microsoft.com/office/Outlook/2006/OMS")]
    public class OutlookMobileService : WebService, IOutlookMobileService
    {
        /// <summary>
        /// Every element read or written is qualified with this namespace; input elements in
        /// another namespace are not found.
        /// </summary>
        private static readonly XNamespace oms = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

        [WebMethod]
        public string SendXms(string xmsData)
        {
            XElement data = XElement.Parse(xmsData);
            // A missing user element gives null here, and the calls below then throw
            // NullReferenceException; a missing userId or password casts to a null string.
            XElement user = data.Element(oms + "user");
            List<KeyValuePair<string, string>> failures = new List<KeyValuePair<string, string>>();
            using (DrarevikClient client = new DrarevikClient((string)user.Element(oms + "userId"), (string)user.Element(oms + "password")))
            {
                // Contents form the outer loop and recipients the inner one, so with two contents
                // and two recipients the order is c1→r1, c1→r2, c2→r1, c2→r2.
                foreach (XElement content in data.Element(oms + "xmsBody").Elements(oms + "content"))
                {
                    foreach (XElement recipient in data.Element(oms + "xmsHead").Element(oms + "to").Elements(oms + "recipient"))
                    {
                        // SendMessage returns an int, which is cast to the enum; a value with no
                        // case below maps to "other".
                        string code = ErrorCode((DrarevikStatusEnum)client.SendMessage(recipient.Value, content.Value));
                        // One failure is recorded per content and recipient, so a recipient can
                        // appear several times under the same code.
                        if (code != "ok")
                            failures.Add(new KeyValuePair<string, string>(code, recipient.Value));
                    }
                }
            }

            XElement response = new XElement(oms + "xmsResponse");
            // Failures are grouped by code, giving one failure error per code whose recipientList
            // names each recipient once, separated by semicolons. For example, a wrong password
            // with two contents and two recipients gives four invalidUser failures, which become
            // one error.
            foreach (IGrouping<string, string> failure in failures.GroupBy(f => f.Key, f => f.Value))
                response.Add(Error(failure.Key, "failure", new XElement(oms + "recipientList", string.Join(";", failure.Distinct()))));
            // When only some sends fail, the reply carries just the failure errors and no "ok".
            if (failures.Count == 0)
                response.Add(Error("ok", "neutral"));
            return response.ToString();
        }

        [WebMethod]
        public string GetUserInfo(string xmsUser)
        {
            XElement user = XElement.Parse(xmsUser);
            // This stays "ok" unless one of the caught exceptions replaces it; any other exception
            // leaves the method.
            XElement error = Error("ok", "neutral");
            try
            {
                // The login's result is discarded; only whether it throws matters.
                new DrarevikProxy().Login((string)user.Element(oms + "userId"), (string)user.Element(oms + "password"));
            }
            catch (ArgumentException)
            {
                // Bad arguments are reported the same way as rejected credentials.
                error = Error("invalidUser", "failure");
            }
            catch (AuthenticationException)
            {
                error = Error("invalidUser", "failure");
            }
            catch (WebException)
            {
                // A WebException means the site could not be reached or answered with an error,
                // which is reported as a network problem.
                error = Error("serviceNetwork", "failure");
            }
            return new XElement(oms + "userInfo", error).ToString();
        }

        [WebMethod]
        public string GetServiceInfo()
        {
            // The service-info elements use their own namespace, the OMS namespace followed by
            // "/serviceInfo".
            XNamespace info = oms.NamespaceName + "/serviceInfo";
            // serviceUri reads Context.Request, so the service needs a current request; the tests
            // set one up before constructing the service.
            return new XElement(info + "serviceInfo",
                new XElement(info + "serviceProvider", "Drarevik"),
                new XElement(info + "serviceUri", Context.Request.Url.AbsoluteUri),
                new XElement(info + "signUpPage", ConfigurationManager.AppSettings["DrarevikBaseUri"]),
                new XElement(info + "targetLocale", 1044),
                new XElement(info + "localName", "Drarevik SMS"),
                new XElement(info + "englishName", "Drarevik SMS"),
                new XElement(info + "authenticationType", "Other"),
                new XElement(info + "supportedService",
                    new XElement(info + "SMS_SENDER",
                        new XAttribute("maxRecipientsPerMessage", 50),
                        new XAttribute("maxMessagesPerSend", 20),
                        new XAttribute("maxSbcsPerMessage", 192),
                        new XAttribute("maxDbcsPerMessage", 192)))).ToString();
        }

        private XElement Error(string code, string severity, params object[] content)
        {
            // The optional content is added as children after the two attributes; with no
            // arguments the error element is empty.
            return new XElement(oms + "error", new XAttribute("code", code), new XAttribute("severity", severity), content);
        }

        /// <summary>
        /// The OMS error code of a Drarevik status
        /// </summary>
        private string ErrorCode(DrarevikStatusEnum status)
        {
            // Timeout and connection failures both map to "serviceNetwork". Every other
            // non-success status, such as ArgumentMissing, maps to "other".
            switch (status)
            {
                case DrarevikStatusEnum.MessageSent:
                    return "ok";
                case DrarevikStatusEnum.InvalidUsernameOrPassword:
                    return "invalidUser";
                case DrarevikStatusEnum.TimeoutException:
                case DrarevikStatusEnum.ConnectionException:
                    return "serviceNetwork";
                default:
                    return "other";
            }
        }
    }
}
