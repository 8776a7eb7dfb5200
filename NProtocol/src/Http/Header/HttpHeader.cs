/*
 * Holds one HTTP header as a name and its raw content. The name is lowercased on construction, so
 * "Content-Type" is stored as "content-type".
 */
using System;

namespace NProtocol.Http.Header
{
	public class HttpHeader
	{
		private string name;
		protected string content;

		public string Name {
			get {
				return this.name;
			}
		}

		public string Content {
			get {
				return this.content;
			}
		}

		public HttpHeader(string name, string content) {
			this.name = name.ToLower();
			this.content = content;
		}
	}
}
