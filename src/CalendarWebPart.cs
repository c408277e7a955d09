/*
 * Renders a SharePoint web part with a location drop-down above a month calendar that highlights
 * holidays taken from a list in the site collection's root web. CreateChildControls builds the
 * drop-down and a MyCalendar. OnPreRender then registers the script that reloads the page with a
 * Location query parameter and copies that parameter into strLocation. It fills the drop-down with
 * the list's distinct Location values and hands the web part to cal.RefreshControl, so the
 * calendar takes on the personalizable look settings. RenderContents writes the drop-down and then
 * the calendar, and each stage writes failures to the Windows Application event log before
 * rethrowing.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Data;


namespace wpCalendar
{
    [Guid("66BA4A74-BC89-454f-B753-6E1130AC83AD")]
    public class CalendarWebPart : WebPart
    {

        /// <summary>
        /// Location that holidays are filtered by; MyCalendar.OnDayRender reads this public field
        /// for each day cell. It comes from the Location query parameter, or getListItems sets it
        /// to the first drop-down entry when nothing usable was passed.
        /// </summary>
        public string strLocation = string.Empty;

        /// <summary>
        /// Both controls are created in CreateChildControls and used directly by OnPreRender and
        /// getListItems without calling EnsureChildControls there, so they must exist before
        /// prerender runs.
        /// </summary>
        DropDownList ddlLocation;
        MyCalendar cal;


        /// <summary>
        /// Empty until an editor sets it, and empty means no list lookup at all: the drop-down
        /// shows a placeholder and the calendar skips holiday queries.
        /// </summary>
        private string strHolidayScheduleListName = string.Empty;

        /// <summary>
        /// User-scoped personalization stores a separate value per user, and WebBrowsable exposes
        /// the property in the web part editor pane.
        /// </summary>
        [WebBrowsable(true),Personalizable(PersonalizationScope.User),WebDisplayName("List Name: e.g. Holiday Schedule"), WebDescription("Please input the holiday schedule list name. (e.g. Holiday Schedule)"), Category("Source"), FriendlyName("List Name")]
        public string HolidayScheduleListName
        {
            get
            { return strHolidayScheduleListName; }
            set { strHolidayScheduleListName = value; }
        }

        /// <summary>
        /// Internal field name used as the FieldRef in MyCalendar's per-day query, where _x0020_ is
        /// SharePoint's encoding of a space; if it is set to empty, MyCalendar writes this default
        /// back.
        /// </summary>
        private string strHolidayDateFilterSiteColumn = "Holiday_x0020_Date";
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Name of the Date Filter Site Column. e.g. Holiday_x0020_Date."), WebDescription("Exact site column name."), Category("Source"), FriendlyName("Date Column Name")]
        public string  HolidayDateFilterSiteColumn
        {
            get { return strHolidayDateFilterSiteColumn; }
            set { strHolidayDateFilterSiteColumn = value; }
        }

        /// <summary>
        /// Height and width reach the calendar through the int-to-Unit conversion, so they are
        /// pixel sizes.
        /// </summary>
        private int TableHeight = 100;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Calendar Height"), WebDescription("Enter a value"), Category("Look & Feel"), XmlElement(ElementName = "calTableHeight"), FriendlyName("Calendar Height")]
        public int calTableHeight
        {
            get { return TableHeight; }
            set { TableHeight = value; }
        }

        private int TableWidth = 250;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Calendar Width"), WebDescription("Enter a value"), Category("Look & Feel"), XmlElement(ElementName = "calTableWeidth"), FriendlyName("Calendar Width")]
        public int calTableWidth
        {
            get { return TableWidth; }
            set { TableWidth = value; }
        }

        /// <summary>
        /// Negative padding or spacing is replaced by 0 in RefreshControl before it reaches the
        /// calendar; the stored value itself is left as entered.
        /// </summary>
        private int CellPadding = 5;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Cell Padding"), WebDescription("Enter a value"), Category("Look & Feel"), XmlElement(ElementName = "calCellPadding"), FriendlyName("Cell Padding")]
        public int calCellPadding
        {
            get { return CellPadding; }
            set { CellPadding = value; }
        }

        private int CellSpacing = 2;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Cell Spacing"), WebDescription("Enter a value"), Category("Look & Feel"), XmlElement(ElementName = "calCellSpacing"), FriendlyName("Cell Spacing")]
        public int calCellSpacing
        {
            get { return CellSpacing; }
            set { CellSpacing = value; }
        }

        /// <summary>
        /// All KnownColor settings are turned into colours with Color.FromKnownColor in MyCalendar,
        /// either on the calendar's styles or on individual day cells.
        /// </summary>
        private KnownColor TableBorderColor = KnownColor.White;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Border Color"), WebDescription("Enter a Color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Border Color")]
        public KnownColor calBorderColor
        {
            get { return TableBorderColor; }
            set { TableBorderColor = value; }
        }

        /// <summary>
        /// Used for the calendar border and again for every day cell's border; RefreshControl
        /// overwrites a negative value here with 0, so both places see the same width.
        /// </summary>
        private int intBorderWidth = 1;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Border Width"), WebDescription("Enter the border width in unit"), Category("Look & Feel"), XmlElement(ElementName = "calBorderWidth"), FriendlyName("Border Width")]
        public int calBorderWidth
        {
            get { return intBorderWidth; }
            set { intBorderWidth = value; }
        }

        private KnownColor TitleBackColor = KnownColor.Black;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Title Back Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Title Back Color")]
        public KnownColor calTitleBackColor
        {
            get { return TitleBackColor; }
            set { TitleBackColor = value; }
        }

        private KnownColor TitleForeColor = KnownColor.White;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Title Fore Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Title Fore Color")]
        public KnownColor calTitleForeColor
        {
            get { return TitleForeColor; }
            set { TitleForeColor = value; }
        }

        private KnownColor NextPrevBackColor = KnownColor.Black;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Next Previous Back Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Next Previous Back Color")]
        public KnownColor calNextPrevBackColor
        {
            get { return NextPrevBackColor; }
            set { NextPrevBackColor = value; }
        }

        private KnownColor NextPrevForeColor = KnownColor.White;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Next Previous Fore Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Next Previous Fore Color")]
        public KnownColor calNextPrevForeColor
        {
            get { return NextPrevForeColor; }
            set { NextPrevForeColor = value; }
        }

        private KnownColor DayHeaderBackColor = KnownColor.White;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Day Header Back Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Day Header Back Color")]
        public KnownColor calDayHeaderBackColor
        {
            get { return DayHeaderBackColor; }
            set { DayHeaderBackColor = value; }
        }

        private KnownColor DayHeaderForeColor = KnownColor.Black;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Day Header Fore Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Day Header Fore Color")]
        public KnownColor calDayHeaderForeColor
        {
            get { return DayHeaderForeColor; }
            set { DayHeaderForeColor = value; }
        }

        /// <summary>
        /// Today's colours are applied first in OnDayRender, so weekend, other-month or holiday
        /// colours replace them on such a day, while the bold font stays.
        /// </summary>
        private KnownColor TodayBackColor = KnownColor.Blue;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Today Back Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Today Back Color")]
        public KnownColor calTodayBackColor
        {
            get { return TodayBackColor; }
            set { TodayBackColor = value; }
        }

        private KnownColor TodayForeColor = KnownColor.Red;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Today Fore Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Today Fore Color")]
        public KnownColor calTodayForeColor
        {
            get { return TodayForeColor; }
            set { TodayForeColor = value; }
        }

        private KnownColor DayBackColor = KnownColor.LightGray;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Day Back Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Day Back Color")]
        public KnownColor calDayBackColor
        {
            get { return DayBackColor; }
            set { DayBackColor = value; }
        }

        private KnownColor DayForeColor = KnownColor.Red;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Day Fore Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Day Fore Color")]
        public KnownColor calDayForeColor
        {
            get { return DayForeColor; }
            set { DayForeColor = value; }
        }

        /// <summary>
        /// Applies to days from the adjacent months shown in the grid, both through
        /// OtherMonthDayStyle and again per cell in OnDayRender.
        /// </summary>
        private KnownColor RestDayBackColor = KnownColor.Black;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Other Days Back Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Other Days Back Color")]
        public KnownColor calRestDayBackColor
        {
            get { return RestDayBackColor; }
            set { RestDayBackColor = value; }
        }

        private KnownColor RestDayForeColor = KnownColor.Black;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Other Days Fore Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Other Days Fore Color")]
        public KnownColor calRestDayForeColor
        {
            get { return RestDayForeColor; }
            set { RestDayForeColor = value; }
        }

        private KnownColor WeekEndBackColor = KnownColor.Black;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Weekend Back Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Weekend Back Color")]
        public KnownColor calWeekEndBackColor
        {
            get { return WeekEndBackColor; }
            set { WeekEndBackColor = value; }
        }

        private KnownColor WeekEndForeColor = KnownColor.White;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Weekend Fore Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Weekend Fore Color")]
        public KnownColor calWeekEndForeColor
        {
            get { return WeekEndForeColor; }
            set { WeekEndForeColor = value; }
        }

        /// <summary>
        /// Applied only to day cells for which the per-day list query returns at least one item for
        /// the current location.
        /// </summary>
        private KnownColor HolidayBackColor = KnownColor.BurlyWood;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Holiday Back Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Holiday Back Color")]
        public KnownColor calHolidayBackColor
        {
            get { return HolidayBackColor; }
            set { HolidayBackColor = value; }
        }

        private KnownColor HolidayForeColor = KnownColor.White;
        [WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Holiday Fore Color"), WebDescription("Enter a color value"), Category("Look & Feel"), XmlElement(typeof(KnownColor)), FriendlyName("Holiday Fore Color")]
        public KnownColor calHolidayForeColor
        {
            get { return HolidayForeColor; }
            set { HolidayForeColor = value; }
        }

        string strHref = string.Empty;
    

        /// <summary>
        /// constructor function
        /// </summary>
        public CalendarWebPart()
        {
            // Exporting the web part includes all its properties, not only those safe to export by
            // default.
            this.ExportMode = WebPartExportMode.All;
        }

        /// <summary>
        /// Mono's WebPart.Direction throws NotImplementedException, and Panel reads it on every render.
        /// </summary>
        public override ContentDirection Direction
        {
            // Keeping the value in view state lets a direction that was set survive postbacks;
            // before anything is set, NotSet is returned.
            get { object direction = ViewState["Direction"]; return direction == null ? ContentDirection.NotSet : (ContentDirection)direction; }
            set { ViewState["Direction"] = value; }
        }

        protected override void OnPreRender(EventArgs e)
        {
            try
            {
                // Base prerender runs first, before the script is registered and the list is read.
                base.OnPreRender(e);

                // The key check registers the script only once per page under the key
                // "OnChangeDD".
                if (!Page.ClientScript.IsClientScriptBlockRegistered("OnChangeDD"))
                {

                    // Drops the existing query string and reloads the page with only Location set,
                    // so any other parameters are lost. The value is URL-encoded, so a location
                    // such as "A & B" arrives whole.
                    string myClientScript = @"function dl_onchange() {  
                    var dl=document.getElementById('"+ ddlLocation.ClientID + @"');
                    var url = document.URL;
                    if (url.indexOf('?') > 0) url = url.substr(0, url.indexOf('?'));
                    document.location= url + '?Location='+encodeURIComponent(dl.value);}";
                    // The last argument makes ASP.NET wrap the code in script tags.
                    Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "OnChangeDD", myClientScript, true);
                }


                // Only read when there is some query string; if other parameters are present but
                // Location is not, the indexer gives null, which getListItems treats the same as
                // empty.
                if (System.Web.HttpContext.Current.Request.QueryString.Count > 0)
                {
                    strLocation = System.Web.HttpContext.Current.Request.QueryString["Location"];
                }

                // Must follow the query-string read, because getListItems either defaults
                // strLocation or selects the matching entry based on it.
                getListItems();
                // Called on each prerender, so changed personalization values take effect on the
                // next request; the calendar reads the web part's settings only through this call.
                cal.RefreshControl(this);


                
            }
            catch (Exception e1)
            {
                // Logged first so the message is kept even though rethrowing lets the failure
                // reach the page.
                LogMessage(e1.Message);     
                throw e1;
            }
        }



        protected override void CreateChildControls()
        {
            try
            {
                ddlLocation = new DropDownList();
                // A fixed ID keeps the ClientID that the prerender script looks up stable.
                ddlLocation.ID = "myDropDown";
                // A change in selection is handled on the client by navigating to a new URL, not
                // by a postback, so no server-side change event is wired.
                ddlLocation.Attributes.Add("onchange", "dl_onchange();");
                Controls.Add(ddlLocation);

                cal = new MyCalendar();
                cal.ID = "calCalendar1";
                // The calendar gets its appearance only later, from RefreshControl in OnPreRender.
                Controls.Add(cal);
            }
            catch (Exception e)
            {
                LogMessage(e.Message);
                throw e;

            }

        }


        protected override void RenderContents(HtmlTextWriter writer)
        {
            try
            {
                // Makes sure the child controls exist if rendering is reached without them having
                // been created.
                this.EnsureChildControls();
                // Drop-down first, so it appears above the calendar.
                ddlLocation.RenderControl(writer);                                
                cal.RenderControl(writer);
            }
            catch (Exception e)
            {
                LogMessage(e.Message);
                throw e;
            }
        }


        private void getListItems()
        {
            try
            {
                // Null and empty list names are treated alike: one placeholder entry, and no
                // query.
                if (HolidayScheduleListName == null || HolidayScheduleListName == string.Empty)
                {
                    ddlLocation.Items.Clear();
                    ddlLocation.Items.Add("Configure WebPart");
                    return;
                }
                                            

                SPSite site = SPContext.Current.Site;                
                // The list is looked up by title in the root web of the current site collection,
                // not in the current web; an unknown title makes the indexer throw, which lands in
                // the catch below.
                SPList holidayList = site.RootWeb.Lists[HolidayScheduleListName];
                SPQuery query = new SPQuery();
                query.ExpandRecurrence = true;
                // Sorting on Location puts the drop-down in that order, and restricting ViewFields
                // limits the returned columns to Location.
                query.Query = "<OrderBy><FieldRef Name='Location'/></OrderBy>";
                query.ViewFields = "<FieldRef Name='Location' />";
                SPListItemCollection colListItems = holidayList.GetItems(query);
                // GetDataTable returns null when the list holds no items.
                DataTable dtItems = colListItems.GetDataTable();

                // ToTable with distinct set to true collapses repeated locations: rows Paris,
                // Paris, Rome become Paris, Rome. An empty list gives an empty table and so an
                // empty drop-down.
                DataTable dtLocation = dtItems == null ? new DataTable() : new DataView(dtItems).ToTable(true, new string[] { "Location" });

                // Cleared before refilling so items kept in view state from an earlier request are
                // not duplicated.
                ddlLocation.Items.Clear();
                foreach (DataRow item in dtLocation.Rows)
                {
                    // Column 0 is the only column of the distinct table, Location.
                    ddlLocation.Items.Add(item[0].ToString());
                }

                if (ddlLocation.Items.Count > 0)
                {
                    // With no location requested, the first entry becomes the filter; it isn't
                    // marked selected, but a drop-down with no selection shows its first item
                    // anyway.
                    if (strLocation == null || strLocation == "")  
                        strLocation = ddlLocation.Items[0].Text;
                    else
                    {
                        // An exact value match is needed; an unknown location leaves the drop-down
                        // on its default while strLocation keeps the unknown value, so the
                        // calendar finds no holidays for it.
                        ListItem selectedItem = ddlLocation.Items.FindByValue(strLocation);
                        if (selectedItem != null) selectedItem.Selected = true;
                    }
                }

                dtLocation = null;

           }
            catch (Exception e)
            {
                LogMessage(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Shared by both classes; runs with elevated privileges so the event source can be created
        /// and written under the application pool identity. On first use it creates the source
        /// "calCalendar" in the Application log.
        /// </summary>
        public static void LogMessage(string errormsg)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                if (!System.Diagnostics.EventLog.SourceExists("calCalendar"))
                {
                    System.Diagnostics.EventLog.CreateEventSource("calCalendar", "Application");
                }
                System.Diagnostics.EventLog.WriteEntry("calCalendar", errormsg, System.Diagnostics.EventLogEntryType.Error);
            }
            );
        }

    }
}
