/*
 * Exercises the SYVAZO JSON stack on one shared sample document: parsing and writing JSONObject,
 * the XML view JSONXml, and the path language of JSONXPathBrowser, JSONSpreadsheet and Compiler.
 * The tests fix the typing rules (whole numbers come back as long, decimals as double), key order,
 * escaping, and which malformed input throws. They also fix how comparisons treat null, numbers
 * and letter case.
 */
using SYVAZO.JSON;
using SYVAZO.JSON.xpath4json;

namespace DocuMasker.Tests;

public class JsonTests
{
    /// <summary>
    /// The sample mixes a whole and a decimal price, a key with a space, a nested array and a JSON
    /// null, so each assertion can probe one of these cases.
    /// </summary>
    private const string Shop = "{\"name\":\"Shop\",\"open\":true,\"items\":[{\"id\":1,\"title\":\"Pen\",\"price\":2.5,\"tags\":[\"a\",\"b\"]},{\"id\":2,\"title\":\"Book\",\"price\":12,\"my key\":\"x\"}],\"owner\":{\"name\":\"Anna\",\"age\":null}}";

    [Fact]
    public void ReadsAndWritesJson()
    {
        var json = new JSONObject(Shop);
        // Keys keep their insertion order, and ToString must reproduce the compact input exactly.
        Assert.Equal(new object[] { "name", "open", "items", "owner" }, json.Keys.Cast<object>());
        Assert.IsType<long>(json.GetJSONArray("items").GetJSONObject(1).Get("price"));
        Assert.IsType<double>(json.GetJSONArray("items").GetJSONObject(0).Get("price"));
        Assert.Null(json.GetJSONObject("owner").Opt("age"));
        Assert.True(json.OptBoolean("open"));
        Assert.Equal(Shop, json.ToString());

        var written = new JSONObject().Put("text", "Å \"q\"\n\\").Put("n", 1.5).Put("list", new JSONArray().Put(1L).Put(null));
        Assert.Equal("{\"text\":\"\\u00c5 \\\"q\\\"\\n\\\\\",\"n\":1.5,\"list\":[1,null]}", written.ToString(false, true));
        Assert.Equal("Å \"q\"\n\\", new JSONObject(written.ToString(true, false)).GetString("text"));
        Assert.Throws<KeyNotFoundException>(() => json.Get("missing"));
        // Each input breaks one rule: a missing value, an unclosed array, single quotes, a
        // truncated literal, an unclosed string and trailing text after the value.
        foreach (var malformed in new[] { "{\"a\":}", "[1,2", "{'a':1}", "tru", "\"open", "{\"a\":1} x" })
            Assert.Throws<FormatException>(() => JSONParser.JsonDecode(malformed));
    }

    [Fact]
    public void ConvertsJsonToXmlAndSelectsObjects()
    {
        var xml = new JSONXml(new JSONObject(Shop));
        // XPath positions count from 1, so items[1] is the first array element. Each array element
        // becomes a repeated element named after the array's key, which is why tags counts 2.
        Assert.Equal("Pen", xml.ToXml().SelectSingleNode("/jsondoc/items[1]/title")!.InnerText);
        Assert.Equal(2, xml.ToXml().SelectNodes("/jsondoc/items[1]/tags")!.Count);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><jsondoc><name>Shop</name>", xml.ToString());
        Assert.Equal("Anna", xml.SelectSingleNode("owner").GetString("name"));
        var items = xml.SelectNodes("items");
        Assert.Equal(new object[] { 1L, 2L }, items.Cast<JSONObject>().Select(i => i.Get("id")));
        Assert.Null(Assert.Single(xml.SelectNodes("owner/name/text()").Cast<object>()));
        // A bare array has no key, so each of its elements is named json under the chosen root.
        Assert.Equal("<x><json>1</json><json>2</json></x>", new JSONXml(new JSONArray().Put(1).Put(2)).ToXml("x").OuterXml);
    }

    [Fact]
    public void SelectsWithPathExpressions()
    {
        var browser = new JSONXPathBrowser(Shop);
        string[] Texts(string path) => browser.SelectMany(path).Select(r => r.ToString()).ToArray();

        Assert.Equal(new[] { "Pen", "Book" }, Texts("items/title"));
        // A key containing a space is named in double quotes.
        Assert.Equal(new[] { "x" }, Texts("items/\"my key\""));
        Assert.Equal(new[] { "Book" }, Texts("items[number(price) > number('10')]/title"));
        Assert.Equal(new[] { "Pen" }, Texts("items[id = '1' and not(\"my key\")]/title"));
        // Both #2 forms pick the second element, counting from 1.
        Assert.Equal(new[] { "Book" }, Texts("items[#2]/title"));
        Assert.Equal(new[] { "Book" }, Texts("items/#2/title"));
        Assert.Equal(new[] { "Anna" }, new JSONXPathBrowser("[{\"owner\":{\"name\":\"Anna\"}}]").SelectMany("//name").Select(r => r.ToString()));
        // The results of the left operand come first: //name gives the shop name and the owner's
        // name, then //title gives both titles.
        Assert.Equal(new[] { "Shop", "Anna", "Pen", "Book" }, Texts("//name | //title"));
        Assert.Equal(new[] { "Shop" }, Texts("owner/../name"));
        Assert.Equal(new[] { "Anna" }, Texts("/owner/name"));
        // Text comparison ignores case, so 'B' matches the tag b.
        Assert.Equal(new[] { "b" }, Texts("items/tags[. = 'B']"));
        Assert.Equal(new[] { "Anna" }, Texts("owner/@[key = 'name']/value"));
        // Traced for the second item (price 12, no tags): 12 * 2 - 4 div 2 = 24 - 2 = 22 and 12
        // mod 5 = 2, so * and div bind tighter than -. Both clauses hold only for that item.
        Assert.Equal(new[] { "Book" }, Texts("items[count(tags) = number('0') and number(price) * number('2') - number('4') div number('2') = number('22') and price mod number('5') = number('2')]/title"));
        Assert.Equal(new[] { "Pen" }, Texts("items[string(title) != 'Book' and true() and not(false() = true()) and title != null()]/title"));
        // SelectSingle returns the raw value (here a long). It returns null when nothing matches
        // and throws when more than one value matches, as items/id does.
        Assert.Equal(2L, browser.SelectSingle("items[title = 'Book']/id"));
        Assert.Null(browser.SelectSingle("nothing"));
        Assert.Throws<Exception>(() => browser.SelectSingle("items/id"));
        // Evaluate puts each argument in place of its {n} placeholder before evaluating; "a" = "A"
        // holds because text comparison ignores case.
        Assert.True(JSONXPathBrowser.Evaluate("{0} = {1} and number({2}) > number({3})", "a", "A", 4, 3));
        Assert.False(JSONXPathBrowser.Evaluate("{0} < {1}", 5, 3));
        Assert.True(JSONXPathBrowser.Compare(10, ">", 9));
        // Two strings compare as text, so "10" is not greater than "9", while the int pair above
        // compares as numbers.
        Assert.False(JSONXPathBrowser.Compare("10", ">", "9"));
    }

    [Fact]
    public void SelectsSpreadsheetRowsAndCells()
    {
        var sheet = new JSONSpreadsheet("{\"Sheet 1\":[{\"Name\":\"Anna\",\"Age\":41},{\"Name\":\"Bo\",\"Age\":7}]}");
        var rows = sheet.SelectRows("Sheet 1");
        Assert.Equal(2, rows.Count);
        Assert.Equal("Bo", sheet.SelectCell("Name", rows[1]));
        // A sheet name containing a space is quoted in the path. With one argument, SelectCell
        // takes a full path and returns its single value, and it throws when the path matches more
        // than one row. An unbalanced quote gives an empty row list rather than an error.
        Assert.Equal(41L, sheet.SelectCell("\"Sheet 1\"[number(Age) > number('10')]/Age"));
        Assert.Empty(sheet.SelectRows("\"unbalanced"));
        Assert.Throws<Exception>(() => sheet.SelectCell("\"Sheet 1\"/Name"));
    }

    [Fact]
    public void CompilerRefusesMalformedPaths()
    {
        // Each path is malformed in its own way: an unclosed quote, a stray bracket, a predicate
        // on a literal, a dangling operator, a non-numeric index and an unknown function. Build
        // must throw on every one.
        foreach (var path in new[] { "\"a", "'a", "a]", "'x'[a]", "a/'b\\", "= a", "a =", "#x", "a[nosuch(b)]" })
            Assert.ThrowsAny<Exception>(() => Compiler.Build(path));
        Assert.IsType<NamedPathExpression>(Compiler.Build("a/b"));
    }

    [Fact]
    public void ComparesNullsNumbersAndText()
    {
        // A null equals only another null and sorts below a number. An int, a double and a numeric
        // string compare by value, and text compares without regard to case.
        Assert.True(JSONXPathBrowser.Compare(null, "=", null));
        Assert.False(JSONXPathBrowser.Compare(null, "=", 0));
        Assert.True(JSONXPathBrowser.Compare(null, "<", 5));
        Assert.False(JSONXPathBrowser.Compare(5, "<", null));
        Assert.True(JSONXPathBrowser.Compare(2, "=", 2.0));
        Assert.True(JSONXPathBrowser.Compare(1, "=", "1"));
        Assert.True(JSONXPathBrowser.Compare("ABC", "=", "abc"));
        // Arithmetic on a path value that is not wrapped in number() throws when the selection
        // runs.
        Assert.Throws<Exception>(() => new JSONXPathBrowser("{\"a\":\"x\"}").SelectMany(".[a + number('1')]"));
    }
}
