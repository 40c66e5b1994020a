/*
 * Supplies the accessibility object for the deny-warning browser form. The constructor names the
 * form after the title and appends the header to its description. When a screen reader is running,
 * it also flattens the HTML page into plain text, so Name reads the message body instead of the
 * title.
 */
using System;
using System.Windows.Forms;

namespace PrivilegeManager.AdvMessageAction
{
	internal class AccessibleForm : Control.ControlAccessibleObject
	{
		private DenyWarningBrowserForm form1;

		private string m_titleStr;
		private string m_htmlPage;
		private bool m_bnarratorrunning;

		public AccessibleForm(DenyWarningBrowserForm owner, int mType, string titleStr, string htmlPage, bool narratorrunning, string headerstr) : base (owner)
		{
			m_titleStr = titleStr;
			m_htmlPage = htmlPage;
			m_bnarratorrunning = narratorrunning;
			
			form1 = owner;
			form1.AccessibleName = titleStr;
			if (m_bnarratorrunning == true)
			{
				m_htmlPage = GetTextFromHtml(m_htmlPage);
			}
			form1.AccessibleDescription +=headerstr;
		}

		private string GetTextFromHtml(string htmlStr)
		{
			string strHtml = "No Text Found";
			// The text starts after the first closing table tag, and the added 8 is exactly the
			// length of "</table>".
			int nBodyStart = htmlStr.IndexOf("</table>",0);
			strHtml = htmlStr.Substring(nBodyStart+8);
			strHtml = strHtml.Replace("<br/>","");
			strHtml = strHtml.Replace("\n","");
			strHtml = strHtml.Replace("<p>","");
			strHtml = strHtml.Replace("</p>","");
			int nTableStart = strHtml.IndexOf("<table");
			// Each loop cuts an opening tag from its start to the next '>' and then searches again
			// from the beginning, because the cut shifts all later positions.
			while (nTableStart >= 0)
			{
				int nTableEnd = strHtml.IndexOf(">",nTableStart);
				strHtml = IgnoreStr(nTableStart, (nTableEnd+1), strHtml);
				nTableStart = strHtml.IndexOf("<table");
			}
			strHtml = strHtml.Replace("</table>","");
			int nTdStart = strHtml.IndexOf("<td");
			while (nTdStart >= 0)
			{
				int nTdEnd       = strHtml.IndexOf (">",nTdStart)+1;
				strHtml = IgnoreStr (nTdStart, nTdEnd, strHtml);
				nTdStart = strHtml.IndexOf("<td");
			}
			strHtml = strHtml.Replace("</td>","");
			strHtml = strHtml.Replace("<b>","");
			// A closing bold tag becomes a space, so a bold label stays separated from the text
			// after it.
			strHtml = strHtml.Replace("</b>"," ");
			int nTrStart = strHtml.IndexOf("<tr");
			while( nTrStart >= 0 )
			{
				int nTrEnd = strHtml.IndexOf (">",nTrStart)+1;
				strHtml = IgnoreStr (nTrStart, nTrEnd, strHtml);
				nTrStart = strHtml.IndexOf("<tr");
			}
			strHtml = strHtml.Replace("</tr>","");
			strHtml = strHtml.Replace("</a>","");
			int nHrefStart = strHtml.IndexOf("<a href");
			while (nHrefStart >= 0)
			{
				int nHrefEnd = strHtml.IndexOf (">",nHrefStart)+1;
				strHtml = IgnoreStr (nHrefStart, nHrefEnd, strHtml);
				nHrefStart = strHtml.IndexOf("<a href");
			}
			strHtml = strHtml.Replace("</body>","");
			strHtml = strHtml.Replace("</html>","");
			int nCommentStart = strHtml.IndexOf("<!--");
			while (nCommentStart >= 0)
			{
				int nCommentEnd = strHtml.IndexOf(">",nCommentStart)+1;
				strHtml = IgnoreStr (nCommentStart, nCommentEnd, strHtml);
				nCommentStart = strHtml.IndexOf("<!--");
			}
			return strHtml;
		}

		/// <summary>
		/// Returns the source without the characters from nStart up to, but not including, nEnd;
		/// for "ab&lt;td x&gt;c" with 2 and 8 the result is "abc".
		/// </summary>
		private string IgnoreStr(int nStart, int nEnd, string strSource)
		{
			string strRet = strSource.Substring (0, nStart);
			strRet += strSource.Substring (nEnd);
			return strRet;
		}	
		#region Name Implementation
		public override string Name
		{
			get
			{
				// With no narrator, the owner's accessible name (set to the title in the
				// constructor) is read; otherwise the stripped page text is read.
				if(m_bnarratorrunning == false)
					return Owner.AccessibleName ;
				else 
					return m_htmlPage;
			}
			set
			{
				// The assigned value is ignored, and the base name is reset to the title.
				base.Name = m_titleStr;
			}
		}
		#endregion
	}
}
