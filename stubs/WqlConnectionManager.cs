// Stand-in for the Configuration Manager SDK and its site server. The site is an XML file: each
// child element of its root is an instance of the class that the element is named after; its
// attributes are the instance's properties, and its child elements are string arrays (text only)
// or embedded objects (with attributes). The environment variable CM_SITE_FILE names the file,
// by default site.xml beside the program. Queries are evaluated against that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager : IDisposable
    {
        public WqlQueryProcessor QueryProcessor { get; private set; }

        /// <summary>
        /// Reads the site file; throws when it can't be read.
        /// </summary>
        public bool Connect(string server)
        {
            string siteFile = Environment.GetEnvironmentVariable("CM_SITE_FILE")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml");
            QueryProcessor = new WqlQueryProcessor(XDocument.Load(siteFile));
            return true;
        }

        public bool Connect(string server, string userName, string password)
        {
            return Connect(server);
        }

        /// <summary>
        /// Gives the instance of a path such as SMS_MachineSettings.ResourceID='1'.
        /// </summary>
        public IResultObject GetInstance(string objectPath)
        {
            int dot = objectPath.IndexOf('.');
            IResultObject query = QueryProcessor.ExecuteQuery("SELECT * FROM " + objectPath.Substring(0, dot) + " WHERE " + objectPath.Substring(dot + 1));
            IResultObject instance = query.Cast<IResultObject>().FirstOrDefault();
            if (instance == null)
            {
                throw new ArgumentException("No instance " + objectPath);
            }
            return instance;
        }

        public void Dispose()
        {
            QueryProcessor = null;
        }
    }

    public class WqlQueryProcessor
    {
        private static readonly Regex Token = new Regex(@"'(?:[^'\\]|\\.)*'|\w+|\S");
        private readonly XDocument site;

        public WqlQueryProcessor(XDocument site)
        {
            this.site = site;
        }

        /// <summary>
        /// Evaluates SELECT * or a property list FROM a class, WHERE property = value comparisons
        /// joined by AND and OR (AND binds tighter), and ORDER BY a property, ASC or DESC.
        /// </summary>
        public IResultObject ExecuteQuery(string query)
        {
            List<string> tokens = Token.Matches(query).Cast<Match>().Select(m => m.Value).ToList();
            int i = 0;
            Func<string, bool> accept = word =>
            {
                bool found = i < tokens.Count && ResultObject.SameName(tokens[i], word);
                i += found ? 1 : 0;
                return found;
            };
            Action<string> expect = word =>
            {
                if (!accept(word)) throw new ArgumentException("Expected " + word + " in " + query);
            };

            expect("SELECT");
            List<string> selected = new List<string>();
            do
            {
                selected.Add(tokens[i++]);
            } while (accept(","));
            expect("FROM");
            string className = tokens[i++];

            // Alternatives joined by OR, each a list of comparisons joined by AND.
            List<List<KeyValuePair<string, string>>> condition = new List<List<KeyValuePair<string, string>>> { new List<KeyValuePair<string, string>>() };
            bool more = accept("WHERE");
            while (more)
            {
                string property = tokens[i++];
                expect("=");
                condition.Last().Add(new KeyValuePair<string, string>(property, Literal(tokens[i++])));
                if (accept("OR"))
                {
                    condition.Add(new List<KeyValuePair<string, string>>());
                }
                else
                {
                    more = accept("AND");
                }
            }

            IEnumerable<XElement> instances = site.Root.Elements().Where(e => ResultObject.SameName(e.Name.LocalName, className)
                && condition.Any(all => all.All(c => string.Equals(Value(e, c.Key), c.Value, StringComparison.OrdinalIgnoreCase))));

            if (accept("ORDER"))
            {
                expect("BY");
                string orderBy = tokens[i++];
                Comparer<string> comparer = Comparer<string>.Create(CompareValues);
                instances = accept("DESC") ? instances.OrderByDescending(e => Value(e, orderBy), comparer) : instances.OrderBy(e => Value(e, orderBy), comparer);
                accept("ASC");
            }
            if (i != tokens.Count)
            {
                throw new ArgumentException("Unexpected " + tokens[i] + " in " + query);
            }

            ICollection<string> properties = selected.SequenceEqual(new[] { "*" }) ? null : selected;
            return new ResultObject(instances.Select(e => (IResultObject)new ResultObject(e, properties)).ToList());
        }

        private static string Value(XElement instance, string property)
        {
            return new ResultObject(instance, null)[property].StringValue;
        }

        private static string Literal(string token)
        {
            return token.StartsWith("'") ? Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1") : token;
        }

        private static int CompareValues(string a, string b)
        {
            long x, y;
            if (long.TryParse(a, out x) && long.TryParse(b, out y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
