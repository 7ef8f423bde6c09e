/*
 * Exercises the project's data stores through their tools: variables, lists, tables and Google
 * Sheets entries, each added, changed and read back. Every test starts from create_project. The
 * batch tools take an array of items, given as objects or as a JSON string, and report success per
 * item, as the last test shows.
 */
namespace CyneRex.AI.MCP.ProjectMaker.Tests;

[Collection(EditorCollection.Name)]
public class DataTests(EditorFixture fixture)
{
    [Fact]
    public async Task VariablesAreAddedUpdatedValuedRemovedAndSaved()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        await client.CallOkAsync("add_variables", new { variables = new object[] { new { name = "Counter", defaultValue = "0" }, new { name = "Url" } } });
        await client.CallOkAsync("update_variables", new { variables = new[] { new { name = "Url", newName = "StartUrl", defaultValue = "https://example.com" } } });
        // The value is kept apart from the default: Counter reads back value 7 and defaultValue 0.
        await client.CallOkAsync("set_variable_value", new { name = "Counter", value = "7" });
        var counter = await client.CallOkAsync("get_variable_value", new { name = "Counter" });
        await client.CallOkAsync("remove_variables", new { names = new[] { "Counter" } });
        // Saved to a new temp folder and reopened from the path the reply gives. The final read
        // thus shows what the file kept: only the renamed variable, with its new default and the
        // group UserDefined.
        var path = (await client.CallOkAsync("save_project", new { path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "vars.droid") })).Text("projectPath");
        await client.CallOkAsync("open_project", new { path });
        var variables = await client.CallOkAsync("get_variables");

        Assert.Equal(("7", "0"), (counter.Text("value"), counter.Text("defaultValue")));
        var only = Assert.Single(variables.GetProperty("variables").EnumerateArray());
        Assert.Equal(("StartUrl", "https://example.com", "UserDefined"), (only.Text("name"), only.Text("defaultValue"), only.Text("group")));
    }

    [Fact]
    public async Task ListItemsAreAppendedAndPaged()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        // Proxies starts with two default items; Emails gets none.
        await client.CallOkAsync("add_lists", new { lists = new object[] { new { name = "Proxies", defaultItems = new[] { "p1", "p2" } }, new { name = "Emails" } } });
        await client.CallOkAsync("update_lists", new { lists = new[] { new { name = "Emails", splitter = ";" } } });
        await client.CallOkAsync("add_list_items", new { name = "Proxies", items = new[] { "p3", "p4" } });
        // Skip 1, take 2 over p1..p4 (two defaults, two appended) gives p2 and p3, while
        // totalCount counts all 4.
        var page = await client.CallOkAsync("get_list_items", new { name = "Proxies", skip = 1, take = 2 });
        var lists = await client.CallOkAsync("get_lists");

        Assert.Equal(["p2", "p3"], page.GetProperty("items").EnumerateArray().Select(i => i.GetString()));
        Assert.Equal(4, page.GetProperty("totalCount").GetInt32());
        // Index 1 is Emails, the second list added, so lists come back in the order they were
        // added.
        Assert.Equal(";", lists.GetProperty("lists")[1].Text("splitter"));
    }

    [Fact]
    public async Task ATableIsSeededWithHeadersThenGrowsByAColumnAndARow()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        // Products uses '|' and a header row; Log gives no separator, and its flattened defaults
        // show ';' is then used.
        await client.CallOkAsync("add_tables", new
        {
            tables = new object[]
            {
                new { name = "Products", colSeparator = "|", isFirstRowContainsHeaders = true, defaultItems = new[] { new[] { "Title", "Price" }, new[] { "Tea", "3" } } },
                new { name = "Log", defaultItems = new[] { new[] { "a", "b" } } }
            }
        });
        // With columns A and B taken, the new column is expected as C, with an empty header.
        var column = await client.CallOkAsync("add_table_column", new { name = "Products" });
        // Rows now have three cells, so the new row's missing third value comes back empty.
        await client.CallOkAsync("add_table_row", new { name = "Products", values = new[] { "Coffee", "4" } });
        var columns = await client.CallOkAsync("get_table_columns", new { name = "Products" });
        var rows = await client.CallOkAsync("get_table_rows", new { name = "Products" });
        var tables = await client.CallOkAsync("get_tables");

        Assert.Equal("C", column.Text("columnName"));
        Assert.Equal(["Title", "Price", ""], columns.GetProperty("columnHeaders").EnumerateArray().Select(h => h.GetString()));
        // totalCount 2 counts Tea and Coffee: the header row is not counted as a data row.
        Assert.Equal(2, rows.GetProperty("totalCount").GetInt32());
        Assert.Equal(["Coffee", "4", ""], rows.GetProperty("rows")[1].EnumerateArray().Select(c => c.GetString()));
        // defaultItems joins rows with newlines and cells with the table's separator, header row
        // included. The earlier rows keep their two cells, while Coffee|4 ends with the empty
        // third cell, hence the trailing '|'.
        Assert.Equal(["Title|Price\nTea|3\nCoffee|4|", "a;b"], tables.GetProperty("tables").EnumerateArray().Select(t => t.Text("defaultItems")));
    }

    [Fact]
    public async Task GoogleSheetsStaticsAreKeptApartFromTables()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");
        // Only Sales gets a bound url, which the rename below must keep.
        await client.CallOkAsync("add_google_spreadsheets", new { googleSpreadsheets = new object[] { new { name = "Sales", bindedURL = "https://docs.google.com/s/1" }, new { name = "Stock" } } });
        await client.CallOkAsync("update_google_spreadsheets", new { googleSpreadsheets = new[] { new { name = "Sales", newName = "Revenue" } } });
        await client.CallOkAsync("remove_google_spreadsheets", new { names = new[] { "Stock" } });
        var sheets = await client.CallOkAsync("get_google_spreadsheets");
        var tables = await client.CallOkAsync("get_tables");

        var only = Assert.Single(sheets.GetProperty("googleSpreadsheets").EnumerateArray());
        Assert.Equal(("Revenue", "https://docs.google.com/s/1"), (only.Text("name"), only.Text("bindedURL")));
        // The spreadsheets are stored apart from tables: get_tables lists none of them.
        Assert.Empty(tables.GetProperty("tables").EnumerateArray());
    }

    [Fact]
    public async Task BatchesAndArraysAreCheckedItemByItem()
    {
        var client = fixture.Client;
        await client.CallOkAsync("create_project");

        // Names in one batch are checked against those added before them: the second A fails with
        // 'A' already exists, and B after it still succeeds.
        var batch = await client.CallOkAsync("add_variables", new { variables = new object[] { new { name = "A" }, new { name = "A" }, new { name = "B" } } });
        // CallAsync rather than CallOkAsync, since this call must fail: lists is sent as a JSON
        // string cut short.
        var invalid = await client.CallAsync("add_lists", new { lists = "[{\"name\":" });
        await client.CallOkAsync("add_tables", new { tables = new[] { new { name = "T", defaultItems = new[] { new[] { "x", "y" } } } } });
        // The same tool takes tables as a JSON string with PascalCase property names.
        await client.CallOkAsync("add_tables", new { tables = "[{\"Name\":\"U\",\"ColSeparator\":\"|\",\"DefaultItems\":[[\"x\",\"y\"]]}]" });
        var flattened = await client.CallOkAsync("get_tables");

        Assert.Equal([true, false, true], batch.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("success").GetBoolean()));
        Assert.Equal("'A' already exists.", batch.GetProperty("items")[1].Text("error"));
        Assert.StartsWith("Invalid JSON:", invalid.Text("error"));
        // T gives no separator and flattens with ';'; U keeps its '|'.
        Assert.Equal(["x;y", "x|y"], flattened.GetProperty("tables").EnumerateArray().Select(t => t.Text("defaultItems")));
    }
}
