// Stand-in for the SharePoint object model, which hosts this web part and cannot be had here. It holds
// only the members that src/ calls. A site's content (the root web's language, its lists, their fields
// and items) is read from the XML file named by the appSettings key "SharePointSiteFile", and the CAML
// that src/ sends (<Where> with <And> and <Eq>, <OrderBy>) is evaluated against it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        SPSite site;

        public static SPContext Current
        {
            get { return GetContext(HttpContext.Current); }
        }

        /// <summary>
        /// One context per request; the site file is read on its first use.
        /// </summary>
        internal static SPContext GetContext(HttpContext context)
        {
            SPContext current = (SPContext)context.Items[typeof(SPContext)];
            if (current == null)
            {
                current = new SPContext();
                current.site = new SPSite(XElement.Load(context.Server.MapPath(WebConfigurationManager.AppSettings["SharePointSiteFile"])));
                context.Items[typeof(SPContext)] = current;
            }
            return current;
        }

        public SPSite Site
        {
            get { return site; }
        }
    }

    public class SPSite
    {
        SPWeb rootWeb;

        internal SPSite(XElement web)
        {
            rootWeb = new SPWeb(web);
        }

        public SPWeb RootWeb
        {
            get { return rootWeb; }
        }
    }

    public class SPWeb
    {
        XElement web;

        internal SPWeb(XElement web)
        {
            this.web = web;
        }

        /// <summary>
        /// The LCID of the web's language, e.g. 1033 for English.
        /// </summary>
        public uint Language
        {
            get { return (uint)web.Attribute("Language"); }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(web); }
        }
    }

    public class SPListCollection
    {
        XElement web;

        internal SPListCollection(XElement web)
        {
            this.web = web;
        }

        public SPList this[string strListName]
        {
            get
            {
                XElement list = web.Elements("List").FirstOrDefault(l => (string)l.Attribute("Title") == strListName);
                if (list == null)
                    throw new ArgumentException("List '" + strListName + "' does not exist at this site.");
                return new SPList(list);
            }
        }
    }

    public class SPList
    {
        XElement list;

        internal SPList(XElement list)
        {
            this.list = list;
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(list); }
        }

        /// <summary>
        /// Items that meet the query's Where clause, in the order of its OrderBy clause.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement caml = XElement.Parse("<Query>" + query.Query + "</Query>");
            IEnumerable<XElement> items = list.Elements("Item");
            XElement where = caml.Element("Where");
            if (where != null)
                items = items.Where(item => Matches(where.Elements().Single(), item));
            XElement orderBy = caml.Element("OrderBy");
            if (orderBy != null)
            {
                string field = (string)orderBy.Element("FieldRef").Attribute("Name");
                items = items.OrderBy(item => (string)item.Attribute(field), StringComparer.Ordinal);
            }
            List<string> viewFields = XElement.Parse("<ViewFields>" + query.ViewFields + "</ViewFields>")
                .Elements("FieldRef").Select(f => (string)f.Attribute("Name")).ToList();
            return new SPListItemCollection(items.ToList(), viewFields);
        }

        static bool Matches(XElement condition, XElement item)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(c => Matches(c, item));
                case "Eq":
                    string actual = (string)item.Attribute((string)condition.Element("FieldRef").Attribute("Name"));
                    XElement value = condition.Element("Value");
                    if (actual == null)
                        return false;
                    // A DateTime value matches on the date alone.
                    if ((string)value.Attribute("Type") == "DateTime")
                        return ParseDate(actual) == ParseDate(value.Value);
                    return actual == value.Value;
                default:
                    throw new NotSupportedException("CAML element " + condition.Name + " is not supported.");
            }
        }

        static DateTime ParseDate(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Date;
        }
    }

    public class SPFieldCollection
    {
        XElement list;

        internal SPFieldCollection(XElement list)
        {
            this.list = list;
        }

        public bool ContainsField(string fieldName)
        {
            return list.Elements("Field").Any(f => (string)f.Attribute("Name") == fieldName);
        }
    }

    public class SPQuery
    {
        public bool ExpandRecurrence { get; set; }
        public string Query { get; set; }
        public string ViewFields { get; set; }
    }

    public class SPListItemCollection : IEnumerable
    {
        List<XElement> items;
        List<string> viewFields;

        internal SPListItemCollection(List<XElement> items, List<string> viewFields)
        {
            this.items = items;
            this.viewFields = viewFields;
        }

        public IEnumerator GetEnumerator()
        {
            return items.Select(item => new SPListItem(item)).GetEnumerator();
        }

        /// <summary>
        /// The items as rows with one column per view field; null when nothing matched, as in SharePoint.
        /// </summary>
        public DataTable GetDataTable()
        {
            if (items.Count == 0)
                return null;
            DataTable table = new DataTable();
            foreach (string field in viewFields)
                table.Columns.Add(field);
            foreach (XElement item in items)
                table.Rows.Add(viewFields.Select(field => (object)(string)item.Attribute(field)).ToArray());
            return table;
        }
    }

    public class SPListItem
    {
        XElement item;

        internal SPListItem(XElement item)
        {
            this.item = item;
        }

        public object this[string fieldName]
        {
            get { return (string)item.Attribute(fieldName); }
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// There is no other identity to run as here, so the code runs as the caller.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class SPControl
    {
        public static SPWeb GetContextWeb(HttpContext context)
        {
            return SPContext.GetContext(context).Site.RootWeb;
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// The name a property shows under in the host's tool pane.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }
}
