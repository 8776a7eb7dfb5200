/*
 * Models an HTTP/1.x status response: a status code, a reason phrase and the headers kept by the
 * HttpMessage base. Decode reads the bytes as UTF-8 text and splits off the first CRLF-ended line.
 * It matches that line against an HTTP/1.0 or 1.1 status pattern and passes the remaining lines to
 * ParseHeaders. Encode does the reverse, writing a status line, the encoded headers and a closing
 * CRLF.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NProtocol.Http.Response
{
    public class HttpResponse : HttpMessage
    {
        int statusCode;
        string reasonPhrase;

        public int StatusCode
        {
            get { return statusCode; }
        }

        public string ReasonPhrase
        {
            get { return reasonPhrase; }
        }

        public HttpResponse(int statusCode, string reasonPhrase)
        {
            this.statusCode = statusCode;
            this.reasonPhrase = reasonPhrase;
        }

        /// <summary>
        /// Decodes the whole array from index 0, so a malformed status line throws HttpException
        /// from this constructor.
        /// </summary>
        public HttpResponse(byte[] bytes)
        {
            Decode(bytes, 0);
        }

        #region ICodable Members

        public override int Decode(byte[] bytes, int startIndex)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            // The rest of the array from startIndex is decoded, and the end index is returned.
            string contents = utf8.GetString(bytes, startIndex, bytes.Length - startIndex);

            int newLineIndex = contents.IndexOf("\r\n");
            // With no CRLF there is no complete status line, so the whole text is rejected.
            if (newLineIndex < 0)
            {
                throw new HttpException("Invalid status line: " + contents);
            }
            string startLine = contents.Substring(0, newLineIndex);
            // The reason phrase is the rest of the line and may hold spaces, as in "Not Found".
            Match statusLineMatch = Regex.Match(startLine, @"^HTTP/1\.[01]\s+(\d+)\s+(.+)$");
            if (statusLineMatch.Success)
            {
                // For a line such as "HTTP/1.0 200 OK", group 1 yields 200 and group 2 yields
                // "OK".
                statusCode = int.Parse(statusLineMatch.Groups[1].Value);
                reasonPhrase = statusLineMatch.Groups[2].Value;
            }
            else
            {
                throw new HttpException("Invalid status line: " + startLine);
            }

            // Splitting with StringSplitOptions.None keeps empty entries, so the blank line that
            // ends the headers reaches ParseHeaders as an empty string.
            string[] headerLines = contents.Substring(newLineIndex + 2).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            ParseHeaders(headerLines);
            return bytes.Length;
        }

        public override byte[] Encode()
        {
            StringBuilder builder = new StringBuilder();
            // The version written is always 1.1, whatever version was decoded.
            builder.Append("HTTP/1.1 " + statusCode + " " + reasonPhrase + "\r\n");
            builder.Append(EncodeHeaders());
            // The final CRLF follows the header text, and no body is appended.
            builder.Append("\r\n");

            UTF8Encoding utf8 = new UTF8Encoding();
            return utf8.GetBytes(builder.ToString());
        }

        #endregion
    }
}
