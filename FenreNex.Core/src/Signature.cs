/*
 * Pulls contact details out of the signature block of a mail body. Load records the sender, keeps
 * the html element of the HTML body and settles an email address. It then calls CropSignature,
 * which narrows Body to the signature by skipping forward markers, dropping quoted replies,
 * stopping at the next message and locating a start by sender name, email or keywords. The
 * signature text is copied into SignatureMaterial, and the Crop steps run in a fixed order, each
 * removing what it recognises so later steps see less. CropAddress records the earliest address
 * position in ContactZoneStart, and StripContactZone cuts there before company and job title are
 * searched.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using FenreNex.Core.Properties;

namespace FenreNex.Core
{
    public class Signature
    {
        /// <summary>
        /// -1 means no contact zone has been found yet.
        /// </summary>
        private int _contactZoneStart = -1;
        private int ContactZoneStart
        {
            get
            {
                return _contactZoneStart;
            }

            // The setter ignores negative values and only ever moves the start earlier, so it
            // keeps the minimum. Setting 40, then 25, then 60 leaves 25.
            set
            {
                if (value >= 0)
                {
                    if (_contactZoneStart < 0 || value < _contactZoneStart)
                    {
                        _contactZoneStart = value;
                    }
                }
            }
        }

         public string SignatureBody { get; set; }
         public string FullName { get; set; }
         public string JobTitle { get; set; }
         public string Company { get; set; }
         public string WebSite { get; set; }
         public string Address { get; set; }
         public string Phone { get; set; }
         public string CellPhone { get; set; }
         public string Email { get; set; }
         public string Fax { get; set; }
         public string HtmlBody { get; set; }

         /// <summary>
         /// Working copy of the message text, which CropSignature trims and cuts repeatedly.
         /// </summary>
         private string Body { get; set; }
         /// <summary>
         /// Start and End are offsets into Body that bound the signature once CropSignature has
         /// finished.
         /// </summary>
         private int Start { get; set; }
         private int End { get; set; }
         /// <summary>
         /// Text left to parse; every Crop step removes the piece it recognised from it.
         /// </summary>
         private string SignatureMaterial { get; set; }

         /// <summary>
         /// If senderName itself is nothing but an email address, it moves to Email and the method
         /// returns early. No body parsing happens in that case.
         /// </summary>
         public void Load ( string senderName, string senderEmail, string body, string htmlBody )
         {
             FullName = senderName;
             Body = body;
             if (!string.IsNullOrEmpty(htmlBody))
             {
                 // Keeps the span from "<html" through the end of "</html>", where 7 is the length
                 // of that tag. For s = 10 and e = 50 this is Substring(10, 47), ending at index
                 // 56. The e > s + 7 test demands a closing tag that lies past the opening tag
                 // plus seven characters.
                 int s = htmlBody.IndexOf("<html", StringComparison.CurrentCultureIgnoreCase);
                 if (s >= 0)
                 {
                     int e = htmlBody.IndexOf("</html>", s, StringComparison.CurrentCultureIgnoreCase);
                     if (e > s + 7) 
                     {
                         HtmlBody = htmlBody.Substring(s, e - s + 7);
                     }
                 }
             }

             // A senderEmail that satisfies emailRE1 wins, and then senderName is not examined as
             // an address. Otherwise the whole name must be one email match for it to be taken as
             // the address.
             if (!string.IsNullOrEmpty(senderEmail) && RegExpLib.emailRE1.IsMatch(senderEmail))
             {
                 Email = senderEmail;
             }
             else if (!string.IsNullOrEmpty(senderName))
             {
                 Match emailMatch = RegExpLib.emailRE1.Match(FullName);
                 if (emailMatch.Success && emailMatch.ToString().Length == FullName.Length)
                 {
                     Email = FullName;
                     FullName = string.Empty;
                     return;
                 }
             }

             // SignatureMaterial is only set when CropSignature finds a signature, so none of the
             // crop steps run otherwise.
             CropSignature();
             if (!string.IsNullOrEmpty(SignatureMaterial))
             {
                 // The order carries dependencies. CropCompanyName reads the Email that CropEmail
                 // may set. StripContactZone needs ContactZoneStart from CropAddress. Company and
                 // job title are searched last, in the text left before the address.
                 CropEmail();
                 CropWebSite();
                 CropName();
                 CropPhones();
                 CropAddress();
                 StripContactZone();
                 CropCompanyName();
                 CropJobTitle();
             }
         }

         public override string ToString()
         {
             // Fields are joined with no separators; null fields add nothing.
             return FullName + JobTitle + Company + WebSite + 
                     Address + Phone + CellPhone + Email + Fax;
         }

        #region Crop procedures

        private void CropWebSite()
         {
             // Long URI forms are tried first; the short form is tried only when no website was
             // taken from them.
             SignatureMaterial = RegExpLib.webUriLong.Replace(SignatureMaterial, UriEvaluator);
             if (string.IsNullOrEmpty(WebSite))
             {
                 SignatureMaterial = RegExpLib.webUriShort.Replace(SignatureMaterial, UriEvaluator);
             }
         }

         private void CropEmail()
         {
             // Every email match is removed. EmailEvaluator decides which one, if any, becomes
             // Email.
             SignatureMaterial = RegExpLib.emailRE1.Replace(SignatureMaterial, EmailEvaluator);
             SignatureMaterial = Regex.Replace(SignatureMaterial, "mailto:", "");
         }

         private void CropName()
         {
             // The name is escaped so it matches literally, and every occurrence is removed.
             // FullName is never null here, because CropSignature assigns a non-null value before
             // it sets SignatureMaterial.
             SignatureMaterial = Regex.Replace(SignatureMaterial, Regex.Escape(FullName), string.Empty);
         }

         private void CropPhones()
         {
             // Each pattern is applied in turn, and each removes all of its matches before the
             // next pattern runs.
             CropPhoneExpression(RegExpLib.usPhone1);
             CropPhoneExpression(RegExpLib.usPhone2);
             CropPhoneExpression(RegExpLib.francePhone1);
         }

         private void CropPhoneExpression(Regex regex)
         {
             // The search restarts from the beginning after each crop, because CropPhoneByMatch
             // rewrites SignatureMaterial. The loop ends only once the crop has removed the
             // matched number.
             Match m = regex.Match(SignatureMaterial);
             while (m.Success)
             {
                 CropPhoneByMatch(m);
                 m = regex.Match(SignatureMaterial);
             }
         }

         private void CropAddress()
         {
             // Address patterns are tried in list order, and the first one that yields an Address
             // stops the rest.
             foreach (AddressRegexPair ap in RegExpLib.addresses)
             {
                 if ( !string.IsNullOrEmpty(Address) )
                 {
                     break;
                 }

                 int zipIndex = -1;
                 Match zipMatch = ap.PostalCodeRegex.Match(SignatureMaterial);

                 if (zipMatch.Success)
                 {
                     string zipCode = zipMatch.ToString().Trim(StringResources.contextDelims);                     
                     string zipLine = GetContextLine(SignatureMaterial, zipMatch.Index);
                     string zipFullMatch;
                     if (ap.StreetAddressRegex != null)
                     {
                         zipFullMatch = GetContext(zipCode, zipLine);
                     }
                     else
                     {
                         zipFullMatch = GetContext(zipCode, zipLine);
                     }

                     // The zip context is located by its first occurrence and removed. Its
                     // position also becomes a candidate start of the contact zone.
                     zipIndex = SignatureMaterial.IndexOf(zipFullMatch);
                     ContactZoneStart = zipIndex;
                     SignatureMaterial = SignatureMaterial.Remove(zipIndex, zipFullMatch.Length)
                                         .Trim(StringResources.contextDelims);
                     // The builder starts with the zip context; a street part, if found, is put in
                     // front of it.
                     StringBuilder addressBuilder = new StringBuilder(zipFullMatch);     
                     if (ap.StreetAddressRegex != null)
                     {
                         // Only street matches before the zip's old position are used. Matches
                         // shorter than two characters after trimming are skipped. A match is also
                         // skipped when a block delimiter lies between it and the zip, which marks
                         // a separate block.
                         zipMatch = ap.StreetAddressRegex.Match(SignatureMaterial);
                         while (zipMatch.Success && zipMatch.Index < zipIndex)
                         {
                             string streetCode = zipMatch.ToString().Trim(StringResources.contextDelims);
                             if (streetCode.Length < 2)
                             {
                                 zipMatch = zipMatch.NextMatch();
                                 continue;
                             }

                             int bodyDelim = SignatureMaterial.IndexOfAny(StringResources.blockDelims, zipMatch.Index);
                             if ( bodyDelim >= 0 && bodyDelim < zipIndex )
                             {
                                 zipMatch = zipMatch.NextMatch();
                                 continue;
                             }

                             int streetIndex = zipMatch.Index;
                             // This skips leading context delimiters so the line is taken from
                             // real text. FirstOrDefault returns the character when it is a
                             // delimiter and '\0' when it is not, which ends the loop.
                             while (StringResources.contextDelims.FirstOrDefault(x => x == SignatureMaterial[streetIndex]) != 0)
                             {
                                 streetIndex++;
                             }

                             string streetLine = GetContextLine(SignatureMaterial, streetIndex);
                             string streetFullmatch = GetContext(streetCode, streetLine);
                             if (string.IsNullOrEmpty(streetFullmatch) )
                             {
                                 streetFullmatch = streetCode;
                             }

                             // Moves the contact zone start to the street line's position if that
                             // lies earlier.
                             ContactZoneStart = SignatureMaterial.IndexOf(streetLine);
                             addressBuilder.Insert(0, " ");
                             // Inserting the space and then the street at index 0 gives "street
                             // zip", for example "12 Main St" + " " + "Springfield 12345".
                             addressBuilder.Insert(0, streetFullmatch);
                             break;
                         }
                     }
                     Address = addressBuilder.ToString().Trim(StringResources.nameTokenDelims);
                 }
             }
         }

         /// <summary>
         /// JobTitle may already have been set while CropCompanyName split a comma-separated
         /// company.
         /// </summary>
         private void CropJobTitle()
         {
             if (!string.IsNullOrEmpty(JobTitle))
             {
                 return;
             }

             JobTitle = CropFromDictionary(Resources.title_dictionary, StringResources.jobTitleCharset, false);
         }

         private void StripContactZone()
         {
             // Cuts off everything from the earliest address position onward. A ContactZoneStart
             // of -1, or one at or past the end, leaves the text unchanged.
             if (ContactZoneStart >= 0 && ContactZoneStart < SignatureMaterial.Length)
                 SignatureMaterial = SignatureMaterial.Substring(0, ContactZoneStart);
         }

         private void CropCompanyName()
         {
             if (!string.IsNullOrEmpty(Email))
             {
                 Match emailMatch = RegExpLib.emailParse.Match(Email);
                 if (emailMatch.Success)
                 {
                     string domain = emailMatch.Groups["domain"].Value;
                     string[] parts = domain.Split(new char[] { '.' });
                     domain = parts[0];
                     if (domain.Length > 0)
                     {
                         emailMatch = Regex.Match(SignatureMaterial, domain, RegexOptions.IgnoreCase);
                         string foundDomain = null;
                         int foundIndex = -1;
                         if (emailMatch.Success)
                         {
                             foundIndex = emailMatch.Index;
                             foundDomain = domain;
                         }
                         else
                         {
                             // When the label is absent, tokens of four or more characters that
                             // occur inside the label are counted. For label "acmewidgets" and
                             // tokens "Acme", "Widgets", "Sales", the count reaches 2 at
                             // "Widgets". "Sales" does not match and 2 exceeds best, so best
                             // becomes 2 with "Widgets" and its position. Shorter tokens are
                             // ignored.
                             int tokenCount = 0;
                             int best = 0;
                             int bestPos = -1;
                             string bestDom = string.Empty;
                             string[] tokens = SignatureMaterial.Split(StringResources.contextDelims,
                                     StringSplitOptions.RemoveEmptyEntries);
                             foreach (string token in tokens)
                             {
                                 if (token.Length >= 4)
                                 {
                                     if (domain.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                                     {
                                         foundIndex = SignatureMaterial.IndexOf(token);
                                         foundDomain = token;
                                         tokenCount++;
                                     }
                                     else if (tokenCount > best)
                                     {
                                         best = tokenCount; tokenCount = 0;
                                         bestPos = foundIndex; bestDom = foundDomain;
                                     }
                                 }
                             }
                             // Records a run of matching tokens that reaches the end of the token
                             // list, which the loop itself never closes.
                             if (tokenCount > best)
                             {
                                 best = tokenCount; tokenCount = 0;
                                 bestPos = foundIndex; bestDom = foundDomain;
                             }
                             foundIndex = bestPos;
                             foundDomain = bestDom;
                         }
                         if (foundIndex >= 0)
                         {
                             string matchLine = GetContextLine(SignatureMaterial, foundIndex);
                             // The company is the context piece of the found line that contains
                             // the domain or token, and it is removed from SignatureMaterial.
                             Company = GetContext(foundDomain, matchLine);
                             if (!string.IsNullOrEmpty(Company) )
                             {
                                 SignatureMaterial = SignatureMaterial.Remove(SignatureMaterial.IndexOf(Company),
                                                     Company.Length);
                                 int delimIndex = Company.IndexOf(',');
                                 if ( delimIndex >= 0 )
                                 {
                                     // Each comma part is checked against the title dictionary.
                                     // The four-argument overload works on the part only, so
                                     // SignatureMaterial is not changed. The first title found is
                                     // cut out of Company.
                                     string[] companies = Company.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
                                     foreach (string comp in companies)
                                     {
                                         JobTitle = CropFromDictionary(comp, Resources.title_dictionary, StringResources.jobTitleCharset, false );
                                         if ( !string.IsNullOrEmpty(JobTitle) )
                                         {
                                             Company = Company.Remove(Company.IndexOf(JobTitle), JobTitle.Length);
                                             Company = Company.Trim(StringResources.contextDelims);
                                             return;
                                         }
                                     }
                                 }
                                 // Returning here skips the dictionary fallback even when no title
                                 // was found in the parts.
                                 return;
                             }
                         }
                     }
                 }
             }

             // Fallbacks: the abbreviation dictionary is matched case-sensitively, then the
             // company dictionary case-insensitively, and each removes what it found.
             if (string.IsNullOrEmpty(Company))
             {
                 Company = CropFromDictionary(Resources.company_abbr_dictionary, StringResources.jobTitleCharset, false);
             }
             if (string.IsNullOrEmpty(Company))
             {
                 Company = CropFromDictionary(Resources.company_dictionary, StringResources.jobTitleCharset, true);
             }
            return;
         }

        #endregion

        #region Crop support

         private void CropSignature()
         {
             if (string.IsNullOrEmpty(Body))
             {
                 return;
             }
             Start = 0;
             // Leading and trailing line breaks go first, so blank lines at the ends do not count
             // as lines.
             Body = Body.Trim(StringResources.lineBreakDelims);
             int pos = 0;
             string line;
             // Skips forward-marker lines to find where the real text starts. When a marker is on
             // the last line, GetLine leaves pos at -1, Start becomes -1, and the check below
             // gives up.
             while (pos >= 0)
             {
                 line = GetLine(Body, ref pos);
                 if (line.Length == 0)
                 {
                     Start = pos;
                 }
                 else
                 {
                     if (line.IndexOf(StringResources.forwardedMessage,
                         StringComparison.OrdinalIgnoreCase) >= 0)
                     {
                         Start = pos;
                         continue;
                     }
                     else
                     {
                         break;
                     }
                 }
             }
             if (string.IsNullOrEmpty(Body) || Start < 0)
             {
                 return;
             }

             string senderName = FullName ?? string.Empty;

             // A "from" header must start exactly at Start; its first occurrence is what is
             // compared. The sender is the rest of that header line.
             if (Body.IndexOf(StringResources.from) == Start)
             {
                 pos = Start;
                 senderName = GetLine(Body, ref pos).Remove(0, StringResources.from.Length);

                 // Then detect first empty string with any lenght
                 while (pos >= 0)
                 {
                     // GetLine swallows whole runs of line breaks, so a line reads as empty here
                     // only when trimming bodyDelims leaves nothing. If no such line is found, pos
                     // ends at -1 and Body is not cut.
                     string emptyLineBefore = GetLine(Body, ref pos).Trim(StringResources.bodyDelims);
                     if (emptyLineBefore.Length <= 0)
                         break;
                 }

                 // Finally erase all the message body before that line
                 if (pos >= 0)
                 {
                     Body = Body.Substring(pos);
                     Start = 0;
                 }
             }

             // For each quoting mark, the lines after it are scanned. When quoted lines follow,
             // everything from the mark to just after the last quoted line is replaced by a blank
             // line, so text after the quote survives. Say the mark is at 3 and the quote ends at
             // 30: characters 3 to 29 become "\n\n". With no quoted lines, Body is cut at the
             // mark. Each pass removes the mark, so the search restarts on the changed Body.
             foreach (Regex r in RegExpLib.quotingMarks)
             {
                 Match m = r.Match(Body);
                 while (m.Success)
                 {
                     int previousPos = Body.IndexOfAny(StringResources.lineBreakDelims, m.Index + m.Length);
                     int quotingPos = -1;
                     while (previousPos >= 0)
                     {
                         line = GetLine(Body, ref previousPos);
                         if (string.IsNullOrEmpty(line))
                         {
                             // Blank lines before any quote are skipped, and the first blank line
                             // after a quote ends the quoted block.
                             if (quotingPos > 0)
                             {
                                 break;
                             }
                             continue;
                         }

                         if (RegExpLib.quote.IsMatch(line))
                         {
                             quotingPos = previousPos;
                         }
                         else if (quotingPos < 0)
                         {
                             break;
                         }
                     }
                     if (quotingPos > 0)
                     {
                         int prevReplyDepth = quotingPos - m.Index;
                         if (prevReplyDepth >= 0)
                         {
                             Body = Body.Remove(m.Index, prevReplyDepth);
                             Body = Body.Insert(m.Index, "\n\n");
                         }
                     }
                     else if (m.Index >= 0)
                     {
                         Body = Body.Substring(0, m.Index);
                     }

                     m = r.Match(Body);
                 }
             }

             string[] senderParts = senderName.Split(new char[] { '<', '[', '>', ']' },
                                         StringSplitOptions.RemoveEmptyEntries);
             if (senderParts.Length >= 2)
             {
                 Email = senderParts[1];
                 senderName = senderParts[0];
             }
             else
             {
                 senderParts = senderName.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                 if (senderParts.Length == 2)
                 {
                     Email = senderParts[0];
                     senderName = senderParts[1];
                 }
             }

             if (!string.IsNullOrEmpty(Email))
             {
                 pos = Email.IndexOf("mailto:");
                 if ( pos >= 0 )
                 {
                     // 7 is the length of "mailto:".
                     Email = Email.Remove(pos, 7);
                 }
             }

             senderName = senderName.Trim(StringResources.nameDelims);
             FullName = senderName;

             // A new "From" start after Start ends the current message. Body is re-based so Start
             // becomes 0.
             Match m1 = RegExpLib.newMailStart_From.Match(Body, Start);
             if ( m1.Success && m1.Index > Start )
             {
                 Body = Body.Substring(Start, m1.Index - Start);
                 Start = 0;
             }

             m1 = RegExpLib.newMailStart_HYPERLINK.Match(Body, Start);
             if (m1.Success && m1.Index > Start)
             {
                 // Cuts at the last line break before the hyperlink marker. When no break lies
                 // after Start, Body is emptied, and detection then finds nothing.
                 int lastNewLine = Body.LastIndexOfAny(StringResources.lineBreakDelims, m1.Index);
                 if ( lastNewLine > Start )
                 {
                     Body = Body.Substring(Start, lastNewLine - Start);
                     Start = 0;
                 }
                 else
                 {
                     Body = string.Empty;
                 }
             }

             End = Body.Length;

             bool foundSign = false;
             // Without a usable name (empty or itself an address), keywords are tried first;
             // otherwise the sender name is tried first. Email position comes next and keywords
             // last, and any success moves Start.
             if (string.IsNullOrEmpty(FullName) || RegExpLib.emailFull.IsMatch(FullName))
             {
                 foundSign = DetectSignatureKeywords();
             }
             else
             {
                 foundSign = DetectSignatureBySenderName();
             }
             if ( !foundSign )
             {
                 foundSign = DetectSignatureByEmailPosition();
             }
             if ( !foundSign )
             {
                 foundSign = DetectSignatureKeywords();
             }
             if ( !foundSign )
             {
                 return;
             }

             // Each disclaimer marker found after Start can pull End back, so End ends at the
             // earlier of the two. A marker at index 0 is ignored.
             int disclaimerPos = Body.IndexOf(StringResources.confidential, Start, StringComparison.OrdinalIgnoreCase);
             if ( disclaimerPos > 0 && disclaimerPos < End )
             {
                 End = disclaimerPos;
             }

             disclaimerPos = Body.IndexOf(StringResources.notice, Start, StringComparison.OrdinalIgnoreCase);
             if ( disclaimerPos > 0 && disclaimerPos < End )
             {
                 End = disclaimerPos;
             }
             // SignatureBody is set only for a non-empty range.
             if ( Start >= 0 && End > Start )
             {
                 SignatureBody = Body.Substring(Start, End - Start);
                 SignatureMaterial = SignatureBody;
             }
         }

         private bool DetectSignatureBySenderName()
         {
             // The full name at the start of a line wins, using its first occurrence. Otherwise
             // the name parts are searched, first case-sensitively and then ignoring case. True
             // means Start was moved.
             int ind = Body.IndexOf("\n" + FullName, StringComparison.OrdinalIgnoreCase);
             if ( ind >= 0 )
             {
                 Start = ind;
             }
             else
             {
                 string[] nameParts = FullName.Split(StringResources.nameTokenDelims, StringSplitOptions.RemoveEmptyEntries);
                 if (!FindNamePart(nameParts, false))
                 {
                     if (!FindNamePart(nameParts, true))
                     {
                         return false;
                     }
                 }
             }
             return true;
         }

         private bool DetectSignatureKeywords()
         {
             int linepos = 0;
             string keywords = Resources.signature_keywords;
             string strTrimmed = GetLine(keywords, ref linepos);

             while (strTrimmed.Length > 0)
             {
                 // Each line of the keyword resource is used as a regex, in resource order. The
                 // first one that matches anywhere in Body sets Start, even if that is before the
                 // earlier Start.
                 Match m = Regex.Match(Body, strTrimmed, RegexOptions.IgnoreCase);
                 if (m.Success)
                 {
                     Start = m.Index;
                     return true;
                 }

                 strTrimmed = GetLine(keywords, ref linepos);
             }
             return false;
         }

         private bool DetectSignatureByEmailPosition()
         {
             if (string.IsNullOrEmpty(Email))
             {
                 return false;
             }
             int pos = Body.IndexOf(Email, StringComparison.OrdinalIgnoreCase);
             if ( pos >= 0 )
             {
                 // Start becomes the last blank line ("\n\n") before the first occurrence of
                 // Email. Without such a line this strategy fails.
                 pos = Body.LastIndexOf("\n\n", pos);
                 if (pos >= 0)
                 {
                     Start = pos;
                     return true;
                 }
             }
             return false;
         }

         private bool FindNamePart(string[] nameParts, bool ignoreCase)
         {
             // For each name part of three or more characters, occurrences are searched backward
             // from End. The word running from a hit to the next context delimiter is rejected if
             // it looks like an email, so a name inside an address does not count. An accepted hit
             // moves Start only forward, and a later part can move it further.
             bool foundSignature = false;
             int pos, strPlace;
             string strTrimmed;
             foreach (string strPart in nameParts)
             {
                 if (strPart.Length < 3)
                 {
                     continue;
                 }
                 pos = End;
                 while (pos >= 0)
                 {
                     pos = Body.LastIndexOf(strPart, pos, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
                     if (pos >= 0 && pos < End)
                     {
                         strPlace = Body.IndexOfAny(StringResources.contextDelims, pos);
                         // When no delimiter follows, IndexOfAny gives -1 and the search for this
                         // part ends.
                         if (strPlace < pos)
                         {
                             break;
                         }

                         strTrimmed = Body.Substring(pos, strPlace - pos);
                         if (!RegExpLib.emailRE1.IsMatch(strTrimmed))
                         {
                             if (pos <= Start)
                             {
                                 break;
                             }
                             Start = pos;
                             foundSignature = true;
                             break;
                         }
                     }
                 }
             }
             return foundSignature;
         }

         private string EmailEvaluator(Match m)
         {
             string mValue = m.ToString();
             // Matches that look like image file names are removed but never taken as the address.
             if (mValue.IndexOf(".jpg") >= 0 || mValue.IndexOf(".gif") >= 0 ||
                 mValue.IndexOf(".png") >= 0)
             {
                 return string.Empty;
             }
             // The first address is kept, and a later one differing only in case replaces it.
             // Every match is removed from the text.
             if (string.IsNullOrEmpty(Email))
             {
                 Email = mValue;
             }
             else if (Email.Equals(mValue, StringComparison.CurrentCultureIgnoreCase))
             {
                 Email = mValue;
             }
             return string.Empty;
         }

         private string UriEvaluator(Match m)
         {
             string mValue = m.ToString();
             if (string.IsNullOrEmpty(WebSite))
             {
                 int pos = mValue.IndexOf('/');
                 if (pos > 0 && pos < mValue.Length - 1)
                 {
                     if (mValue[pos + 1] == '/')
                     {
                         pos = mValue.IndexOf('/', pos + 2);
                     }
                 }
                 if (pos > 0)
                 {
                     mValue = mValue.Substring(0, pos);
                 }
                 WebSite = mValue;
                 if (!WebSite.Contains("www") && !WebSite.Contains("http"))
                 {
                     // A host with neither "www" nor "http" is put back into the text, without its
                     // path. Otherwise the match is removed, as are all matches once WebSite is
                     // set.
                     return mValue;
                 }
             }
             return string.Empty;
         }

         private enum PhoneNumberType
         {
             phone = 0,
             fax = 1,
             cellphone = 2,
             unknown = 3
         }

         private void CropPhoneByMatch(Match m)
         {
             string matchLine = GetContextLine(SignatureMaterial, m.Index);
             // The label is read from the line up to the number: a token context would end at the
             // ':' of "Tel:" or the '(' of an area code and lose it.
             string matchContext = matchLine.Substring(0, matchLine.IndexOf(m.ToString()) + m.Length);
             // Digits become spaces so that only label letters are left to classify. "T: 555 1234"
             // then splits to the single token "T".
             matchContext = Regex.Replace(matchContext, @"\d+", " ");
             string phoneString = null;
             PhoneNumberType phType = GetPhoneType(matchContext, ref phoneString);

             string matchtoString = m.ToString();
             int ind = matchLine.IndexOf(matchtoString);
             int placeAfterPhone = ind + matchtoString.Length;

             // The phone text is extended up to the next body delimiter after the number.
             // GetContext then picks the segment holding the number, using the phone charset.
             ind = matchLine.IndexOfAny(StringResources.bodyDelims, placeAfterPhone);
             if (ind > placeAfterPhone)
             {
                 placeAfterPhone = ind;
             }
             matchLine = matchLine.Substring(0, placeAfterPhone);
             matchtoString = GetContext(m.ToString(), matchLine, StringResources.phoneCharset, StringResources.phoneDelims);
             if (!string.IsNullOrEmpty(phoneString))
             {
                 // The label keyword is removed at its first case-insensitive occurrence from the
                 // start of the number's line.
                 int lineBreak = SignatureMaterial.LastIndexOfAny(StringResources.lineBreakDelims, m.Index);
                 SignatureMaterial = SignatureMaterial.Remove(SignatureMaterial.IndexOf(phoneString, lineBreak + 1, 
                     StringComparison.OrdinalIgnoreCase), 
                     phoneString.Length);
             }
             // Removing every copy of the number is what lets CropPhoneExpression's loop advance.
             SignatureMaterial = SignatureMaterial.Replace(matchtoString, "");
             int openingBrackets = 0;
             int closingBrackets = 0;
             foreach (char ch in matchtoString)
             {
                 switch (ch)
                 {
                     case '(':
                         openingBrackets++;
                         break;
                     case ')':
                         closingBrackets++;
                         break;
                 }
             }
             // Unbalanced brackets are trimmed from the ends, so "(555 123" becomes "555 123".
             // Spaces just inside brackets are then closed up.
             if (openingBrackets != closingBrackets)
             {
                 matchtoString = matchtoString.Trim(')', '(');
             }
             matchtoString = matchtoString.Replace("( ", "(");
             matchtoString = matchtoString.Replace(" )", ")");
             matchtoString = matchtoString.Trim();
             // Only the first number of each type is kept. An unknown type, such as icq, is still
             // removed from the text.
             switch (phType)
             {
                 case PhoneNumberType.phone:
                     if (string.IsNullOrEmpty(Phone))
                     {
                         Phone = matchtoString;
                     }
                     break;
                 case PhoneNumberType.fax:
                     if (string.IsNullOrEmpty(Fax))
                     {
                         Fax = matchtoString;
                     }
                     break;
                 case PhoneNumberType.cellphone:
                     if ( string.IsNullOrEmpty( CellPhone ) )
                         CellPhone = matchtoString;
                     break;
                 default:
                     break;
             }
         }

         private PhoneNumberType GetPhoneType(string line, ref string foundMatch)
         {
             // Keywords are checked as case-insensitive substrings in this fixed order, so when a
             // line contains several labels the earliest check wins, for example "cell" before
             // "office".
             if (line.IndexOf("cell", StringComparison.OrdinalIgnoreCase) >= 0)
             {
                 foundMatch = "cell";
                 return PhoneNumberType.cellphone;
             }
             else if (line.IndexOf("office", StringComparison.OrdinalIgnoreCase) >= 0)
             {
                 foundMatch = "office";
                 return PhoneNumberType.phone;
             }
             else if (line.IndexOf("fax", StringComparison.OrdinalIgnoreCase) >= 0)
             {
                 foundMatch = "fax";
                 return PhoneNumberType.fax;
             }
             else if (line.IndexOf("phone", StringComparison.OrdinalIgnoreCase) >= 0)
             {
                 foundMatch = "phone";
                 return PhoneNumberType.phone;
             }
             else if (line.IndexOf("tel", StringComparison.OrdinalIgnoreCase) >= 0)
             {
                 foundMatch = "tel";
                 return PhoneNumberType.phone;
             }
             else if (line.IndexOf("voice", StringComparison.OrdinalIgnoreCase) >= 0)
             {
                 foundMatch = "voice";
                 return PhoneNumberType.phone;
             }
             else if (line.IndexOf("direct", StringComparison.OrdinalIgnoreCase) >= 0)
             {
                 foundMatch = "direct";
                 return PhoneNumberType.phone;
             }
             else if (line.IndexOf("icq", StringComparison.OrdinalIgnoreCase) >= 0)
             {
                 foundMatch = "icq";
                 return PhoneNumberType.unknown;
             }
             else
             {
                 // Single-letter labels such as "F:" or "(m)" count only as whole tokens after
                 // splitting.
                 string[] lineParts = line.Split(new char[] { ':', ' ', '/', ')', '(', '.', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                 foreach (string part in lineParts)
                 {
                     if (part.Equals("f", StringComparison.OrdinalIgnoreCase))
                     {
                         foundMatch = "f";
                         return PhoneNumberType.fax;
                     }
                     else if (part.Equals("t", StringComparison.OrdinalIgnoreCase))
                     {
                         foundMatch = "t";
                         return PhoneNumberType.phone;
                     }
                     else if (part.Equals("c", StringComparison.OrdinalIgnoreCase))
                     {
                         foundMatch = "c";
                         return PhoneNumberType.cellphone;
                     }
                     else if (part.Equals("m", StringComparison.OrdinalIgnoreCase))
                     {
                         foundMatch = "m";
                         return PhoneNumberType.cellphone;
                     }
                 }
                 // With no label, the number fills the first empty slot in the order Phone, Fax,
                 // CellPhone. foundMatch stays unset, so no label is removed.
                 if (string.IsNullOrEmpty(Phone))
                 {
                     return PhoneNumberType.phone;
                 }
                 else if (string.IsNullOrEmpty(Fax))
                 {
                     return PhoneNumberType.fax;
                 }
                 else
                 {
                     return PhoneNumberType.cellphone;
                 }
             }
         }

         /// <summary>
         /// Returns the line at startpos without its breaks and moves startpos past the whole run
         /// of breaks that follows. For "ab\r\n\r\ncd" starting at 0 it returns "ab" with startpos
         /// 6, then "cd" with startpos -1. A negative startpos returns an empty string, which
         /// callers treat as the end of a list.
         /// </summary>
         private string GetLine(string str, ref int startpos)
         {
             if (startpos < 0)
             {
                 return string.Empty;
             }
             string line;
             int pos = str.IndexOfAny(StringResources.lineBreakDelims, startpos);
             if (pos >= startpos)
             {
                 line = str.Substring(startpos, pos - startpos).Trim(StringResources.lineBreakDelims);
                 ++pos;
                 while (pos < str.Length && StringResources.lineBreakDelims.Contains(str[pos]) ) ++pos;
                 startpos = pos;
             }
             else
             {
                 line = str.Substring(startpos).Trim(StringResources.lineBreakDelims);
                 startpos = pos; 
             }
             return line;
         }

         private string GetContext(string match, string line)
         {   
             return GetContext(match, line, StringResources.tokenCharset);
         }

         private string GetContext(string match, string line, string charset )
         {
             return GetContext(match, line, charset, StringResources.contextDelims);
         }

         /// <summary>
         /// The charset is a regex used as a separator. The first piece containing the match,
         /// compared ignoring case, is returned trimmed of delims, or an empty string if no piece
         /// contains it.
         /// </summary>
         private string GetContext(string match, string line, string charset, char[] delims)
         {
             string[] contexts = Regex.Split(line, charset, RegexOptions.IgnoreCase);
             foreach (string cont in contexts)
             {
                 int m = cont.IndexOf(match, StringComparison.OrdinalIgnoreCase);
                 if (m >= 0)
                 {
                     return cont.Trim(delims);
                 }
             }
             return string.Empty;
         }

         /// <summary>
         /// Removes the first occurrence of the accepted context from SignatureMaterial.
         /// </summary>
         private string CropFromDictionary(string dictionary, string charset, bool ignoreCase)
         {
             string context = CropFromDictionary(SignatureMaterial, dictionary, charset, ignoreCase);
             if (context.Length > 0)
             {
                 SignatureMaterial = SignatureMaterial.Remove(SignatureMaterial.IndexOf(context), context.Length);
             }
             return context;
         }
         /// <summary>
         /// Each dictionary line is a regex, tried in order. A match's context is taken from its
         /// line with the charset split and trimmed of '-' and spaces. Context with five or more
         /// tokens is treated as running prose, cleared, and the next entry is tried. Shorter
         /// context is accepted and ends the search.
         /// </summary>
         private string CropFromDictionary(string source, string dictionary, string charset, bool ignoreCase)
         {
             int linepos = 0;
             string context = string.Empty;
             string str = GetLine(dictionary, ref linepos);

             while (str.Length > 0)
             {
                 Match m = Regex.Match(source, str, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                 if (m.Success)
                 {
                     context = GetContextLine(source, m.Index);
                     str = m.ToString();
                     // Test that this is not a happy part of a signature, 
                     // some piece of a disclaimer, or another silly thing 
                     // that accidentally matches up with dictionary entries.
                     bool needSkip = true;

                     if (context.Length > 0)
                     {
                         context = GetContext(str, context, charset);
                         context = context.Trim('-', ' ');
                         string[] strings = context.Split(StringResources.contextDelims, StringSplitOptions.RemoveEmptyEntries);
                         if (strings.Length >= 5)
                         {
                             needSkip = false;
                             context = string.Empty;
                         }
                     }

                     if (needSkip)
                     {
                         break;
                     }
                 }
                 str = GetLine(dictionary, ref linepos);
             }
             if (context.Length > 0)
             {
                 source = source.Remove(source.IndexOf(context), context.Length);
             }
             
             return context;
         }

         /// <summary>
         /// Returns the line that holds index. If index is itself on a break, the line after it is
         /// returned: in "ab\ncd", index 2 or 4 gives "cd". When nextBreak is not past lineBreak,
         /// as for index 1 in "a\n\nb", the whole text is returned.
         /// </summary>
         private string GetContextLine(string context, int index)
         {
             int lineBreak = context.LastIndexOfAny(StringResources.lineBreakDelims, index);
             if ( lineBreak < 0 )
             {
                 lineBreak = 0;
             }
             else
             {
                 lineBreak++;
             }
             int nextBreak = context.Length;
             if (index < context.Length)
             {
                 int breakDelim = context.IndexOfAny(StringResources.lineBreakDelims, index + 1);
                 if (breakDelim > 0)
                 {
                     nextBreak = breakDelim;
                 }
             }
             if ( nextBreak > lineBreak )
             {
                 return context.Substring(lineBreak, nextBreak - lineBreak);
             }
             return context;
         }

        #endregion
    }
}
