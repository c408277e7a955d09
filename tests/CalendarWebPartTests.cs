/*
 * Renders generated pages holding the CalendarWebPart inside a temporary ASP.NET application, then
 * checks the HTML they produce and the event log they write. TestSite builds that application
 * once: a bin folder of copied assemblies, a web.config naming the site file, and a PageHost in
 * the new application domain. Each Render call rewrites App_Data/site.xml and writes a fresh .aspx
 * page before requesting it. All tests in CalendarWebPartTests share one TestSite through
 * IClassFixture, so the folder, the host and the event log carry over between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace wpCalendar.Tests
{
    /// <summary>
    /// Runs pages through the whole ASP.NET life cycle in an application of their own, which loads the
    /// part and the SharePoint stand-in from its bin folder.
    /// </summary>
    public class PageHost : MarshalByRefObject
    {
        public string Get(string page, string query)
        {
            // Collects the whole response of the page as text; the query string is passed without
            // its leading '?'.
            StringWriter html = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, html));
            return html.ToString();
        }
    }

    public class TestSite : IDisposable
    {
        /// <summary>
        /// The Guid makes the folder name unique, so each fixture gets an empty tree of its own.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "wpCalendar.Tests." + Guid.NewGuid().ToString("N"));
        public readonly PageHost Host;
        int pages;

        public TestSite()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "bin"));
            Directory.CreateDirectory(Path.Combine(Folder, "App_Data"));
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(Folder, "bin", Path.GetFileName(dll)));
            // The key matches the one SPContext.GetContext reads, and Server.MapPath turns the
            // "~/" path into Folder/App_Data/site.xml.
            File.WriteAllText(Path.Combine(Folder, "web.config"), "<configuration><appSettings><add key='SharePointSiteFile' value='~/App_Data/site.xml'/></appSettings></configuration>");
            // Set before the host is created, so under Mono the event log is kept as files below
            // Folder/eventlog, where EventLog reads it.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
            // The host lives in another application domain, so Host is a proxy; PageHost derives
            // from MarshalByRefObject for that reason.
            Host = (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", Folder);
        }

        /// <summary>
        /// Renders a page holding the part with the given attributes, over a site in the given language
        /// with holidays this month: Berlin on the 5th and 6th, London on the 10th, Paris on the 20th (no
        /// Chinese title); and an empty list.
        /// </summary>
        public string Render(string attributes, string query = "", int language = 1033)
        {
            // The prefix plus "05" names the 5th of the current month, so every holiday falls in
            // the month the calendar shows by default.
            string month = DateTime.Today.ToString("yyyy-MM-");
            // SPContext caches the site only for a single request, so the next page request reads
            // this rewritten file. Items are out of order, and two of them share Berlin.
            File.WriteAllText(Path.Combine(Folder, "App_Data", "site.xml"), "<Web Language='" + language + "'><List Title='Holiday Schedule'>"
                + "<Field Name='Title'/><Field Name='TitleInChinese'/><Field Name='Location'/><Field Name='Holiday_x0020_Date'/>"
                + "<Item Title='Paris Day' Location='Paris' Holiday_x0020_Date='" + month + "20'/>"
                + "<Item Title='London Day' TitleInChinese='伦敦节' Location='London' Holiday_x0020_Date='" + month + "10'/>"
                + "<Item Title='Berlin Day' TitleInChinese='柏林节' Location='Berlin' Holiday_x0020_Date='" + month + "05'/>"
                + "<Item Title='Berlin Fair' TitleInChinese='柏林展' Location='Berlin' Holiday_x0020_Date='" + month + "06'/></List>"
                + "<List Title='Empty Schedule'><Field Name='Location'/><Field Name='Holiday_x0020_Date'/></List></Web>");
            // A new page name on each call keeps a page compiled earlier, with other attributes,
            // from being served again.
            string page = "page" + (++pages) + ".aspx";
            File.WriteAllText(Path.Combine(Folder, page), "<%@ Page Language='C#' %>\n<%@ Register TagPrefix='wp' Namespace='wpCalendar' Assembly='wpCalendar' %>\n"
                + "<form runat='server'>\n<wp:CalendarWebPart ID='Part' runat='server' " + attributes + " />\n</form>\n");
            return Host.Get(page, query);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public string EventLog()
        {
            string folder = Path.Combine(Folder, "eventlog");
            // Concatenates every .log file in the folder tree, or returns "" before anything has
            // been logged. Entries pile up across all tests in the class.
            return Directory.Exists(folder) ? string.Concat(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
        }
    }

    public class CalendarWebPartTests : IClassFixture<TestSite>
    {
        const string List = "HolidayScheduleListName='Holiday Schedule'";
        readonly TestSite site;

        public CalendarWebPartTests(TestSite site)
        {
            this.site = site;
        }

        static int Count(string html, string text)
        {
            // Splitting yields one more piece than there are non-overlapping matches: "aXbXc"
            // split on "X" gives 3 pieces, so 2.
            return html.Split(new[] { text }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void DropDownListsDistinctLocationsSortedAndSelectsTheQueriedOne()
        {
            string html = site.Render(List);
            // Removing "\r" lets the expected "\n\t\t" separators match whatever line ending the
            // page was rendered with.
            Assert.Contains("<option value=\"Berlin\">Berlin</option>\n\t\t<option value=\"London\">London</option>\n\t\t<option value=\"Paris\">Paris</option>", html.Replace("\r", ""));
            Assert.Contains("title=\"Berlin Day\"", html);

            html = site.Render(List, "Location=Paris");
            Assert.Contains("<option selected=\"selected\" value=\"Paris\">", html);
            Assert.Contains("document.location= url + '?Location='+encodeURIComponent(dl.value)", html);

            html = site.Render("HolidayScheduleListName='Empty Schedule'");
            Assert.DoesNotContain("<option", html);
            Assert.Contains("id=\"Part_calCalendar1\"", html);
        }

        [Fact]
        public void MarksHolidaysOfTheSelectedLocationOnly()
        {
            string html = site.Render(List, "Location=London");
            Assert.Contains("title=\"London Day\" align=\"center\" style=\"background-color:LightGrey;border-width:1px;border-style:solid;color:Red;width:14%;background-color:BurlyWood;color:White;\"", html);
            // London has only the holiday on the 10th, so exactly one cell carries the holiday
            // colour.
            Assert.Equal(1, Count(html, "BurlyWood"));
            Assert.DoesNotContain("Paris Day", html);
        }

        [Fact]
        public void OtherLanguagesShowTheChineseTitle()
        {
            Assert.Contains("title=\"伦敦节\"", site.Render(List, "Location=London", 2052));
            // Paris Day has no TitleInChinese, yet its day is still marked.
            Assert.Contains("background-color:BurlyWood", site.Render(List, "Location=Paris", 2052));
        }

        [Fact]
        public void MissingDateColumnIsLoggedAndMarksNoDay()
        {
            // "Date" is not among the list's fields, where the date is stored as
            // Holiday_x0020_Date.
            string html = site.Render(List + " HolidayDateFilterSiteColumn='Date'");
            Assert.Contains("Date site column not found.", site.EventLog());
            Assert.DoesNotContain("BurlyWood", html);
            Assert.DoesNotContain("title=", html);
        }

        [Fact]
        public void WithoutListNameAsksForConfiguration()
        {
            string html = site.Render("");
            Assert.Contains("<option value=\"Configure WebPart\">Configure WebPart</option>", html);
            Assert.Contains("id=\"Part_calCalendar1\"", html);
        }

        [Fact]
        public void PropertiesReachTheCalendarWithNegativeSizesAsZero()
        {
            string html = site.Render(List + " calTableHeight='300' calTableWidth='400' calCellPadding='-3' calCellSpacing='-2' calBorderWidth='-1'"
                + " calBorderColor='Green' calTitleBackColor='Navy' calTitleForeColor='Yellow' calDayHeaderBackColor='Silver' calWeekEndBackColor='Orange'"
                + " calHolidayBackColor='Pink' calHolidayForeColor='Purple'");
            // The negative padding, spacing and border width all come out as 0 in the rendered
            // table.
            Assert.Contains("cellspacing=\"0\" cellpadding=\"0\" id=\"Part_calCalendar1\" style=\"border-color:Green;border-width:0px;height:300px;width:400px;", html);
            Assert.Contains("<table style=\"background-color:Navy;color:Yellow;width:100%;\">", html);
            Assert.Contains("<th abbr=\"Monday\" scope=\"col\" align=\"center\" style=\"background-color:Silver;", html);
            Assert.Contains("border-width:0px;color:Red;width:14%;background-color:Pink;color:Purple;", html);
            Assert.Contains("background-color:Orange;", html);
        }

        [Fact]
        public void MissingListIsLoggedAndFailsTheRequest()
        {
            string html = site.Render("HolidayScheduleListName='Nowhere'");
            // The log is shared by the whole class, so this finds "Nowhere" wherever it was
            // written during the run.
            Assert.Contains("Nowhere", site.EventLog());
            Assert.DoesNotContain("Part_calCalendar1", html);
        }
    }
}
