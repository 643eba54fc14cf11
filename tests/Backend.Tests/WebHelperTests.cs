/*
 * Checks the exports that write a DataTable or a GridView into the current response. Each test
 * compares the content type, the headers and the text captured by Env.Output. Each export gets a
 * new request from Env.Request first, so the captured output holds only that export. The grid
 * helpers build a three-column grid whose last column is a template holding a TextBox, which shows
 * how inputs are turned into text.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The helpers that write into the current response.</summary>
    public class ExportTests
    {
        /// <summary>
        /// Two rows with a decimal Price, so that number formatting shows in the CSV.
        /// </summary>
        private static DataTable Fruits()
        {
            var table = new DataTable("Fruits");
            table.Columns.Add("Name");
            table.Columns.Add("Price", typeof(decimal));
            table.Rows.Add("apple", 1.5m);
            table.Rows.Add("pear", 2.25m);
            return table;
        }

        private static GridView Grid()
        {
            var grid = new GridView { AutoGenerateColumns = false, ID = "grid" };
            grid.Columns.Add(new BoundField { DataField = "Name", HeaderText = "Name" });
            grid.Columns.Add(new BoundField { DataField = "Price", HeaderText = "Price" });
            grid.Columns.Add(new TemplateField { HeaderText = "Note", ItemTemplate = new TextBoxTemplate() });
            grid.DataSource = Fruits();
            // DataBind creates the grid rows that the exports read.
            grid.DataBind();
            return grid;
        }

        private sealed class TextBoxTemplate : ITemplate
        {
            /// <summary>
            /// Each data row's Note cell holds a TextBox that shows fresh.
            /// </summary>
            public void InstantiateIn(Control container) { container.Controls.Add(new TextBox { Text = "fresh" }); }
        }

        [Fact]
        public void DataTableDownloads_WriteTheFileIntoTheResponse()
        {
            HttpContext context = Env.Request();
            Fruits().ToCsv();
            Assert.Equal("text/plain", context.Response.ContentType);
            // The CSV has a header line, and CRLF ends every line, the last one included.
            Assert.Equal("Name,Price\r\napple,1.5\r\npear,2.25\r\n", Env.Output.ToString());

            // A value holding the delimiter, quotes or a line break stays one field.
            Env.Request();
            DataTable notes = Fruits();
            notes.Rows.Add("pear, \"green\"\r\nripe", 3m);
            notes.ToCsv();
            // The field is quoted with its inner quotes doubled, and the CRLF inside it is kept as
            // is; 3m prints as 3.
            Assert.EndsWith("\r\n\"pear, \"\"green\"\"\r\nripe\",3\r\n", Env.Output.ToString());

            context = Env.Request();
            Fruits().ToExcel("prices");
            Assert.Equal("application/vnd.ms-excel", context.Response.ContentType);
            // The Excel form writes HTML with a styled header cell.
            Assert.Contains("<td style='background-color:#3499cd; color:White; font-weight: bold;'>Name</td>", Env.Output.ToString());

            context = Env.Request();
            Fruits().ToWord();
            Assert.Equal("application/vnd.ms-word", context.Response.ContentType);
            // The Word form starts with ExportHelper.EncodingMeta and then a plain table that
            // opens with the header row.
            Assert.StartsWith(ExportHelper.EncodingMeta + "<table><tr><td>Name</td>", Env.Output.ToString());

            // A Word download in another request, run while this Excel download is being written,
            // leaves this one its own file type.
            context = Env.Request();
            // Reading the encoding's WebName starts the Word request partway through the Excel
            // export.
            ExportHelper.DefaultEncoding = new SecondRequestEncoding(() => { Env.Request(); Fruits().ToWord(); });
            // The finally restores Encoding.Default so that later exports are unaffected.
            try { Fruits().ToExcel("prices"); }
            finally { ExportHelper.DefaultEncoding = Encoding.Default; }
            Assert.Equal("application/vnd.ms-excel", context.Response.ContentType);
            Assert.Equal("attachment; filename=prices.xls", context.Response.Headers["content-disposition"]);
        }

        /// <summary>Runs another request on another thread the first time an export reads its name.</summary>
        private sealed class SecondRequestEncoding : UTF8Encoding
        {
            /// <summary>
            /// Cleared on the first read, so only one extra request runs even if WebName is read
            /// again.
            /// </summary>
            private Action mOtherRequest;
            public SecondRequestEncoding(Action pOtherRequest) { mOtherRequest = pOtherRequest; }
            public override string WebName
            {
                get
                {
                    Action other = mOtherRequest;
                    mOtherRequest = null;
                    // Join waits for the other request to finish before the export carries on, so
                    // the overlap always happens at the same point.
                    if (other != null) { var thread = new Thread(() => other()); thread.Start(); thread.Join(); }
                    // Returns UTF-8's name, so the export sees an ordinary encoding.
                    return base.WebName;
                }
            }
        }

        [Fact]
        public void GridViewExports_RenderTheGrid()
        {
            Env.Request();
            // The rendered grid HTML uses th header cells.
            string html = Grid().ToHtml();
            Assert.Contains("pear", html);
            Assert.Contains("<th", html);

            HttpContext context = Env.Request();
            Grid().ToExcel("grid");
            Assert.Equal("application/vnd.ms-excel", context.Response.ContentType);
            Assert.Contains("apple", Env.Output.ToString());

            context = Env.Request();
            var page = new Page { EnableEventValidation = false };
            // Binds the page to the current request through Page's non-public SetContext method,
            // found by reflection.
            typeof(Page).GetMethod("SetContext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { context });
            // Given a page, the output holds a form around the grid and the title Prices.
            Grid().ToWord("grid", "Prices", 14, page);
            Assert.Equal("application/vnd.ms-word", context.Response.ContentType);
            Assert.Contains("Prices", Env.Output.ToString());
            Assert.Contains("<form", Env.Output.ToString());
        }

        [Fact]
        public void GridViewToDataTable_ReplacesInputsAndSkipsHiddenColumns()
        {
            Env.Request();
            GridView grid = Grid();
            // The argument 1 leaves out the column at index 1, Price, and the Note column takes
            // the TextBox text.
            DataTable table = grid.ToDataTable("1");
            Assert.Equal(new[] { "Name", "Note" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("pear", table.Rows[1]["Name"]);
            Assert.Equal("fresh", table.Rows[1]["Note"]);
            // The grid itself is changed too: row 0's TextBox is now a Literal with the same text.
            Assert.IsType<Literal>(grid.Rows[0].Cells[2].Controls[0]);
            Assert.Equal("fresh", ((Literal)grid.Rows[0].Cells[2].Controls[0]).Text);
        }
    }
}
