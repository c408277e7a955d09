/*
 * An ASP.NET Calendar that takes its look from the owning web part and marks holidays for the
 * selected location. RefreshControl must run before rendering, because it stores the parent and
 * the list name that OnDayRender depends on. OnDayRender runs for each day cell and colours it by
 * priority: today, then weekend, then other month, then holiday. For the holiday check it queries
 * the list for items whose date column equals that day and whose Location equals the parent's
 * strLocation.
 */
using System;
using System.Globalization;
using System.Web.UI.WebControls;
using System.Drawing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace wpCalendar
{
    public class MyCalendar : System.Web.UI.WebControls.Calendar
    {
        /// <summary>
        /// Copied from the parent in RefreshControl; while empty, OnDayRender stops before any list
        /// query.
        /// </summary>
        string HolidayScheduleListName = string.Empty;
        /// <summary>
        /// Null until RefreshControl runs; OnDayRender dereferences it for every cell.
        /// </summary>
        CalendarWebPart oParent;

        public void RefreshControl(CalendarWebPart calParent)
        {
            try
            {
                oParent = calParent;
                
                #region change calendar layout
                // Weeks start on Monday whatever the site's culture is.
                FirstDayOfWeek = System.Web.UI.WebControls.FirstDayOfWeek.Monday;
                ShowNextPrevMonth = true;
                HolidayScheduleListName = oParent.HolidayScheduleListName;
                this.Height = oParent.calTableHeight;
                this.Width = oParent.calTableWidth;
                CellPadding = oParent.calCellPadding < 0 ? 0 : oParent.calCellPadding;
                CellSpacing = oParent.calCellSpacing < 0 ? 0 : oParent.calCellSpacing;
                // Written back to the parent so that OnDayRender's per-cell border uses the same
                // clamped width.
                if (oParent.calBorderWidth < 0) oParent.calBorderWidth = 0;
                this.BorderWidth = new Unit(oParent.calBorderWidth);                
                NextPrevStyle.BackColor = Color.FromKnownColor(oParent.calNextPrevBackColor);
                NextPrevStyle.ForeColor = Color.FromKnownColor(oParent.calNextPrevForeColor);
                this.BorderColor = Color.FromKnownColor(oParent.calBorderColor);
                TitleStyle.BackColor = Color.FromKnownColor(oParent.calTitleBackColor);
                TitleStyle.ForeColor = Color.FromKnownColor(oParent.calTitleForeColor);
                DayHeaderStyle.BackColor = Color.FromKnownColor(oParent.calDayHeaderBackColor); 
                DayHeaderStyle.ForeColor = Color.FromKnownColor(oParent.calDayHeaderForeColor);
                DayStyle.BackColor = Color.FromKnownColor(oParent.calDayBackColor);
                DayStyle.ForeColor = Color.FromKnownColor(oParent.calDayForeColor);            
                OtherMonthDayStyle.ForeColor = Color.FromKnownColor(oParent.calRestDayForeColor);
                OtherMonthDayStyle.BackColor = Color.FromKnownColor(oParent.calRestDayBackColor);

            #endregion
            }
            catch (Exception e)
            {
                CalendarWebPart.LogMessage(e.Message);
                throw e;
            }
        }

        protected override void OnDayRender(TableCell cell, CalendarDay day)
        {
            try
            {
                // Cleared so a cell only gets a tooltip when a holiday item matches.
                cell.ToolTip = string.Empty;
                cell.BorderWidth = new Unit(oParent.calBorderWidth);
                if (day.IsToday)
                {
                    cell.Font.Bold = true;
                    cell.BackColor = Color.FromKnownColor(oParent.calTodayBackColor);
                    cell.ForeColor = Color.FromKnownColor(oParent.calTodayForeColor);
                }
                                
                // Each later block replaces earlier colours: a Saturday that is today ends up with
                // weekend colours but stays bold.
                if (day.IsWeekend)
                {
                    cell.BackColor = Color.FromKnownColor(oParent.calWeekEndBackColor);
                    cell.ForeColor = Color.FromKnownColor(oParent.calWeekEndForeColor);
                }

                if (day.IsOtherMonth)
                {
                    cell.BackColor = Color.FromKnownColor(oParent.calRestDayBackColor);
                    cell.ForeColor = Color.FromKnownColor(oParent.calRestDayForeColor);
                }

                if (HolidayScheduleListName == null || HolidayScheduleListName == string.Empty)
                {
                    return;
                }

                // This web is used only to read its language for choosing the tooltip column.
                SPWeb web = SPControl.GetContextWeb(Context);

                SPSite site = SPContext.Current.Site;
                SPList holidayList = site.RootWeb.Lists[HolidayScheduleListName];

                // An empty column name is reset on the parent itself, so later cells and requests
                // use the default.
                if (oParent.HolidayDateFilterSiteColumn == null || oParent.HolidayDateFilterSiteColumn == "") 
                    oParent.HolidayDateFilterSiteColumn = "Holiday_x0020_Date";

                // A missing column is logged and the cell keeps its non-holiday colours; this
                // happens for every day cell, so one render logs it once per cell shown.
                bool isFieldexists = holidayList.Fields.ContainsField(oParent.HolidayDateFilterSiteColumn);

                if (!isFieldexists)
                {
                    CalendarWebPart.LogMessage(oParent.HolidayDateFilterSiteColumn + " site column not found.");
                    return;
                }
                SPQuery query = new SPQuery();
                query.ExpandRecurrence = true;
                
               // The day is matched at midnight UTC in ISO form, for example 2 March becomes
               // 2024-03-02T00:00:00Z when the year is 2024.
               query.Query = "<Where><And><Eq><FieldRef Name='" + oParent.HolidayDateFilterSiteColumn
                    + "'/><Value Type='DateTime'>" + day.Date.ToString("yyyy-MM-dd")
                    + "T00:00:00Z</Value></Eq>";
                
                // SecurityElement.Escape turns characters such as & and < into XML entities, so a
                // location like "A & B" doesn't break the query markup.
                query.Query += "<Eq><FieldRef Name='Location'/><Value Type='Text'>" 
                    + System.Security.SecurityElement.Escape(oParent.strLocation) + "</Value></Eq>";
                
                query.Query += "</And></Where>";


                SPListItemCollection colListItems;

                // A failed query is logged but not rethrown, so one bad day cell doesn't stop the
                // calendar from rendering; the cell keeps its earlier colours.
                try
                {
                    // One list query is made per day cell.
                    colListItems = holidayList.GetItems(query);
                    foreach (SPListItem item in colListItems)
                    {
                        // LCID 1033 reads Title; any other web language reads TitleInChinese. With
                        // several matches, the last item's tooltip wins. An empty title leaves no tooltip.
                        if (web.Language.ToString() == "1033") 
                            cell.ToolTip = Convert.ToString(item["Title"]); 
                        else cell.ToolTip = Convert.ToString(item["TitleInChinese"]);

                        cell.BackColor = Color.FromKnownColor(oParent.calHolidayBackColor);
                        cell.ForeColor = Color.FromKnownColor(oParent.calHolidayForeColor);
                    }
                }
                catch (Exception e)
                {
                    CalendarWebPart.LogMessage(e.Message);
                }

            }
            catch (Exception e)
            {
                CalendarWebPart.LogMessage(e.Message);
                throw e;
            }
            finally
            {
                // Mono's Calendar applies its day styles after OnDayRender, over the cell's colours;
                // the same colours in the style attribute render after them and so still win.
                if (!cell.BackColor.IsEmpty) cell.Style["background-color"] = ColorTranslator.ToHtml(cell.BackColor);
                if (!cell.ForeColor.IsEmpty) cell.Style["color"] = ColorTranslator.ToHtml(cell.ForeColor);
            }
        }


    
    }
}
