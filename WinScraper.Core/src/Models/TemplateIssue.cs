using WinScraper.Core.Localization;

namespace WinScraper.Core.Models
{
    /// <summary>
    /// A problem found while checking a template.
    /// </summary>
    public sealed class TemplateIssue
    {
        /// <summary>
        /// A problem that stops the template from running, as opposed to a
        /// warning about something that may still work.
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>Localized, ready to show to the user.</summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Which part of the template it is about, as a dotted path such as
        /// "fields.0.selector", for highlighting in the builder.
        /// </summary>
        public string? Member { get; set; }

        public override string ToString()
        {
            // The prefix is not localized even though Message is.
            return (IsError ? "Error: " : "Warning: ") + Message;
        }
    }
}
