using Ganss.Xss;

namespace IxreTro {
    /// <summary>
    /// Cleans the caller's HTML before it becomes a mail body; the work is HtmlSanitizer's.
    /// </summary>
    internal static class EmailHtml {
        internal static string Clean(string html) {
            var sanitizer = new HtmlSanitizer();
            // The package allows forms by default; a mail body must not carry them.
            foreach (string tag in new[] { "form", "input", "button", "select", "textarea" }) sanitizer.AllowedTags.Remove(tag);
            return sanitizer.Sanitize(html).Trim();
        }
    }
}
