using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace FenreNex.Core
{
    /// <summary>
    /// Reads a saved mail (.eml): its From header and its plain and HTML bodies. Multipart
    /// messages are walked part by part, nested ones too; a mail with no parts is its own body.
    /// </summary>
    internal class EMLReader
    {
        private static readonly Regex _boundary = new Regex("boundary=\"?(?<b>[^\";]+)\"?", RegexOptions.IgnoreCase);

        public EMLReader(Stream stream)
        {
            string text;
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }
            // Lines end in "\n" from here on: the header block ends at the first empty line.
            text = text.Replace("\r\n", "\n");

            IDictionary<string, string> headers = ReadHeaders(ref text);
            string from;
            From = headers.TryGetValue("from", out from) ? from : string.Empty;
            ReadPart(headers, text);
        }

        public string From { get; private set; }
        public string Body { get; private set; }
        public string HTMLBody { get; private set; }

        /// <summary>
        /// Takes the header block off the start of text; keys are lower case, folded lines joined.
        /// </summary>
        private static IDictionary<string, string> ReadHeaders(ref string text)
        {
            var headers = new Dictionary<string, string>();
            int end = text.IndexOf("\n\n", StringComparison.Ordinal);
            string block = end >= 0 ? text.Substring(0, end) : text;
            text = end >= 0 ? text.Substring(end + 2) : string.Empty;

            string name = null;
            foreach (string line in block.Split('\n'))
            {
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && name != null)
                {
                    headers[name] += " " + line.Trim();
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                name = line.Substring(0, colon).Trim().ToLowerInvariant();
                headers[name] = line.Substring(colon + 1).Trim();
            }
            return headers;
        }

        private void ReadPart(IDictionary<string, string> headers, string content)
        {
            string contentType;
            if (!headers.TryGetValue("content-type", out contentType))
                contentType = "text/plain";

            Match boundary = _boundary.Match(contentType);
            if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && boundary.Success)
            {
                string delimiter = "--" + boundary.Groups["b"].Value;
                string[] parts = content.Split(new[] { delimiter }, StringSplitOptions.None);
                // parts[0] is the preamble; the closing delimiter leaves "--" ahead of the epilogue.
                for (int i = 1; i < parts.Length && !parts[i].StartsWith("--"); i++)
                {
                    string part = parts[i].StartsWith("\n") ? parts[i].Substring(1) : parts[i];
                    ReadPart(ReadHeaders(ref part), part);
                }
                return;
            }

            string transferEncoding;
            headers.TryGetValue("content-transfer-encoding", out transferEncoding);
            BodyEncoding encoding = Decoders.GetEncoding("Content-Transfer-Encoding: " + transferEncoding);
            string decoded = Decoders.Decode(content.TrimEnd('\n'), encoding);

            if (contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            {
                if (HTMLBody == null)
                    HTMLBody = decoded;
            }
            else if (contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) && Body == null)
            {
                Body = decoded;
            }
        }
    }
}
