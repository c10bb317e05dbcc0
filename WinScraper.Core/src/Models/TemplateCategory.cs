namespace WinScraper.Core.Models;

/// <summary>Category a scraping template is filed under.</summary>
public enum TemplateCategory
{
    /// <summary>
    /// Other is the default value for a template with no category.
    /// </summary>
    Other,
    Search,
    Social,
    Marketplace,
    Business,
    Jobs,
    /// <summary>
    /// Members are stored by name or position, so reordering them may change saved templates.
    /// </summary>
    Travel,
    RealEstate,
    Finance,
    Events,
    Video
}
