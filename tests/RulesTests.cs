/*
 * Checks three rules of the helper directly without showing a window: argument lookup, token
 * replacement in the action's HTML, and the accessible name chosen for the message form. Argument
 * lookup is private, so it is reached through reflection after the public static Arguments field
 * is set.
 */
using System;
using System.Reflection;
using PrivilegeManager.AdvMessageAction;
using PrivilegeManager.AdvMessageAction.Helpers;
using Xunit;

namespace AdvMessageAction.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ArgumentIsFoundByNameWithEitherPrefixInAnyCase()
        {
            MethodInfo getArgumentValue = typeof(AdvMessageActionProgram).GetMethod("GetArgumentValue", BindingFlags.Static | BindingFlags.NonPublic);
            // Arguments is set directly because GetArgumentValue reads it and does not take the
            // arguments as a parameter.
            AdvMessageActionProgram.Arguments = new[] { "-ACTIONID:abc", "/policyId" };

            // Both the prefix and the case differ here, "-ACTIONID:" against "/actionId", and the
            // value after the colon is still found.
            Assert.Equal("abc", getArgumentValue.Invoke(null, new object[] { "/actionId", false }));
            Assert.Null(getArgumentValue.Invoke(null, new object[] { "policyId", false }));
            // With the second argument true, a missing value throws ArgumentNullException, which
            // reflection wraps in TargetInvocationException.
            Exception missing = Assert.Throws<TargetInvocationException>(() => getArgumentValue.Invoke(null, new object[] { "policyId", true }));
            Assert.IsType<ArgumentNullException>(missing.InnerException);
        }

        [Fact]
        public void TokensAreReplacedHtmlEncodedAndTheRestIsLeft()
        {
            // With the path /opt/<x>/a&b, {FileName} becomes a&b and {FilePath} becomes the whole
            // path, both HTML-encoded. The unknown {Other} token and the page's own markup are
            // left as they are.
            Assert.Equal("<p>a&amp;b in /opt/&lt;x&gt;/a&amp;b {Other}</p>", HtmlTokenReplacer.reformatHtml("<p>{FileName} in {FilePath} {Other}</p>", "/opt/<x>/a&b"));
        }

        [Fact]
        public void NarratorNameIsTheTextAfterTheHeaderTableElseTheTitle()
        {
            // The page has a header table followed by a second table whose cell holds bold text, a
            // line break, a link and an HTML comment.
            string page = "<html><body><table><tr><td><b>Header</b></td></tr></table><table border=\"0\"><tr><td class=\"x\"><b>Note:</b>read<br/>\n"
                + "<a href=\"http://help\">help</a><!-- hidden --></td></tr></table></body></html>";

            using (DenyWarningBrowserForm form = new DenyWarningBrowserForm(page, "Title", 0, true, "body"))
            {
                // With the fourth argument true, the name is the visible text of the cell after
                // the header table, without tags, the comment or the line break.
                Assert.Equal("Note: readhelp", form.AccessibilityObject.Name);
            }

            using (DenyWarningBrowserForm form = new DenyWarningBrowserForm(page, "Title", 0, false, "body"))
            {
                // With the fourth argument false, the window title is used as the name instead.
                Assert.Equal("Title", form.AccessibilityObject.Name);
            }
        }
    }
}
