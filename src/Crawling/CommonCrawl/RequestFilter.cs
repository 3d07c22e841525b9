/*
 * One index filter made of a field, a mode, a comparison type and an expression. Compile writes
 * the text that follows "filter=": an optional '!', then '=' or '~' or nothing, the field's key,
 * ':', and the escaped expression. Parse reads that text back, so both methods depend on the same
 * prefix order and the same key spellings in FieldNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CefSharpShared.Crawling.CommonCrawl
{
    public class RequestFilter
    {
        public FilterFieldName FieldName { get; set; }
        public FilterMode Mode { get; set; }
        public FilterType Type { get; set; }
        public string Expression { get; set; }

        /// <summary>
        /// Every one of the ten FilterFieldName members gets a key here. Compile looks fields up by
        /// key, and Parse looks them up by value.
        /// </summary>
        static RequestFilter()
        {
            FieldNames = new Dictionary<FilterFieldName, string>();
            FieldNames[FilterFieldName.Digest] = "digest";
            FieldNames[FilterFieldName.FileName] = "filename";
            FieldNames[FilterFieldName.Length] = "length";
            FieldNames[FilterFieldName.Mime] = "mime";
            FieldNames[FilterFieldName.MimeDetected] = "mime-detected";
            FieldNames[FilterFieldName.Offset] = "offset";
            FieldNames[FilterFieldName.Status] = "status";
            FieldNames[FilterFieldName.Timestamp] = "timestamp";
            FieldNames[FilterFieldName.Url] = "url";
            FieldNames[FilterFieldName.UrlKey] = "urlkey";
        }

        public string Compile()
        {
            var sb = new StringBuilder();

            // The '!' always precedes the type marker. For example, DoesNot, Contain, Mime and
            // "text/html" compile to "!mime:text%2Fhtml".
            if (this.Mode == FilterMode.DoesNot)
                sb.Append("!");
            if (this.Type == FilterType.Equal)
                sb.Append('=');
            else if (this.Type == FilterType.Match)
                sb.Append('~');

            sb.Append(FieldNames[this.FieldName]);
            sb.Append(':');
            // A null expression compiles as an empty one.
            sb.Append(Uri.EscapeDataString(Expression??""));
            return sb.ToString();
        }

        private static readonly Dictionary<FilterFieldName, string> FieldNames;

        /// <summary>
        /// Trace of "!=status:200": mode DoesNot, index 1; '=' gives Equal, index 2; field
        /// "status"; expression "200". Any failure is rethrown as ArgumentException, including
        /// empty text, a bare "!" (index out of range), a missing colon, or an unknown key (First
        /// throws).
        /// </summary>
        public static RequestFilter Parse(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("Invalid value.");
                value = value.Trim();
                var charIndex = 0;
                var mode = value[charIndex] == '!' ? FilterMode.DoesNot : FilterMode.Does;
                charIndex += mode == FilterMode.DoesNot ? 1 : 0;
                var type = value[charIndex] == '=' ? FilterType.Equal : value[charIndex]=='~' ? FilterType.Match : FilterType.Contain;
                charIndex += type == FilterType.Contain ? 0 : 1;

                var otherPart = value.Substring(charIndex);
                var colonIndex = otherPart.IndexOf(':');
                if(colonIndex < 0)
                    throw new ArgumentException("Invalid value.");
                // The field key is trimmed and matched case-sensitively. The expression is
                // untrimmed and may contain further colons.
                var fieldName = otherPart.Substring(0, colonIndex).Trim();
                var expression = Uri.UnescapeDataString(otherPart.Substring(colonIndex+1));
                var fieldNameRecord = FieldNames.First(f => f.Value == fieldName);

                return new RequestFilter(fieldNameRecord.Key, mode, type, expression);
            }
            catch
            {
                throw new ArgumentException("Invalid filter value.");
            }
        }

        /// <summary>
        /// Used by object initializers, as in CommonCrawlRequest.Default.
        /// </summary>
        public RequestFilter()
        {
        }

        public RequestFilter(FilterFieldName fieldName, FilterMode mode, FilterType type, string expression)
        {
            this.Mode = mode;
            this.Type = type;
            this.FieldName = fieldName;
            this.Expression = expression;
        }
    }
}
