/*
 * Tests DrarevikClient against the in-process DrarevikSite shared through the "Drarevik site"
 * collection fixture. Each test checks both the status SendMessage returns and the messages the
 * site recorded. The collection keeps these tests from running in parallel with the
 * OutlookMobileService tests, which use the same site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Drarevik.Stubs;
using Xunit;

namespace Drarevik.Tests
{
    [Collection("Drarevik site")]
    public class DrarevikClientTests
    {
        private DrarevikSite site;

        public DrarevikClientTests(DrarevikSiteFixture fixture)
        {
            site = fixture.Site;
            // The site is shared, so its record is cleared before each test, leaving only that
            // test's messages.
            site.Messages.Clear();
        }

        [Fact]
        public void ShortMessageIsSentAsItIs()
        {
            // The site records "+47 91234567" as "91234567", since it accepts only eight digits; 0
            // is the success status.
            Assert.Equal(0, new DrarevikClient("demo", "secret").SendMessage("+47 91234567", "Hei, middag klokka fem?"));
            Assert.Equal(new[] { new KeyValuePair<string, string>("91234567", "Hei, middag klokka fem?") }, site.Messages);
        }

        [Fact]
        public void LongMessageIsSentInNumberedParts()
        {
            // The message has forty short words, then a 250-character word too long for any one
            // part, then "slutt".
            string message = string.Join(" ", Enumerable.Range(1, 40).Select(i => "ord" + i)) + " " + new string('x', 250) + " slutt";

            Assert.Equal(0, new DrarevikClient("demo", "secret").SendMessage("91234567", message));

            Assert.True(site.Messages.Count > 1);
            string joined = string.Empty;
            for (int i = 0; i < site.Messages.Count; i++)
            {
                string part = site.Messages[i].Value;
                Assert.True(part.Length <= 192);
                // Each part must end with its own "(i/n)" marker.
                Assert.EndsWith(string.Format("({0}/{1})", i + 1, site.Messages.Count), part);
                joined += Regex.Replace(part, @"\(\d+/\d+\)$", string.Empty);
            }
            // After the markers, spaces and ".." are removed, the parts must rebuild the message's
            // non-space characters in order.
            Assert.Equal(message.Replace(" ", string.Empty), joined.Replace("..", string.Empty).Replace(" ", string.Empty));
        }

        [Fact]
        public void FailuresGiveTheirStatus()
        {
            Assert.Equal((int)DrarevikStatusEnum.ArgumentMissing, new DrarevikClient("demo", "secret").SendMessage(string.Empty, "Hei"));
            Assert.Equal((int)DrarevikStatusEnum.ArgumentMissing, new DrarevikClient("demo", "secret").SendMessage("91234567", string.Empty));
            Assert.Equal((int)DrarevikStatusEnum.InvalidUsernameOrPassword, new DrarevikClient("demo", "wrong").SendMessage("91234567", "Hei"));
            // The site rejects "1234" because it does not have eight digits, and the client
            // reports Unknown1881Exception.
            Assert.Equal((int)DrarevikStatusEnum.Unknown1881Exception, new DrarevikClient("demo", "secret").SendMessage("1234", "Hei"));
            Assert.Empty(site.Messages);

            // With the listener closed, the connection fails. The finally block restarts the site
            // for later tests, and Start opens a new listener.
            site.Stop();
            try
            {
                Assert.Equal((int)DrarevikStatusEnum.ConnectionException, new DrarevikClient("demo", "secret").SendMessage("91234567", "Hei"));
            }
            finally
            {
                site.Start();
            }
        }
    }
}
