<%@ Page Language="C#" EnableEventValidation="false" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="System.Data.SqlClient" %>
<%@ Import Namespace="SyraNo" %>
<script runat="server">
    // Adds a note through the data layer (in a transaction, with the ad-hoc query log), lists the
    // notes, and downloads them with ?format=csv, excel or word.
    protected void Page_Load(object sender, EventArgs e)
    {
        ZENNOTIADataObject.CrudUserID = "example-user";
        ZENNOTIADataObject db = ZENNOTIADataObject.Instance();

        if (!string.IsNullOrEmpty(Request.Form["text"]))
        {
            SqlCommand insert = new SqlCommand("INSERT INTO Note (Text, CreatedAt) VALUES (@Text, GETDATE())");
            insert.Parameters.AddWithValue("@Text", Request.Form["text"]);
            db.ExecuteNonQueryStatement(insert, true, true);
        }

        DataTable notes = new DataTable("Notes");
        db.GetRecords(notes, new SqlCommand("SELECT Id, Text, CreatedAt FROM Note ORDER BY Id"));
        switch (Request.QueryString["format"])
        {
            case "csv": notes.ToCsv(); break;
            case "excel": notes.ToExcel("notes"); break;
            case "word": notes.ToWord("notes"); break;
        }
        list.Text = notes.ToHtml(true, "Notes", 16, true);
    }
</script>
<html>
<body>
    <form method="post" runat="server">
        <input name="text" /> <button type="submit">Add</button>
    </form>
    <asp:Literal ID="list" runat="server" />
    <p><a href="?format=csv">CSV</a> <a href="?format=excel">Excel</a> <a href="?format=word">Word</a></p>
</body>
</html>
