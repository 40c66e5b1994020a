using System.IO;
using System.Net;

namespace PrivilegeManager.AdvMessageAction.Helpers
{
    /// <summary>
    /// Replaces the tokens of an action's HTML message with the target's details.
    /// </summary>
    public static class HtmlTokenReplacer
    {
        /// <summary>
        /// Replaces {FilePath} with the target's path and {FileName} with its file name, both HTML-encoded.
        /// </summary>
        /// <param name="html">The action's HTML message.</param>
        /// <param name="filePath">The target's program file path.</param>
        /// <returns>The HTML with its tokens replaced.</returns>
        public static string reformatHtml(string html, string filePath)
        {
            return html
                .Replace("{FilePath}", WebUtility.HtmlEncode(filePath))
                .Replace("{FileName}", WebUtility.HtmlEncode(Path.GetFileName(filePath)));
        }
    }
}
