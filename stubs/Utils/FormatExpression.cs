// Stand-in for the host program's platform API: text templates for report texts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace Briraria.Delo.Utils
{
    /// <summary>
    /// Named values and templates for <see cref="FormatExpression"/>: "$name" templates, "$encode"
    /// ("html" encodes the values written), "$label$template" (the markup of label$, {.} is the text).
    /// </summary>
    public class DataScope
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public DataScope()
        {
        }

        public void PutValue(string name, object value)
        {
            lock (_values)
                _values[name] = value;
        }

        internal Dictionary<string, object> Snapshot()
        {
            lock (_values)
                return new Dictionary<string, object>(_values);
        }
    }

    /// <summary>
    /// Fills a text template from data objects. Blocks in braces: {Path}, {Path:fmt}, {Path?A:text?B:text},
    /// {Path=>{inner}}, {$name}, {$name={template}}, {br(sep)}, {label(text)}, {label$(text)}, {'text'}.
    /// A path starting with a number addresses that argument; any other path the current object
    /// (the first argument, or the element navigated to by =>). Output is culture-invariant.
    /// </summary>
    public static class FormatExpression
    {
        /// <summary>Formats the template; a DataScope passed as the last argument supplies the named templates.</summary>
        public static string Format(string template, params object[] args)
        {
            args = args ?? new object[0];
            DataScope scope = args.Length > 0 ? args[args.Length - 1] as DataScope : null;
            if (scope != null)
                Array.Resize(ref args, args.Length - 1);
            var values = scope != null ? scope.Snapshot() : new Dictionary<string, object>();
            bool html = string.Equals(Get(values, "$encode") as string, "html", StringComparison.OrdinalIgnoreCase);
            return new Evaluator { Args = args, Values = values }.Eval(template ?? "", args.Length > 0 ? args[0] : null, html);
        }

        private static object Get(Dictionary<string, object> values, string name)
        {
            object value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        private class Evaluator
        {
            public object[] Args;
            public Dictionary<string, object> Values;   // this call's copy; {$name=...} adds to it

            public string Eval(string template, object current, bool html)
            {
                var tokens = Tokenize(template);
                string name, def;
                foreach (var token in tokens)                  // definitions may be used before they appear
                    if (token.Key && IsDefinition(token.Value, out name, out def))
                        Values[name] = def;

                var sb = new StringBuilder();
                string sep = null, label = null;
                bool afterPart = false;                         // a non-empty part was written last
                foreach (var token in tokens)
                {
                    string body = token.Value;
                    if (!token.Key)
                    {
                        sb.Append(body);                        // literal text cancels a pending separator/label
                        sep = label = null;
                        afterPart = false;
                    }
                    else if (IsDefinition(body, out name, out def))
                    {
                    }
                    else if (body.StartsWith("br(", StringComparison.Ordinal) && body.EndsWith(")", StringComparison.Ordinal))
                    {
                        if (afterPart)
                            sep = body.Substring(3, body.Length - 4);
                    }
                    else if (body.StartsWith("label(", StringComparison.Ordinal) && body.EndsWith(")", StringComparison.Ordinal))
                    {
                        label = Eval(body.Substring(6, body.Length - 7), current, false);
                    }
                    else if (body.StartsWith("label$(", StringComparison.Ordinal) && body.EndsWith(")", StringComparison.Ordinal))
                    {
                        label = Eval(body.Substring(7, body.Length - 8), current, false);
                        var markup = Get(Values, "$label$template") as string;
                        if (markup != null)
                            label = Eval(markup, label, false);
                    }
                    else
                    {
                        string part = Part(body, current, html);
                        if (part.Length > 0)
                        {
                            sb.Append(sep).Append(label).Append(part);
                            sep = null;
                            afterPart = true;
                        }
                        label = null;
                    }
                }
                return sb.ToString();
            }

            /// <summary>Evaluates one value block (the text between its braces).</summary>
            private string Part(string body, object current, bool html)
            {
                if (body.Length >= 2 && body[0] == '\'' && body[body.Length - 1] == '\'')
                    return body.Substring(1, body.Length - 2);
                if (body.StartsWith("$", StringComparison.Ordinal))
                {
                    object named = Get(Values, body);
                    return named is string ? Eval((string)named, current, html) : Text(named, null, html);
                }
                int pathEnd = 0;
                while (pathEnd < body.Length && (char.IsLetterOrDigit(body[pathEnd]) || body[pathEnd] == '.' || body[pathEnd] == '_'))
                    pathEnd++;
                object value = Resolve(body.Substring(0, pathEnd), current);
                string rest = body.Substring(pathEnd);
                if (rest.Length == 0)
                    return Text(value, null, html);
                if (rest[0] == ':')
                    return Text(value, rest.Substring(1), html);
                if (rest.StartsWith("=>", StringComparison.Ordinal))
                {
                    if (value == null)
                        return "";
                    if (!(value is IEnumerable list) || value is string)
                        return Eval(rest.Substring(2), value, html);
                    var sb = new StringBuilder();
                    foreach (object item in list)
                        sb.Append(Eval(rest.Substring(2), item, html));
                    return sb.ToString();
                }
                if (rest[0] == '?' && value != null)
                {
                    string key = Convert.ToString(value, CultureInfo.InvariantCulture);
                    foreach (string branch in SplitTop(rest.Substring(1), '?'))
                    {
                        int colon = branch.IndexOf(':');
                        if (colon > 0 && branch.Substring(0, colon) == key)
                            return Eval(branch.Substring(colon + 1), current, html);
                    }
                }
                return "";
            }

            /// <summary>"" or "." is the current object; a leading number is that argument; then properties.</summary>
            private object Resolve(string path, object current)
            {
                string[] segments = path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                object value = current;
                int k = 0, argIndex;
                if (segments.Length > 0 && int.TryParse(segments[0], NumberStyles.None, CultureInfo.InvariantCulture, out argIndex))
                {
                    value = argIndex < Args.Length ? Args[argIndex] : null;
                    k = 1;
                }
                for (; k < segments.Length && value != null; k++)
                    value = Member(value, segments[k]);
                return value;
            }

            /// <summary>A public property; on a list that lacks it, the property of the first element.</summary>
            private static object Member(object obj, string name)
            {
                var prop = obj.GetType().GetProperty(name);
                if (prop != null && prop.GetIndexParameters().Length == 0)
                    return prop.GetValue(obj);
                if (obj is IEnumerable list && !(obj is string))
                    foreach (object item in list)
                        return item == null ? null : Member(item, name);
                return null;
            }
        }

        /// <summary>The value as text: nothing for null/empty; fmt with {0} wraps the text, else formats it.</summary>
        private static string Text(object value, string fmt, bool html)
        {
            if (value == null)
                return "";
            if (fmt != null && fmt.Contains("{0"))
            {
                string inner = Text(value, null, html);
                return inner.Length == 0 ? "" : string.Format(CultureInfo.InvariantCulture, fmt, inner);
            }
            string text = value is IFormattable f && !(value is Enum)
                ? f.ToString(string.IsNullOrEmpty(fmt) ? null : fmt, CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            return html ? WebUtility.HtmlEncode(text) : text;
        }

        private static bool IsDefinition(string body, out string name, out string template)
        {
            name = template = null;
            int eq = body.IndexOf('=');
            if (!body.StartsWith("$", StringComparison.Ordinal) || eq < 2 || (eq + 1 < body.Length && body[eq + 1] == '>'))
                return false;
            for (int i = 1; i < eq; i++)
                if (!char.IsLetterOrDigit(body[i]) && body[i] != '$' && body[i] != '_')
                    return false;
            name = body.Substring(0, eq);
            template = body.Substring(eq + 1);
            return true;
        }

        /// <summary>Splits a template into literal text (false) and brace blocks without their braces (true).</summary>
        private static List<KeyValuePair<bool, string>> Tokenize(string template)
        {
            var tokens = new List<KeyValuePair<bool, string>>();
            int i = 0;
            while (i < template.Length)
            {
                int open = template.IndexOf('{', i);
                int close = open < 0 ? -1 : Match(template, open);
                if (close < 0)
                {
                    tokens.Add(new KeyValuePair<bool, string>(false, template.Substring(i)));
                    break;
                }
                if (open > i)
                    tokens.Add(new KeyValuePair<bool, string>(false, template.Substring(i, open - i)));
                tokens.Add(new KeyValuePair<bool, string>(true, template.Substring(open + 1, close - open - 1)));
                i = close + 1;
            }
            return tokens;
        }

        /// <summary>Index of the brace closing the one at i, skipping quoted {'...'} blocks; -1 if none.</summary>
        private static int Match(string template, int i)
        {
            int depth = 0;
            for (int k = i; k < template.Length; k++)
            {
                if (template[k] == '{' && k + 1 < template.Length && template[k + 1] == '\'')
                {
                    int quoteEnd = template.IndexOf("'}", k + 2, StringComparison.Ordinal);
                    if (quoteEnd < 0)
                        return -1;
                    if (depth == 0)
                        return quoteEnd + 1;
                    k = quoteEnd + 1;
                }
                else if (template[k] == '{')
                    depth++;
                else if (template[k] == '}' && --depth == 0)
                    return k;
            }
            return -1;
        }

        /// <summary>Splits on a separator outside braces.</summary>
        private static List<string> SplitTop(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int k = 0; k < text.Length; k++)
            {
                if (text[k] == '{') depth++;
                else if (text[k] == '}') depth--;
                else if (text[k] == separator && depth == 0)
                {
                    parts.Add(text.Substring(start, k - start));
                    start = k + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }
    }
}
