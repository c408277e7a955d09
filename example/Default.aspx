<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="wpCalendar" Assembly="wpCalendar" %>
<html>
<head><title>Holiday calendar</title></head>
<body>
    <form runat="server">
        <wp:CalendarWebPart ID="Calendar" runat="server" HolidayScheduleListName="Holiday Schedule" />
    </form>
</body>
</html>
