/*
 * Base for HTTP messages that holds their header list and converts it to and from text.
 * ParseHeaders splits each line at its first colon into name and content and stops at the first
 * empty line. EncodeHeaders writes one line per header in list order; callers add the blank line
 * that ends the header block.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace NProtocol.Http
{
	public abstract class HttpMessage : ICodable
	{

		List<NProtocol.Http.Header.HttpHeader> headers = new System.Collections.Generic.List<NProtocol.Http.Header.HttpHeader>();

		public abstract int Decode(byte[] bytes, int startIndex);

		public abstract byte[] Encode();

		public IList<NProtocol.Http.Header.HttpHeader> Headers
		{
			get { return headers; }
		}

		protected int ParseHeaders(string[] headerLines)
		{
			int index = 0;
			// Headers of an earlier decode are dropped, so decoding again does not repeat them.
			Headers.Clear();
			// Parse headers
			foreach (string line in headerLines)
			{
				// An empty line marks the end of the header block; anything after it is not read.
				if (line.Length == 0)
				{
					break;
				}
				// The name is everything before the first colon and at most one whitespace
				// character after the colon is dropped, so "Host: a:1" gives name "Host" and
				// content "a:1"; names keep their case.
				Match match = Regex.Match(line, "^([^:]*):\\s?(.*)$");
				if (match.Success)
				{
					string name = match.Groups[1].Value;
					string content = match.Groups[2].Value;
					
					NProtocol.Http.Header.HttpHeader header = new NProtocol.Http.Header.HttpHeader(name, content);
					Headers.Add(header);

				}
				else
				{
					// A non-empty line without a colon aborts parsing; headers read before it stay
					// in the list.
					throw new HttpException("Invalid header: " + line);
				}
				index++;
			}

			// Number of header lines read before the blank line or the end of the array.
			return index;
		}

		protected string EncodeHeaders()
		{
			StringBuilder stringBuilder = new StringBuilder();
			foreach (NProtocol.Http.Header.HttpHeader header in Headers)
			{
				stringBuilder.Append(header.Name + ": " + header.Content + "\r\n");
			}
			return stringBuilder.ToString();
		}
	}
}
