using System.Text.Json.Serialization;

namespace WinScraper.Core.Models;

/// <summary>
/// A reusable scraping template - one per target website, using the same generic JSON schema.
/// Templates live on disk (built-in and user-saved) and contain no credentials or personal data.
/// </summary>
public sealed class SiteTemplate
{
    /// <summary>
    /// Id is what ScrapeJob.TemplateId stores, so it must stay stable across saves for jobs to
    /// resolve their template.
    /// </summary>
    public int Id { get; set; }
    /// <summary>
    /// ShortName, Name, Description and Category are display metadata; only Name and Id appear in
    /// ToString.
    /// </summary>
    public string ShortName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public TemplateCategory Category { get; set; }

    /// <summary>Flat color name used as the template's accent. Never an emoji.</summary>
    public string? AccentColor { get; set; }

    /// <summary>
    /// BrowserWidth has no default here, so it stays 0 unless the template file sets it.
    /// </summary>
    public int BrowserWidth { get; set; }

    /// <summary>Logical icon identifier - resolved to a real asset at display time only.</summary>
    public string IconKey { get; set; } = string.Empty;

    /// <summary>Optional example URL - NEVER executed automatically.</summary>
    public string SampleUrl { get; set; } = string.Empty;

    /// <summary>Label shown for the start value box (e.g. "serial or Id parameter").</summary>
    public string? StartValueLabel { get; set; }

    /// <summary>True when the start value is a name/keyword rather than a number.</summary>
    public bool StartValueIsKeyword { get; set; }

    /// <summary>Optional check that the page rendered as expected (logged-in / correct content).</summary>
    public string UrlCheck { get; set; } = string.Empty;

    /// <summary>Record limit applied when the user does not choose one.</summary>
    public int MaxRowLimit { get; set; } = 1000;

    /// <summary>When false the record-limit box is locked and the run scrapes every record found.</summary>
    public bool HasLimit { get; set; } = true;

    /// <summary>Editable parameters the operator may change for each run.</summary>
    public List<TemplateInput> Inputs { get; set; } = new();

    /// <summary>How to log in, with the operator's permission and credentials supplied at runtime.</summary>
    public LoginDefinition? Login { get; set; }

    /// <summary>What to read from each row - see <see cref="ExtractionDefinition"/>.</summary>
    public ExtractionDefinition Extraction { get; set; } = new();

    /// <summary>Illustrative sample output, used when previewing before any network run exists.</summary>
    public string? SampleData { get; set; }

    /// <summary>True if this template was user-created (false = shipped built-in).</summary>
    [JsonIgnore]
    public bool IsUserDefined { get; set; }

    /// <summary>Source file path, set when loaded from disk so it can be deleted/updated.</summary>
    [JsonIgnore]
    public string? SourcePath { get; set; }

    /// <summary>All capture names. The grid, CSV, and JSON all iterate this order.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> Columns => Extraction.Fields.Select(f => f.Name).ToList();

    /// <summary>True when the template needs the operator to supply credentials at run time.</summary>
    [JsonIgnore]
    public bool RequiresCredentials => Login is not null || Inputs.Any(i => i.Kind == InputKind.Password);

    /// <summary>Human-readable display label.</summary>
    public override string ToString() => $"{Id} - {Name}";
}

/// <summary>A single editable parameter on a template, rendered as a GUI control.</summary>
public sealed class TemplateInput
{
    /// <summary>Unique key - used to look the value back up when running (e.g. "venue", "section").</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Label is what the operator sees; Key is what the job's Inputs dictionary is looked up by,
    /// case-insensitively.
    /// </summary>
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Kind decides which control is rendered, and a Password kind makes the template require
    /// credentials.
    /// </summary>
    public InputKind Kind { get; set; }
    /// <summary>
    /// DefaultValue may be null; ScrapeJob.GetInput falls back to its own argument when a value is
    /// missing or empty.
    /// </summary>
    public string? DefaultValue { get; set; }
    /// <summary>
    /// Required is stored but not enforced in this type; validation has to happen wherever the job
    /// is built.
    /// </summary>
    public bool Required { get; set; }

    /// <summary>For <see cref="InputKind.Select"/> only - the selectable values.</summary>
    public List<string> Choices { get; set; } = new();

    /// <summary>Optional tooltip explaining the parameter.</summary>
    public string? HelpText { get; set; }
}
