/*
 * Tests for TemplateRepository. Each test starts from the same two folders. The built-in folder
 * holds one valid file and one truncated file. The user folder is recreated with a single
 * template. The tests then cover how the two folders merge, how search works, and the life cycle
 * of user templates. User templates get ids counted from FirstUserTemplateId, which the paths show
 * to be 9000, and are saved as bot-{id}.json.
 */
using WinScraper.Core.Models;
using WinScraper.Core.Templates;
using WinScraper.Core.Utils;
using Xunit;

namespace WinScraper.Tests;

public class TemplateTests
{
    /// <summary>
    /// The JSON is lenient: it has comments, trailing commas, mixed-case property names and enum
    /// values given by name. Only template 1 carries an extraction field, which later tests read
    /// back.
    /// </summary>
    private const string BuiltIns = @"[
        // comments, trailing commas, enum names and any property case are accepted
        { ""id"": 1, ""shortName"": ""Shop"", ""Category"": ""Marketplace"", ""description"": ""sells red shoes"",
          ""extraction"": { ""fields"": [ { ""name"": ""Price"", ""value"": ""Attribute"", ""attribute"": ""data-price"" }, ], }, },
        { ""id"": 2, ""shortName"": ""Jobs board"", ""category"": ""Jobs"" }
    ]";

    private static TemplateRepository LoadRepository(out string builtInFolder)
    {
        builtInFolder = TestEnv.NewFolder();
        File.WriteAllText(Path.Combine(builtInFolder, "a.json"), BuiltIns);
        // This truncated file must not stop loading; it should be the one entry in LoadErrors.
        File.WriteAllText(Path.Combine(builtInFolder, "b-broken.json"), "{ \"id\": ");

        var userFolder = AppPaths.UserTemplatesFolder;
        // The user folder is shared across tests, so it is wiped to drop templates saved by
        // earlier tests.
        if (Directory.Exists(userFolder)) Directory.Delete(userFolder, true);
        // Id 2 clashes with the built-in "Jobs board", so this user copy should replace it in the
        // catalogue.
        Json.WriteFile(Path.Combine(userFolder, "bot-2.json"), new SiteTemplate { Id = 2, ShortName = "My jobs" }, true);

        var repository = new TemplateRepository();
        repository.Load(builtInFolder, userFolder);
        return repository;
    }

    [Fact]
    public void Loads_both_folders_with_user_overrides_and_load_errors()
    {
        var repository = LoadRepository(out _);

        // Only two entries are expected, which shows the built-in id 2 was replaced rather than
        // listed twice.
        Assert.Equal(new[] { "My jobs", "Shop" }, repository.Templates.Select(t => t.ShortName));
        var shop = repository.GetById(1)!;
        Assert.False(shop.IsUserDefined);
        Assert.Equal(TemplateCategory.Marketplace, shop.Category);
        Assert.Equal(FieldValueKind.Attribute, shop.Extraction.Fields[0].Value);
        Assert.True(repository.GetById(2)!.IsUserDefined);
        Assert.Contains("b-broken.json", Assert.Single(repository.LoadErrors));

        // A query of several words, with mixed case, matches Shop through "red" in its description
        // and its field named Price.
        Assert.Equal(new[] { 1 }, repository.Search("RED price", null).Select(t => t.Id));
        // The category filter excludes Shop even though the text matches.
        Assert.Empty(repository.Search("red", TemplateCategory.Jobs));
    }

    [Fact]
    public void Creates_saves_duplicates_and_deletes_user_templates()
    {
        var repository = LoadRepository(out _);

        var blank = repository.CreateBlank();
        Assert.Equal(TemplateRepository.FirstUserTemplateId, blank.Id);
        var path = repository.SaveUserTemplate(blank);
        Assert.Equal(Path.Combine(AppPaths.UserTemplatesFolder, "bot-9000.json"), path);

        var copy = repository.Duplicate(repository.GetById(1)!);
        // The saved blank holds 9000, so the copy takes 9001.
        Assert.Equal(9001, copy.Id);
        Assert.True(copy.IsUserDefined);
        Assert.Equal("data-price", copy.Extraction.Fields[0].Attribute);

        // Built-in templates cannot be deleted and report false.
        Assert.False(repository.DeleteUserTemplate(repository.GetById(1)!));
        Assert.True(repository.DeleteUserTemplate(blank));
        Assert.False(File.Exists(path));
        Assert.Null(repository.GetById(9000));

        // Two blanks made before either is saved keep their own ids, files and catalogue entries.
        var first = repository.CreateBlank();
        // The ids must stay distinct even though the first blank is not saved yet; equal ids would
        // make both saves return the same path.
        var second = repository.CreateBlank();
        Assert.NotEqual(repository.SaveUserTemplate(first), repository.SaveUserTemplate(second));
        Assert.Contains(first, repository.Templates);
        Assert.Contains(second, repository.Templates);
    }

    [Fact]
    public void Exported_templates_import_under_fresh_ids()
    {
        var repository = LoadRepository(out _);
        var file = Path.Combine(TestEnv.NewFolder(), "shared.json");
        repository.ExportTemplate(repository.GetById(1)!, file);

        var imported = Assert.Single(repository.ImportTemplates(file));

        // A fresh repository only has user id 2, so the import takes the first user id, 9000,
        // instead of the exported id 1.
        Assert.Equal(9000, imported.Id);
        Assert.Equal("Shop", imported.ShortName);
        Assert.True(File.Exists(imported.SourcePath));
        Assert.Same(imported, repository.GetById(9000));
        // Importing must not turn the built-in source template into a user one.
        Assert.False(repository.GetById(1)!.IsUserDefined);
    }
}
