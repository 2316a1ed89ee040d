/*
 * A URL template as RFC 6570 defines it, up to level 4. Parameters are set by name, and Resolve
 * expands every expression of the template with them. Each expression is parsed into
 * UrlTemplateVarSpec objects that share the UrlTemplateOperatorInfo of its operator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CaldeDor.Services.Clients.WebAPI
{
    /// <summary>
    /// Holds a template string and a name-to-value map. Resolve reads the current parameters each
    /// time it runs, so it can be called again after a parameter changes and gives the new
    /// expansion.
    /// </summary>
    public class UrlTemplate
    {
        /// <summary>
        /// Characters that are never percent-encoded, the unreserved set of URIs.
        /// </summary>
        private const string Unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
        /// <summary>
        /// Kept as they are only in literal text and under operators that allow reserved
        /// characters, + and #.
        /// </summary>
        private const string Reserved = ":/?#[]@!$&'()*+,;=";

        private readonly string _template;
        /// <summary>
        /// Values are kept as given and sorted only at Resolve time: strings and scalars expand as
        /// one value, dictionaries as maps and other enumerables as lists.
        /// </summary>
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public UrlTemplate(string template)
        {
            Ensure.Argument.NotNull(template, "template");
            _template = template;
        }

        public void SetParameter(string name, object value)
        {
            Ensure.Argument.NotNullOrEmpty(name, "name");
            // Setting a name again replaces its value. A null value is accepted and makes the
            // variable undefined, so it drops out of the expansion.
            _parameters[name] = value;
        }

        /// <summary>
        /// Expands the template. Literal text is kept, with characters that a URI cannot hold
        /// percent-encoded.
        /// </summary>
        public string Resolve()
        {
            var result = new StringBuilder();
            var position = 0;

            while (position < _template.Length)
            {
                // Text before each { is copied with reserved characters kept, so a literal such as
                // here?ref= stays as it is. A stray } there is neither reserved nor unreserved and
                // becomes %7D.
                var open = _template.IndexOf('{', position);
                if (open < 0)
                {
                    result.Append(Encode(_template.Substring(position), true));
                    break;
                }

                // The first } after the { closes the expression. Without one the template is
                // rejected, so "items{id" throws FormatException.
                var close = _template.IndexOf('}', open);
                if (close < 0)
                    throw new FormatException("Unclosed expression in URL template: " + _template);

                result.Append(Encode(_template.Substring(position, open - position), true));
                // Expand gets only the text between the braces, so "{?x,y}" passes "?x,y". An
                // empty "{}" reaches Parse and throws there.
                result.Append(Expand(_template.Substring(open + 1, close - open - 1)));
                position = close + 1;
            }

            return result.ToString();
        }

        private string Expand(string expression)
        {
            var operatorInfo = UrlTemplateOperatorInfo.Get(expression);
            // This is a reference comparison. Every table operator has a one-character prefix to
            // drop, so "?x,y" becomes "x,y". A character not in the table, such as =, stays part
            // of the first variable name.
            if (operatorInfo != UrlTemplateOperatorInfo.Simple)
                expression = expression.Substring(1);

            var result = new StringBuilder();
            var first = true;

            // Parse yields lazily, so a FormatException for a bad spec is raised during this loop,
            // after earlier specs have been appended.
            foreach (var varSpec in Parse(expression, operatorInfo))
            {
                object value;
                // Unset names and undefined values are skipped before any prefix or separator is
                // written, so "?{undef,y}" gives "?768" and "foo{#undef}" gives "foo". An empty
                // string still counts as defined.
                if (!_parameters.TryGetValue(varSpec.VarName.ToString(), out value) || !IsDefined(value))
                    continue;

                // The First string goes before the first defined value only and Separator before
                // each later one, so {?x,y} gives ?x=1024&y=768.
                result.Append(first ? operatorInfo.First : operatorInfo.Separator);
                first = false;

                // Strings are tested first because they are IEnumerable too. Any other value that
                // is not enumerable, such as an int, goes through ToText as a single value.
                if (value is string || !(value is IEnumerable))
                    AppendString(result, varSpec, ToText(value));
                else if (varSpec.Explode)
                    AppendExploded(result, varSpec, value);
                else
                    AppendComposite(result, varSpec, value);
            }

            return result.ToString();
        }

        private static IEnumerable<UrlTemplateVarSpec> Parse(string expression, UrlTemplateOperatorInfo operatorInfo)
        {
            // Splitting on commas means a name cannot hold one. A spec cannot be both exploded and
            // prefixed: in var:3* the * wins and the name stays var:3.
            var specs = expression.Split(',');

            for (var i = 0; i < specs.Length; i++)
            {
                var text = specs[i];
                var varSpec = new UrlTemplateVarSpec(operatorInfo) { First = i == 0 };

                if (text.EndsWith("*"))
                {
                    varSpec.Explode = true;
                    text = text.Substring(0, text.Length - 1);
                }
                else if (text.Contains(":"))
                {
                    // The length must be a plain integer: "var:" or "var:x" make int.Parse throw
                    // FormatException. "var:0" leaves PrefixLength at 0, which AppendString treats
                    // as no prefix.
                    varSpec.PrefixLength = int.Parse(text.Substring(text.IndexOf(':') + 1), CultureInfo.InvariantCulture);
                    text = text.Substring(0, text.IndexOf(':'));
                }

                // Reached by "{}", "{x,}" or "{*}".
                if (text.Length == 0)
                    throw new FormatException("Empty variable name in URL template expression: " + expression);

                varSpec.VarName.Append(text);
                yield return varSpec;
            }
        }

        /// <summary>
        /// Null, an empty list and an empty map are undefined and are left out of the expansion.
        /// </summary>
        private static bool IsDefined(object value)
        {
            if (value == null)
                return false;

            var values = value as IEnumerable;
            // Strings are defined even when empty, which is why they are checked before the
            // enumerable test. A dictionary is enumerated as its entries here.
            return value is string || values == null || values.Cast<object>().Any();
        }

        private static void AppendString(StringBuilder result, UrlTemplateVarSpec varSpec, string value)
        {
            var operatorInfo = varSpec.OperatorInfo;

            if (operatorInfo.Named)
            {
                result.Append(varSpec.VarName);
                // The emptiness test uses the whole value, before the prefix cut. With it,
                // {;empty} gives ;empty and {?empty} gives ?empty=.
                result.Append(value.Length == 0 ? operatorInfo.IfEmpty : "=");
            }

            // PrefixLength counts characters of the unencoded value: {var:3} with value gives val,
            // and a length at or past the end, as in {var:30}, leaves it whole.
            if (varSpec.PrefixLength > 0 && varSpec.PrefixLength < value.Length)
                value = value.Substring(0, varSpec.PrefixLength);

            result.Append(Encode(value, operatorInfo.AllowReserved));
        }

        private static void AppendComposite(StringBuilder result, UrlTemplateVarSpec varSpec, object value)
        {
            var operatorInfo = varSpec.OperatorInfo;

            if (operatorInfo.Named)
                result.Append(varSpec.VarName).Append("=");

            // Unexploded lists and maps become one comma-joined value. {keys} with semi=; and
            // dot=. gives semi,%3B,dot,. and a named operator puts the name once in front, as in
            // ?list=red,green,blue.
            var items = Pairs(value).Select(pair => pair.Key == null
                ? Encode(pair.Value, operatorInfo.AllowReserved)
                : Encode(pair.Key, operatorInfo.AllowReserved) + "," + Encode(pair.Value, operatorInfo.AllowReserved));

            result.Append(string.Join(",", items));
        }

        private static void AppendExploded(StringBuilder result, UrlTemplateVarSpec varSpec, object value)
        {
            var operatorInfo = varSpec.OperatorInfo;

            var items = Pairs(value).Select(pair =>
            {
                // List members take the variable name, which is written unencoded, and map entries
                // take their own encoded key.
                var name = pair.Key == null ? varSpec.VarName.ToString() : Encode(pair.Key, operatorInfo.AllowReserved);
                var encoded = Encode(pair.Value, operatorInfo.AllowReserved);

                // Named operators repeat a name for every member, as in ;list=red;list=green.
                // Unnamed ones write bare list members and key=value for map entries, as in
                // semi=%3B,dot=.
                if (operatorInfo.Named)
                    return name + (pair.Value.Length == 0 ? operatorInfo.IfEmpty : "=" + encoded);

                return pair.Key == null ? encoded : name + "=" + encoded;
            });

            result.Append(string.Join(operatorInfo.Separator, items));
        }

        /// <summary>
        /// The members of a list with a null key, or the entries of a map with their keys.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Pairs(object value)
        {
            // Maps are tested first since they are enumerable too. Their entries come in the order
            // of Keys.
            var map = value as IDictionary;
            if (map != null)
                return map.Keys.Cast<object>().Select(key => new KeyValuePair<string, string>(ToText(key), ToText(map[key])));

            // Any other enumerable becomes a list, and each member, a nested list included, is
            // turned to text with ToText.
            return ((IEnumerable)value).Cast<object>().Select(item => new KeyValuePair<string, string>(null, ToText(item)));
        }

        private static string ToText(object value)
        {
            // The invariant culture keeps numbers free of locale, so 1.5 gives 1.5 everywhere. A
            // null value comes out as an empty string.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Percent-encodes every character but the unreserved ones, and also keeps reserved
        /// characters and existing percent-encoded triplets when allowReserved is set.
        /// </summary>
        private static string Encode(string value, bool allowReserved)
        {
            var result = new StringBuilder();

            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];

                // Triplets pass only with allowReserved. Under + or #, %41 is kept, while without
                // it the same value becomes %2541. 50% is escaped to 50%25 either way, since its %
                // has no two characters after it.
                if (Unreserved.IndexOf(c) >= 0 || (allowReserved && (Reserved.IndexOf(c) >= 0 || IsPercentTriplet(value, i))))
                {
                    result.Append(c);
                    continue;
                }

                // A surrogate pair is encoded as one unit so that its UTF-8 bytes come out whole.
                // é gives %C3%A9 and an emoji gives four triplets, after which i skips the low
                // surrogate.
                var length = char.IsHighSurrogate(c) && i + 1 < value.Length ? 2 : 1;
                foreach (var b in Encoding.UTF8.GetBytes(value.Substring(i, length)))
                    result.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
                i += length - 1;
            }

            return result.ToString();
        }

        private static bool IsPercentTriplet(string value, int index)
        {
            // index + 2 < value.Length requires both following characters to exist before they are
            // tested as hex digits.
            return value[index] == '%' && index + 2 < value.Length && Uri.IsHexDigit(value[index + 1]) && Uri.IsHexDigit(value[index + 2]);
        }
    }

    /// <summary>
    /// What an expression operator of RFC 6570 puts before the first value and between values,
    /// whether values are named, what follows the name of an empty value, and whether reserved
    /// characters are kept.
    /// </summary>
    internal class UrlTemplateOperatorInfo
    {
        /// <summary>
        /// Expand compares against this single instance by reference, and it is not in the
        /// Operators table.
        /// </summary>
        public static readonly UrlTemplateOperatorInfo Simple = new UrlTemplateOperatorInfo("", ",", false, "", false);

        /// <summary>
        /// The arguments are First, Separator, Named, IfEmpty and AllowReserved. Only + and # keep
        /// reserved characters. Only ;, ? and &amp; name their values, and of those only ? and
        /// &amp; write = after the name of an empty value.
        /// </summary>
        private static readonly Dictionary<char, UrlTemplateOperatorInfo> Operators = new Dictionary<char, UrlTemplateOperatorInfo>
        {
            { '+', new UrlTemplateOperatorInfo("", ",", false, "", true) },
            { '#', new UrlTemplateOperatorInfo("#", ",", false, "", true) },
            { '.', new UrlTemplateOperatorInfo(".", ".", false, "", false) },
            { '/', new UrlTemplateOperatorInfo("/", "/", false, "", false) },
            { ';', new UrlTemplateOperatorInfo(";", ";", true, "", false) },
            { '?', new UrlTemplateOperatorInfo("?", "&", true, "=", false) },
            { '&', new UrlTemplateOperatorInfo("&", "&", true, "=", false) }
        };

        public readonly string First;
        public readonly string Separator;
        public readonly bool Named;
        public readonly string IfEmpty;
        public readonly bool AllowReserved;

        private UrlTemplateOperatorInfo(string first, string separator, bool named, string ifEmpty, bool allowReserved)
        {
            First = first;
            Separator = separator;
            Named = named;
            IfEmpty = ifEmpty;
            AllowReserved = allowReserved;
        }

        /// <summary>
        /// The operator that the expression starts with, or the simple one when it starts with a
        /// variable name.
        /// </summary>
        public static UrlTemplateOperatorInfo Get(string expression)
        {
            UrlTemplateOperatorInfo operatorInfo;
            // An empty expression gives Simple. Only the first character is looked up, so {x}
            // gives Simple, as does an unlisted operator such as =.
            return expression.Length > 0 && Operators.TryGetValue(expression[0], out operatorInfo) ? operatorInfo : Simple;
        }
    }
}
