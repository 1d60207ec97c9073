using System;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace IRacing
{
    /// <summary>
    /// Query over a YAML document, such as the session info.
    /// </summary>
    public class YamlQuery
    {
        private readonly Lazy<YamlNode> node;

        public YamlQuery(string yaml)
        {
            // Parse on first query, so that errors reach the caller of the query.
            node = new Lazy<YamlNode>(() => Parse(yaml));
        }

        private YamlQuery(YamlNode node)
        {
            this.node = new Lazy<YamlNode>(() => node);
        }

        /// <summary>
        /// Steps into the value of a mapping's key.
        /// </summary>
        public YamlQuery this[string key]
        {
            get
            {
                if (node.Value is YamlMappingNode mapping && mapping.Children.TryGetValue(new YamlScalarNode(key), out YamlNode child))
                    return new YamlQuery(child);
                throw new YamlQueryException($"No key '{key}'.");
            }
        }

        /// <summary>
        /// Picks the item of a sequence whose key equals a value.
        /// </summary>
        public YamlQuery this[string key, object value]
        {
            get
            {
                // Find the item by the text of its key.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                YamlNode item = (node.Value as YamlSequenceNode)?.Children.OfType<YamlMappingNode>().FirstOrDefault(mapping =>
                    value != null && mapping.Children.TryGetValue(new YamlScalarNode(key), out YamlNode child) && (child as YamlScalarNode)?.Value == text);
                if (item == null)
                    throw new YamlQueryException($"No item whose '{key}' is '{text}'.");
                return new YamlQuery(item);
            }
        }

        /// <summary>
        /// The text of a scalar.
        /// </summary>
        public string Value => (node.Value as YamlScalarNode)?.Value ?? throw new YamlQueryException("Not a scalar.");

        private static YamlNode Parse(string yaml)
        {
            // Load the first document.
            try
            {
                var stream = new YamlStream();
                stream.Load(new StringReader(yaml));
                return stream.Documents.FirstOrDefault()?.RootNode ?? throw new YamlQueryException("No document.");
            }
            catch (YamlException exception)
            {
                throw new YamlQueryException("Not valid YAML: " + exception.Message);
            }
        }

        public class YamlQueryException : Exception
        {
            public YamlQueryException(string message) : base(message)
            {
            }
        }
    }
}
