/*
 * Calls OutlookMobileService methods directly, outside any web host, against the shared
 * DrarevikSite, and checks both the XML they return and what the site recorded. The XmsData
 * template takes the password and the first recipient. Its second recipient and its two numbered
 * contents are fixed. Error parses a response and requires exactly one error element in it. Sent
 * renders each recorded message as "number: text" so the expected order reads plainly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml.Linq;
using Drarevik.Stubs;
using LanbeNia;
using Xunit;

namespace Drarevik.Tests
{
    [Collection("Drarevik site")]
    public class OutlookMobileServiceTests
    {
        private static readonly XNamespace oms = "http://schemas.microsoft.com/office/Outlook/2006/OMS";
        /// <summary>
        /// {0} is the password and {1} the first recipient; the second recipient, +4792345678, is
        /// always present.
        /// </summary>
        private const string XmsData = "<?xml version=\"1.0\" encoding=\"utf-16\"?><xmsData xmlns=\"http://schemas.microsoft.com/office/Outlook/2006/OMS\"><user><userId>demo</userId><password>{0}</password></user>"
            + "<xmsHead><to><recipient>{1}</recipient><recipient>+4792345678</recipient></to></xmsHead><xmsBody format=\"SMS\"><content>(1/2) Hei</content><content>(2/2) igjen</content></xmsBody></xmsData>";
        private const string XmsUser = "<xmsUser xmlns=\"http://schemas.microsoft.com/office/Outlook/2006/OMS\"><userId>demo</userId><password>{0}</password></xmsUser>";

        private DrarevikSite site;

        public OutlookMobileServiceTests(DrarevikSiteFixture fixture)
        {
            site = fixture.Site;
            site.Messages.Clear();
        }

        private static XElement Error(string response)
        {
            // Assert.Single fails when a response holds no error or several, so a reply that mixes
            // codes fails here.
            return Assert.Single(XElement.Parse(response).Elements(oms + "error"));
        }

        private List<string> Sent()
        {
            return site.Messages.ConvertAll(m => m.Key + ": " + m.Value);
        }

        [Fact]
        public void SendXmsSendsEachContentToEachRecipient()
        {
            Assert.Equal("ok", (string)Error(new OutlookMobileService().SendXms(string.Format(XmsData, "secret", "91234567"))).Attribute("code"));
            // The site records messages content by content, and +4792345678 is recorded as
            // 92345678.
            Assert.Equal(new[] { "91234567: (1/2) Hei", "92345678: (1/2) Hei", "91234567: (2/2) igjen", "92345678: (2/2) igjen" }, Sent());
        }

        [Fact]
        public void SendXmsFailuresNameTheirRecipients()
        {
            XElement error = Error(new OutlookMobileService().SendXms(string.Format(XmsData, "wrong", "91234567")));
            Assert.Equal("invalidUser", (string)error.Attribute("code"));
            Assert.Equal("failure", (string)error.Attribute("severity"));
            // The recipient list keeps the recipients exactly as given, including the country
            // code.
            Assert.Equal("91234567;+4792345678", (string)error.Element(oms + "recipientList"));
            Assert.Empty(site.Messages);

            // Only the invalid "1234" fails, with "other"; the same client still sends both
            // contents to the second recipient.
            error = Error(new OutlookMobileService().SendXms(string.Format(XmsData, "secret", "1234")));
            Assert.Equal("other", (string)error.Attribute("code"));
            Assert.Equal("1234", (string)error.Element(oms + "recipientList"));
            // The record is not cleared between the two calls, which works because the first call
            // sent nothing.
            Assert.Equal(new[] { "92345678: (1/2) Hei", "92345678: (2/2) igjen" }, Sent());
        }

        [Fact]
        public void GetUserInfoLogsIn()
        {
            Assert.Equal("ok", (string)Error(new OutlookMobileService().GetUserInfo(string.Format(XmsUser, "secret"))).Attribute("code"));
            Assert.Equal("invalidUser", (string)Error(new OutlookMobileService().GetUserInfo(string.Format(XmsUser, "wrong"))).Attribute("code"));
        }

        [Fact]
        public void GetServiceInfoDescribesTheSmsService()
        {
            // The service keeps the request it first sees; outside a host, Mono reads no settings while a request is current
            HttpContext.Current = new HttpContext(new HttpRequest("OutlookMobileService.asmx", "http://127.0.0.1:8080/OutlookMobileService.asmx", string.Empty), new HttpResponse(TextWriter.Null));
            OutlookMobileService service = new OutlookMobileService();
            // The service holds on to the request that was current when it was constructed.
            Assert.NotNull(service.Context);
            HttpContext.Current = null;

            XNamespace info = "http://schemas.microsoft.com/office/Outlook/2006/OMS/serviceInfo";
            XElement serviceInfo = XElement.Parse(service.GetServiceInfo());
            // serviceUri echoes the URL of that held request.
            Assert.Equal("http://127.0.0.1:8080/OutlookMobileService.asmx", (string)serviceInfo.Element(info + "serviceUri"));
            // 192 is also the longest part the client tests accept.
            Assert.Equal("192", (string)serviceInfo.Element(info + "supportedService").Element(info + "SMS_SENDER").Attribute("maxSbcsPerMessage"));
        }
    }
}
