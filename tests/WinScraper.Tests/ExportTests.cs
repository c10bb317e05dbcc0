/*
 * Checks the export layer. ExportService builds file names from the job's template short name and
 * start value, writes one file per chosen format and never replaces an earlier file. CsvExporter,
 * JsonExporter and XmlExporter are driven directly to check cell quoting, formula defusing, nested
 * values and XML name repair. Result and Job build the shared inputs. The first test turns off
 * timestamped names in the global settings so that the file names can be compared exactly.
 */
using System.Text.Json;
using System.Xml.Linq;
using WinScraper.Core.Export;
using WinScraper.Core.Models;
using WinScraper.Core.Settings;
using Xunit;

namespace WinScraper.Tests;

public class ExportTests
{
    /// <summary>
    /// Builds a completed result whose records use case-insensitive keys. Its columns are the
    /// distinct keys in first-seen order across all rows, so one row {Name, Price} gives the
    /// columns Name, Price.
    /// </summary>
    private static ScrapeResult Result(params Dictionary<string, object?>[] rows)
    {
        var result = new ScrapeResult { Status = RunStatus.Completed, StartedUtc = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc) };
        foreach (var row in rows) result.Records.Add(new ScrapedRecord { Values = new(row, StringComparer.OrdinalIgnoreCase) });
        result.Columns = rows.SelectMany(r => r.Keys).Distinct().ToList();
        return result;
    }

    /// <summary>
    /// StartValueIsKeyword is set, and the expected names show the start value "red shoes" after
    /// the short name.
    /// </summary>
    private static ScrapeJob Job(string folder, ExportFormat formats) => new()
    {
        Template = new SiteTemplate { ShortName = "Shop", StartValueIsKeyword = true },
        StartValue = "red shoes",
        Formats = formats,
        OutputFolder = folder,
    };

    [Fact]
    public async Task Exports_every_format_named_from_the_job_without_overwriting()
    {
        // This is a global setting; left on, the names would carry a start-time suffix and the
        // exact name checks would fail.
        SettingsStore.Current.TimestampFileNames = false;
        var folder = TestEnv.NewFolder();
        var result = Result(new Dictionary<string, object?> { ["Name"] = "Boot", ["Price"] = 12.5 });
        var service = new ExportService();

        var first = await service.ExportAsync(result, Job(folder, ExportFormat.All), new ExportOptions(), null, CancellationToken.None);
        // The second export uses the same folder and base name as the first, so its CSV gets "
        // (2)" instead of replacing the first file.
        var second = await service.ExportAsync(result, Job(folder, ExportFormat.Csv), new ExportOptions(), null, CancellationToken.None);

        Assert.Equal(new[] { "Shop_red shoes.csv", "Shop_red shoes.json", "Shop_red shoes.xml" }, first.Select(Path.GetFileName));
        Assert.Equal("Shop_red shoes (2).csv", Path.GetFileName(second.Single()));
        // Three files come from the first export and one from the second: exported paths
        // accumulate on the same result.
        Assert.Equal(4, result.ExportedFiles.Count);
        // The header comes first, lines end in CRLF and the double is printed with a dot.
        Assert.Equal("Name,Price\r\nBoot,12.5\r\n", File.ReadAllText(first[0]));
        Assert.Equal(12.5, JsonDocument.Parse(File.ReadAllText(first[1])).RootElement[0].GetProperty("Price").GetDouble());
        Assert.Equal("Boot", XDocument.Load(first[2]).Root!.Element("Record")!.Element("Name")!.Value);
    }

    [Fact]
    public void Timestamped_names_use_the_local_start_time()
    {
        var started = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // The start time is UTC and the expected suffix converts it to local time first, so the
        // check holds in any time zone.
        var name = ExportService.BuildBaseName(Job("", ExportFormat.Csv), true, started);
        Assert.Equal("Shop_red shoes_" + started.ToLocalTime().ToString("yyyyMMdd_HHmmss"), name);
        // An explicit OutputBaseName is trimmed and its slash becomes an underscore.
        Assert.Equal("my_file", ExportService.BuildBaseName(new ScrapeJob { OutputBaseName = " my/file " }, false, started));
    }

    [Fact]
    public async Task Csv_quotes_and_defuses_cells()
    {
        var path = Path.Combine(TestEnv.NewFolder(), "out.csv");
        var records = new[]
        {
            new ScrapedRecord { Values = { ["A"] = "x,y", ["B"] = "say \"hi\"", ["C"] = "=SUM(1)", ["D"] = "+15551234", ["E"] = new[] { "a", null, "b" } } },
        };

        // The BOM is turned off so the file text can be compared with a plain string.
        await new CsvExporter().ExportAsync(records, new[] { "A", "B", "C", "D", "E" }, path, new ExportOptions { WriteBom = false }, CancellationToken.None);

        // Cells holding a comma or a quote are wrapped in quotes, with inner quotes doubled. A
        // leading = gets an apostrophe, while the + value is left as it is. The array is joined
        // with " | " and its null element dropped.
        Assert.Equal("A,B,C,D,E\r\n\"x,y\",\"say \"\"hi\"\"\",'=SUM(1),+15551234,a | b\r\n", File.ReadAllText(path));
    }

    [Fact]
    public async Task Json_and_xml_keep_nested_values_and_make_names_valid()
    {
        var folder = TestEnv.NewFolder();
        var nested = JsonDocument.Parse("{\"tags\":[\"new\",\"sale\"],\"2nd\":null}").RootElement;
        // One value is a long and one is a parsed JSON element; the first column name starts with
        // a digit and holds a space.
        var records = new[] { new ScrapedRecord { Values = { ["2nd price"] = 3L, ["Info"] = nested } } };
        var columns = new[] { "2nd price", "Info" };

        var json = await new JsonExporter().ExportAsync(records, columns, Path.Combine(folder, "o.json"), new ExportOptions(), CancellationToken.None);
        var xml = await new XmlExporter().ExportAsync(records, columns, Path.Combine(folder, "o.xml"), new ExportOptions(), CancellationToken.None);

        var row = JsonDocument.Parse(File.ReadAllText(json)).RootElement[0];
        Assert.Equal(3, row.GetProperty("2nd price").GetInt32());
        Assert.Equal("sale", row.GetProperty("Info").GetProperty("tags")[1].GetString());

        var record = XDocument.Load(xml).Root!.Element("Record")!;
        // The XML element name gets a leading underscore and an underscore for the space, and the
        // original column name is kept in a name attribute.
        Assert.Equal("2nd price", record.Element("_2nd_price")!.Attribute("name")!.Value);
        // A JSON array inside a value becomes repeated Item elements.
        Assert.Equal(new[] { "new", "sale" }, record.Element("Info")!.Element("tags")!.Elements("Item").Select(e => e.Value));
    }
}
