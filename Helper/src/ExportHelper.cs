/*
 * Streams DataTables and GridViews to the browser as Excel, Word, plain-text CSV or HTML
 * downloads, and turns a GridView back into a DataTable. The DataTable Excel and Word exports
 * share one path: the format method stores an extension and content type in the request's Items,
 * then ExportFromDataTable reads them back, builds markup with ToHtml, writes it after
 * EncodingMeta and ends the response. GridView exports render the control's own markup instead.
 * GridViewExportHandler swaps input controls inside a grid for Literals holding their text, which
 * ToDataTable relies on. Each method that writes a response calls Response.End, so nothing after
 * it in that request runs.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// ExportHelper is a static class to handle export from different sources, and formats.
/// It handles web controls and datatables.
/// Formats are: Excel, Word, Html, Csv
/// It doesn't need to purge data or remove invisible columns, it handles them.
/// </summary>
public static class ExportHelper {
    
    #region Constants and Fields
        private const bool mKolonAdiniYaz = true;
        /// <summary>
        /// Header size for the DataTable ToWord overloads. ToHtml always writes the size as px, so
        /// this 12 becomes "font-size: 12px".
        /// </summary>
        private const int BASLIK_BOYUTU_PT = 12;
        /// <summary>
        /// Header size for the ToHtml and DataTable ToExcel overloads that take no size, written as
        /// 16px.
        /// </summary>
        private const int BASLIK_BOYUTU_PX = 16;
        /// <summary>
        /// ExportFromDataTable writes this before the table markup. It names fixed charsets
        /// whatever DefaultEncoding is set to.
        /// </summary>
        public const string EncodingMeta = @"<META HTTP-EQUIV='Content-Type' CONTENT='text/html; charset=windows-1254'/>
                                              <META HTTP-EQUIV='Content-Type' CONTENT='text/html; charset=ISO-8859-9'/>";
        private const string TableTag = @"<table id='tableHtmlData' width='100%' style='height:20px;'>{0}</table>";
        /// <summary>
        /// Defaults for the shorter ToCsv overloads: "txt" extension, CRLF between rows and a comma
        /// between fields.
        /// </summary>
        private const string uzanti = "txt";
        private const string ayrac = "\r\n";
        private const string belirtec = ",";
        /// <summary>
        /// Static, so it is shared by every request in the process. Setting DefaultEncoding changes
        /// the charset of every later export, not just the current one.
        /// </summary>
        private static Encoding mDefaultEncoding = Encoding.Default;
    #endregion

    #region Properties

        /// <summary>
        /// Set just before ExportFromDataTable runs and kept in the current request's items, so
        /// concurrent ToExcel and ToWord requests each keep their own extension and content type.
        /// </summary>
        private static string Extention { get { return (string)HttpContext.Current.Items["ExportHelper.Extention"]; } set { HttpContext.Current.Items["ExportHelper.Extention"] = value; } }
        /// <summary>
        /// Holds only the subtype, such as "vnd.ms-excel". ExportFromDataTable adds the
        /// "application/" prefix.
        /// </summary>
        private static string ContentType { get { return (string)HttpContext.Current.Items["ExportHelper.ContentType"]; } set { HttpContext.Current.Items["ExportHelper.ContentType"] = value; } }
        /// <summary>
        /// Used as Charset and ContentEncoding by most exports. The Excel overload that takes a
        /// Page also writes this encoding's preamble.
        /// </summary>
        public static Encoding DefaultEncoding
        {
            get
            {
                return mDefaultEncoding;
            }
            set
            {
                mDefaultEncoding = value;
            }
        }
    #endregion

    #region .ToHtml <extender method>

        /// <summary>
        /// Needs Extention and ContentType to be set earlier in the same request, as ToExcel and
        /// ToWord do. Otherwise the file name ends in a bare dot and the type is "application/".
        /// For example, ToExcel(dt, "report") sends "attachment; filename=report.xls" as
        /// application/vnd.ms-excel.
        /// </summary>
        private static void ExportFromDataTable(DataTable pDataTable, string pFileName, bool pWriteColumnName, string pHeader, int pHeaderSize, bool pUseDefaultCss)
        {
            HttpResponse response = HttpContext.Current.Response;
            // Drops any page output already buffered, so the download holds only the export.
            response.Clear();
            response.Charset = DefaultEncoding.WebName;
            response.ContentEncoding = DefaultEncoding;
            response.AppendHeader("content-disposition", string.Format("attachment; filename={0}.{1}", pFileName, Extention));
            response.ContentType =  string.Format("application/{0}", ContentType);

            string cHtml = ToHtml(pDataTable, pWriteColumnName, pHeader, pHeaderSize, pUseDefaultCss);

            // The meta tags come first so the program opening the file finds the charset before
            // the table.
            response.Write(EncodingMeta + cHtml);
            response.End();
        }
        public static string ToHtml(this DataTable pDataTable)
        {
            // Defaults: captions on, no header, 16px header size, no inline colours.
            return ToHtml(pDataTable, true, string.Empty, BASLIK_BOYUTU_PX, false);
        }
        public static string ToHtml(this DataTable pDataTable, bool pWriteColumnName, string pHeader, int pHeaderSize)
        {
            return ToHtml(pDataTable, pWriteColumnName, pHeader, pHeaderSize, false);
        }
        /// <summary>
        /// Builds one string: an optional bold header, then a table with one caption row and one
        /// row per DataRow. Values pass through Convert.ToString, so DBNull becomes an empty cell,
        /// and then through HtmlEncode. A table with no rows still gives its caption row when
        /// pWriteColumnName is true.
        /// </summary>
        public static string ToHtml(this DataTable pDataTable, bool pWriteColumnName, string pHeader, int pHeaderSize, bool pUseDefaultCss)
        {
            string cRet = string.Empty,
                           tabloHtml = string.Empty,
                           cols = string.Empty,
                           cHeader = string.Empty;

            string tdHeader = "<td>";
            
            string tdInterior = string.Empty,
            tdInteriorFirst = "<td>",
                    tdInteriorSecond = "<td>";

            // With CSS off, every cell is a bare td, so header and data cells look the same.
            if (pUseDefaultCss)
            {
                tdHeader = "<td style='background-color:#3499cd; color:White; font-weight: bold;'>";

                tdInteriorFirst = "<td style='background-color:White; color:Black;'>";
                tdInteriorSecond = "<td style='background-color:#ebf4fa; color:Black;'>";
            }

            // Uses Caption, which DataColumn falls back to ColumnName for when no caption is set.
            // Captions are HTML-encoded like the values.
            if (pWriteColumnName)
                cols = "<tr>" +
                       string.Concat(pDataTable.Columns.Cast<DataColumn>().Select(column => tdHeader + HttpUtility.HtmlEncode(column.Caption) + "</td>").ToArray()) +
                        "</tr>";
                         
            string data = string.Empty;
            // swR counts rows from 1. Rows 1, 3, 5 use tdInteriorFirst (white), and rows 2, 4 use
            // tdInteriorSecond (2 % 2 == 0), giving alternating stripes when CSS is on.
            int swR = 0;
            foreach (DataRow dr in pDataTable.Rows)
            {
                swR++;
                if (swR % 2 == 0)
                    tdInterior = tdInteriorSecond;
                else
                    tdInterior = tdInteriorFirst;

                    // Reset for each row so cells do not carry over from the previous row.
                    data = string.Empty;
                    foreach (DataColumn column in pDataTable.Columns)
                        data += string.Format("{0}{1}</td>", tdInterior, HttpUtility.HtmlEncode(Convert.ToString(dr[column])));

                tabloHtml += string.Format(@"<tr>{0}</tr>", data);     
            }

            cRet = string.Format("<table>{0}{1}</table>", cols, tabloHtml);
            // Only an exact empty string suppresses the header. A null header is not equal to
            // string.Empty, so it still yields an empty bold font element.
            cHeader = pHeader != string.Empty ? string.Format("<font style='font-size: {1}px; font-weight: bold;'>{0}</font>", pHeader, pHeaderSize) : string.Empty;
            cRet = string.Format("{0}{1}", cHeader, cRet);
            return cRet;
        }
        /// <summary>
        /// Returns the grid's rendered markup unchanged. Columns, paging and styling are whatever
        /// the grid currently renders.
        /// </summary>
        public static string ToHtml(this GridView pGridView)
        {
            System.IO.TextWriter sw = new System.IO.StringWriter();
            HtmlTextWriter htw = new HtmlTextWriter(sw);
            pGridView.RenderControl(htw);
            return sw.ToString();
        }
        public static void ToExcel(this DataTable pDataTable)
        {
            // Uses the table's TableName as the download file name.
            ToExcel(pDataTable, pDataTable.TableName, true, string.Empty, BASLIK_BOYUTU_PX, false);
        }
        public static void ToExcel(this DataTable pDataTable, string pFileName)
        {
            // Unlike the other shorter overloads, this one turns the inline colours on.
            ToExcel(pDataTable, pFileName, true, string.Empty, BASLIK_BOYUTU_PX, true);
        }
        public static void ToExcel(this DataTable pDataTable, string pFileName, bool pWriteColumnName)
        {
            ToExcel(pDataTable, pFileName, pWriteColumnName, string.Empty, BASLIK_BOYUTU_PX, false);
        }
        public static void ToExcel(this DataTable pDataTable, string pFileName, bool pWriteColumnName, string pHeader, int pHeaderSize)
        {
            ToExcel(pDataTable, pFileName, pWriteColumnName, pHeader, pHeaderSize, false);
        }
        public static void ToExcel(this DataTable pDataTable, string pFileName, bool pWriteColumnName, string pHeader, int pHeaderSize, bool pUseDefaultCss)
        {
            // Both values must be set before ExportFromDataTable runs, which reads them back from
            // the request items.
            Extention = "xls";
            ContentType = "vnd.ms-excel";
            ExportFromDataTable(pDataTable, pFileName, pWriteColumnName, pHeader, pHeaderSize, pUseDefaultCss);
        }
        public static void ToExcel(this GridView pGridView)
        {
            // Uses the grid's UniqueID as the file name.
            ToExcel(pGridView, pGridView.UniqueID);
        }
        /// <summary>
        /// Sets no charset or content encoding and adds no meta tags. The file is just the grid's
        /// rendered markup, in whatever encoding the response already has.
        /// </summary>
        public static void ToExcel(this GridView pGridView, string pFileName)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.AppendHeader("content-disposition", string.Format("attachment; filename={0}.xls", pFileName));
            response.ContentType = "application/vnd.ms-excel";
            System.IO.StringWriter stringWrite = new System.IO.StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite);
            pGridView.RenderControl(htmlWrite);
            // Write(object) writes the writer's ToString(), which is the markup collected so far.
            response.Write(stringWrite);
            response.End();
        }
        /// <summary>
        /// Puts the grid inside a new HtmlForm that is added to the page, so the grid renders
        /// inside a server form, with an optional Label header above it. Adding the grid to the
        /// form takes it out of its earlier parent in the page's control tree.
        /// </summary>
        public static void ToExcel(this GridView pGridView, string pFileName, string pHeader, int pHeaderSize, Page pPage)
        {
            pPage.Response.Clear();
            pPage.Response.AppendHeader("content-disposition", string.Format("attachment; filename={0}.xls", pFileName));
            pPage.Response.ContentType = "application/vnd.ms-excel";
            pPage.Response.ContentEncoding = DefaultEncoding;
            // Writes the encoding's byte order mark first. For UTF-8 that is three bytes. For a
            // code-page encoding such as Encoding.Default on .NET Framework, the preamble is empty
            // and nothing is written.
            pPage.Response.BinaryWrite(DefaultEncoding.GetPreamble());
            
            System.IO.StringWriter stringWrite = new System.IO.StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite);
            HtmlForm frm = new HtmlForm();
            
            if (pHeader != string.Empty)
            {
                Label lbl = new Label();
                lbl.Text = pHeader;
                // An int converts to a FontUnit in pixels, so 16 renders as 16px.
                lbl.Font.Size = pHeaderSize;
                frm.Controls.Add(lbl);
            }
            
            frm.Controls.Add(pGridView);           
            // The form must belong to the page before it renders.
            pPage.Controls.Add(frm);
            frm.RenderControl(htmlWrite);
            pPage.Response.Write(stringWrite.ToString());
            pPage.Response.End();
        }
        public static void ToWord(this DataTable pDataTable)
        {
            // Same as ToExcel, but defaults to the 12 size constant and never turns the colours
            // on.
            ToWord(pDataTable, pDataTable.TableName, true, string.Empty, BASLIK_BOYUTU_PT, false);
        }
        public static void ToWord(this DataTable pDataTable, string pFileName)
        {
            ToWord(pDataTable, pFileName, true, string.Empty, BASLIK_BOYUTU_PT, false);
        }
        public static void ToWord(this DataTable pDataTable, string pFileName, bool pWriteColumnName)
        {
            ToWord(pDataTable, pFileName, pWriteColumnName, string.Empty, BASLIK_BOYUTU_PT, false);
        }
        public static void ToWord(this DataTable pDataTable, string pFileName, bool pWriteColumnName, string pHeader, int pHeaderSize)
        {
            ToWord(pDataTable, pFileName, pWriteColumnName, pHeader, pHeaderSize, false);
        }
        public static void ToWord(this DataTable pDataTable, string pFileName, bool pWriteColumnName, string pHeader, int pHeaderSize, bool pUseDefaultCss)
        {
            // Sets the same request items that ExportFromDataTable reads, here for a .doc file.
            Extention = "doc";
            ContentType = "vnd.ms-word";
            ExportFromDataTable(pDataTable, pFileName, pWriteColumnName, pHeader, pHeaderSize, pUseDefaultCss);
        }
        public static void ToWord(this GridView pGridView)
        {
            ToWord(pGridView, pGridView.UniqueID);
        }
        /// <summary>
        /// Like the GridView ToExcel, but also sets Charset and ContentEncoding from
        /// DefaultEncoding.
        /// </summary>
        public static void ToWord(this GridView pGridView, string pFileName)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.Charset = DefaultEncoding.WebName;
            response.ContentEncoding = DefaultEncoding;
            response.AppendHeader("content-disposition", string.Format("attachment; filename={0}.doc", pFileName));
            response.ContentType = "application/vnd.ms-word";
            System.IO.StringWriter stringWrite = new System.IO.StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite);
            pGridView.RenderControl(htmlWrite);
            response.Write(stringWrite);
            response.End();
        }
        /// <summary>
        /// Same form wrapping as the Page overload of ToExcel, but it writes no preamble bytes.
        /// </summary>
        public static void ToWord(this GridView pGridView, string pFileName, string pHeader, int pHeaderSize, Page pPage)
        {
            pPage.Response.Clear();
            pPage.Response.Charset = DefaultEncoding.WebName;
            pPage.Response.ContentEncoding = DefaultEncoding;
            pPage.Response.AppendHeader("content-disposition", string.Format("attachment; filename={0}.doc", pFileName));
            pPage.Response.ContentType = "application/vnd.ms-word";

            System.IO.StringWriter stringWrite = new System.IO.StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite);
            HtmlForm frm = new HtmlForm();
            if (pHeader != string.Empty)
            {
                Label lbl = new Label();
                lbl.Text = pHeader;
                lbl.Font.Size = pHeaderSize;
                frm.Controls.Add(lbl);
            }
            frm.Controls.Add(pGridView);
            pPage.Controls.Add(frm);
            frm.RenderControl(htmlWrite);
            pPage.Response.Write(stringWrite);
            pPage.Response.End();
        }
        public static void ToCsv(this DataTable pDataTable)
        {
            // File name from TableName, with the "txt", CRLF and comma defaults.
            ToCsv(pDataTable, pDataTable.TableName, uzanti, true, ayrac, belirtec);
        }
        public static void ToCsv(this DataTable pDataTable, string pFileName)
        {
            ToCsv(pDataTable, pFileName, uzanti, true, ayrac, belirtec);
        }
        public static void ToCsv(this DataTable pDataTable, string pFileName, string pExtention)
        {
            ToCsv(pDataTable, pFileName, pExtention, true, ayrac, belirtec);
        }
        public static void ToCsv(this DataTable pDataTable, string pFileName, string pExtention, bool pWriteColumnName)
        {
            ToCsv(pDataTable, pFileName, pExtention, pWriteColumnName, ayrac, belirtec);
        }
        public static void ToCsv(this DataTable pDataTable, string pFileName, string pExtention, bool pWriteColumnName, string pRowDelimiter)
        {
            ToCsv(pDataTable, pFileName, pExtention, pWriteColumnName, pRowDelimiter, belirtec);
        }
        /// <summary>
        /// Content type is text/plain. Every line, the last included, ends with RowDelimiter. For
        /// example, with columns A and B and one row ("x", "y,z"), the output is A,B CRLF x,"y,z"
        /// CRLF. The header row only is skipped when pWriteColumnName is false.
        /// </summary>
        public static void ToCsv(this DataTable pDataTable, string pFileName, string pExtention, bool pWriteColumnName, string RowDelimiter, string pColumnDelimiter)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.Charset = DefaultEncoding.WebName;
            response.ContentEncoding = DefaultEncoding;
            response.AppendHeader("content-disposition", string.Format("attachment; filename={0}.{1}", pFileName, pExtention));
            response.ContentType = "text/plain";
            
            string cRet = string.Empty,
                            cols = string.Empty,
                            cRows = string.Empty;

            // A caption or value holding the delimiter, a quote or a line break is written in
            // quotes with its quotes doubled, so it stays one field.
            Func<string, string> field = text => text.Contains(pColumnDelimiter) || text.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0 || text.Contains(RowDelimiter)
                ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

            if (pWriteColumnName)
            {
                // Ordinal runs from 0 to Count-1. Every column but the last gets the delimiter
                // appended, and the last gets none. With zero columns, both arrays are empty and
                // cols is just RowDelimiter.
                var frst = pDataTable.Columns.Cast<DataColumn>().Where(column => column.Ordinal < pDataTable.Columns.Count - 1).Select(column => field(column.Caption) + pColumnDelimiter).ToArray();
                var last = pDataTable.Columns.Cast<DataColumn>().Where(column => column.Ordinal == pDataTable.Columns.Count - 1).Select(column => field(column.Caption)).ToArray();

                cols = string.Concat(frst.Concat(last).ToArray()) + RowDelimiter;
            }
            
            // Rows use the same split as the header. DBNull.ToString() is empty, so missing values
            // become empty fields between delimiters.
            cRows = string.Concat(pDataTable.Rows.Cast<DataRow>().Select<DataRow, string>(dr =>
                string.Concat(pDataTable.Columns.Cast<DataColumn>().Where<DataColumn>(column => column.Ordinal < pDataTable.Columns.Count - 1).Select<DataColumn, string>(column => field(dr[column].ToString()) + pColumnDelimiter).ToArray().Concat<string>
                (
                pDataTable.Columns.Cast<DataColumn>().Where<DataColumn>(column => column.Ordinal == pDataTable.Columns.Count - 1).Select<DataColumn, string>(column => field(dr[column].ToString())).ToArray()
                ).ToArray()) + RowDelimiter
            ).ToArray());

            // The whole file is built in memory as one string before it is written.
            cRet = cols + cRows;

            response.Write(cRet);
            response.End();
        }
        /// <summary>
        /// Builds a DataTable from the grid's cell text and returns it.
        /// </summary>
        public static DataTable ToDataTable(this GridView pGridView, string pInvisibleColumnIndexes = "")
        {
            // Instance builds a new handler each time. Preparing the grid rewrites its control
            // tree in place, so after this call the grid holds Literals where inputs were.
            GridViewExportHandler.Instance.PrepareGridViewForExport(pGridView);

            // Hidden indexes are compared as strings against i.ToString() below, so an entry "1"
            // hides grid column 1.
            List<string> cinvisibleIndexList = pInvisibleColumnIndexes.ToListArray<string>();

            int colCount = pGridView.Columns.Count;
            
            DataTable dtSource = new DataTable();

            // Each kept column is named by its HeaderText and, through Columns.Add(string), typed
            // as string. An empty header gets an automatic name, and a repeated header text throws
            // DuplicateNameException.
            for (int i = 0; i < colCount; i++)
                if (cinvisibleIndexList == null || cinvisibleIndexList.Count <= 0 || !cinvisibleIndexList.Contains(i.ToString()))
                    dtSource.Columns.Add(pGridView.Columns[i].HeaderText);

            DataRow drow = null;
            foreach (GridViewRow grow in pGridView.Rows)
            { 
                drow = dtSource.NewRow();

                // i walks grid columns, and uyumlu counts hidden columns already passed, so i -
                // uyumlu is the target table column.
                for (int i = 0, uyumlu = 0; i < colCount; i++)
                {
                    if(cinvisibleIndexList != null && cinvisibleIndexList.Count > 0 && cinvisibleIndexList.Contains(i.ToString()))
                    { uyumlu++; continue; }
                    
                    // uyumlu counts skipped columns; with column 1 hidden, grid column 2 fills
                    // table column 1.
                    // Template cells hold their values in controls, which PrepareGridViewForExport
                    // has turned into text controls, so their text is read from them.
                    drow[i - uyumlu] = grow.Cells[i].HasControls()
                        ? string.Concat(grow.Cells[i].Controls.OfType<ITextControl>().Select(c => c.Text)).Trim()
                        : grow.Cells[i].Text;
                }

                // One DataRow is added for each GridViewRow, including rows whose cells are all
                // empty.
                dtSource.Rows.Add(drow);
            }
            return dtSource;
        }

    #endregion

}

/// <summary>
/// Rewrites a control tree so every control in its lookup table becomes a Literal holding that
/// control's text, checked state or selected item text.
/// </summary>
public class GridViewExportHandler
{
    /// <summary>
    /// Maps a control type name to the name of the property read for its text. An empty name means
    /// the control is replaced by empty text.
    /// </summary>
    private Hashtable htControls = new Hashtable();

    public GridViewExportHandler()
    { }

    /// <summary>
    /// Returns a new handler on each access, so lookup tables are never shared between calls.
    /// </summary>
    public static GridViewExportHandler Instance
    {
        get { return new GridViewExportHandler(); }
    }

    /// <summary>
    /// Loops by index: each replacement removes and reinserts at the same index, so Count and i
    /// stay aligned. A type matches by its exact name or its direct base type's name. Unmatched
    /// types whose full name contains "Ajax" or "Validator" become empty text, and any other type
    /// is left as is.
    /// </summary>
    public void PrepareGridViewForExport(Control pGridView)
    {
        // LoadControlTable uses Hashtable.Add, which throws on duplicate keys, so it runs only
        // while the table is empty.
        if (htControls == null || htControls.Count == 0)
            LoadControlTable();

        for (int i = 0; i < pGridView.Controls.Count; i++)
        {
            Literal l = new Literal();
            if (htControls[pGridView.Controls[i].GetType().Name] != null
                || htControls[pGridView.Controls[i].GetType().BaseType.Name] != null)//if found item is webserver control
            {
                l.Text = GetControlPropertyValue(pGridView.Controls[i]);//get Text/Selected value
                pGridView.Controls.Remove(pGridView.Controls[i]);//remove control
                pGridView.Controls.AddAt(i, l);//add text

            }
            else
            {//if found item is ajax/"user control"
                string controlname = pGridView.Controls[i].GetType().FullName;
                if (controlname.Contains("Ajax") || controlname.Contains("Validator"))
                {
                    l.Text = String.Empty;
                    pGridView.Controls.Remove(pGridView.Controls[i]);
                    pGridView.Controls.AddAt(i, l);
                }
            }

            // A replaced control is now a Literal without children, so only controls left in place
            // are searched further. A Panel is mapped to an empty name, so it and everything
            // inside it become empty text.
            if (pGridView.Controls[i].HasControls())
            {
                PrepareGridViewForExport(pGridView.Controls[i]);
            }
        }
    }

    /// <summary>
    /// Looks the property name up by type name, then by base type name. An empty or missing name
    /// gives an empty string. Reflection then finds a public property with that name and reads it
    /// by type: string as is, bool as the fixed words "Evet" or "Hayır", and ListItem as its Text.
    /// </summary>
    private String GetControlPropertyValue(Control pControl)
    {
        Type dataType = pControl.GetType();

        string controlName = dataType.Name;
        string lControlValue = string.Empty;

        var properties = dataType.GetProperties();
        #region Hashtable-Controls members
        string lPropertyName = (string)htControls[controlName];
        // A missing key gives null from the Hashtable, while a key mapped to String.Empty gives
        // "", so the two cases are handled apart.
        if (lPropertyName == string.Empty)
            return lControlValue;

        if (lPropertyName == null)// BaseType kotrol et
        {
            lPropertyName = (string)htControls[pControl.GetType().BaseType.Name];
            if (lPropertyName == null)// bulamadın:)
            {
                return lControlValue;
            }
        }
        #endregion

        foreach (var item in properties)
        {
            // Property name and type must both match. A property of the right name but another
            // type falls through to the next checks.
            if (item.Name == lPropertyName && item.PropertyType == typeof(System.String))
            {
                try
                {
                    lControlValue = (string)item.GetValue(pControl, null);
                }
                catch { lControlValue = String.Empty; continue; }
                break;
            }

            if (item.Name == lPropertyName && item.PropertyType == typeof(System.Boolean))//if checkbox,get check value
            {
                try
                {
                    bool chkselected = (Boolean)item.GetValue(pControl, null);
                    if (chkselected)
                        lControlValue = "Evet";
                    else
                        lControlValue = "Hayır";
                }
                catch { lControlValue = String.Empty; continue; }
                break;
            }

            // A list control with nothing selected returns a null SelectedItem. Reading its Text
            // then throws, the catch sets the value to empty, and the loop goes on.
            if (item.Name == lPropertyName && item.PropertyType == typeof(System.Web.UI.WebControls.ListItem))//if list control, get selected item text
            {
                try
                {
                    lControlValue = ((System.Web.UI.WebControls.ListItem)item.GetValue(pControl, null)).Text;
                }
                catch { lControlValue = String.Empty; continue; }
                break;
            }

        }

        return lControlValue;
    }

    /// <summary>
    /// The first group names the property that gives each control's value. The second and third
    /// groups map to empty, so those controls become empty text.
    /// </summary>
    private void LoadControlTable()
    {
        htControls.Add("LinkButton", "Text");
        htControls.Add("HyperLink", "Text");
        htControls.Add("TextBox", "Text");
        htControls.Add("DropDownList", "SelectedItem");
        htControls.Add("ListBox", "SelectedItem");
        htControls.Add("CheckBox", "Checked");
        htControls.Add("RadioButton", "Checked");
        htControls.Add("Calendar", "SelectedItem");

        htControls.Add("Button", String.Empty);
        htControls.Add("ImageButton", String.Empty);
        htControls.Add("Image", String.Empty);
        htControls.Add("MultiView", String.Empty);
        htControls.Add("View", String.Empty);
        htControls.Add("HiddenField", String.Empty);
        htControls.Add("Panel", String.Empty);

        htControls.Add("RadioButtonList", String.Empty);
        htControls.Add("BulletedList", String.Empty);
        htControls.Add("CheckBoxList", String.Empty);
    }
}
