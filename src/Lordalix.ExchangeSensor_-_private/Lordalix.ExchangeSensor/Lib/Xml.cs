/*
 * Builds XML text for output. XmlProducer wraps an XmlWriter that writes into a StringBuilder and
 * opens the prtg root as soon as it is made. Begin and End must pair up around nested elements,
 * and ToString closes the document, so it comes last. Prtg writes either its results or an error
 * flag, followed by the text. PrtgMeta writes one item element per entry, using lowercased keys.
 * Numbers are formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Lordalix.Xml
{
    public enum XmlProducerMode
    {
        Indented
    }

    /// <summary>
    /// Writes a PRTG EXE/XML document: the root element prtg and the elements within it
    /// </summary>
    public class XmlProducer
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly XmlWriter _writer;

        public XmlProducer(XmlProducerMode mode)
        {
            // The XML declaration is left out, so the output begins with the prtg element itself.
            _writer = XmlWriter.Create(_text, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = mode == XmlProducerMode.Indented });
            _writer.WriteStartElement("prtg");
        }

        public void Begin(string name)
        {
            _writer.WriteStartElement(name);
        }

        public void Element(string name, string value)
        {
            // The writer escapes the value, so text holding quotes, '<' or '&' reads back
            // unchanged.
            _writer.WriteElementString(name, value);
        }

        public void End()
        {
            _writer.WriteEndElement();
        }

        public override string ToString()
        {
            // Closes every element still open, including prtg, so after this the writer accepts no
            // more content.
            _writer.WriteEndDocument();
            _writer.Flush();
            return _text.ToString();
        }
    }

    public class Result
    {
        public int Channel { get; set; }
        public long? IntValue { get; set; }
        /// <summary>
        /// Nullable values: when FloatValue is set it is written instead of IntValue.
        /// </summary>
        public double? FloatValue { get; set; }
        public bool Warning { get; set; }

        public Result(int channel)
        {
            Channel = channel;
        }

        public Result(int channel, long value) : this(channel)
        {
            IntValue = value;
        }

        public void Write(XmlProducer xml)
        {
            xml.Begin("result");
            xml.Element("channel", Channel.ToString(CultureInfo.InvariantCulture));
            if (FloatValue.HasValue)
            {
                // Uses the invariant culture so that 2.5 stays "2.5" under a culture such as
                // de-DE; the float flag is added only on this path.
                xml.Element("value", FloatValue.Value.ToString(CultureInfo.InvariantCulture));
                xml.Element("float", "1");
            }
            else
            {
                // A result with neither value set is written as 0.
                xml.Element("value", (IntValue ?? 0).ToString(CultureInfo.InvariantCulture));
            }
            if (Warning)
            {
                xml.Element("warning", "1");
            }
            xml.End();
        }
    }

    public class Prtg
    {
        public string Text { get; set; }
        public bool Error { get; set; }
        public List<Result> Results { get; } = new List<Result>();

        public Prtg(string text)
        {
            Text = text;
        }

        public override string ToString()
        {
            var xml = new XmlProducer(XmlProducerMode.Indented);
            // With Error set, any results already added are left out entirely, and only the error
            // flag and the text are written.
            if (Error)
            {
                xml.Element("error", "1");
            }
            else
            {
                Results.ForEach(r => r.Write(xml));
            }
            // The text element always follows the results or the error flag.
            xml.Element("text", Text);
            return xml.ToString();
        }

        public void Print()
        {
            Console.WriteLine(ToString());
        }
    }

    public class MetaItem
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class PrtgMeta
    {
        public List<MetaItem> Items { get; } = new List<MetaItem>();

        public override string ToString()
        {
            var xml = new XmlProducer(XmlProducerMode.Indented);
            foreach (MetaItem item in Items)
            {
                xml.Begin("item");
                foreach (KeyValuePair<string, string> property in item.Properties)
                {
                    // Keys are lowercased, so "Name" is written as name; keys that differ only by
                    // case in one item become two elements with the same name.
                    xml.Element(property.Key.ToLowerInvariant(), property.Value);
                }
                xml.End();
            }
            return xml.ToString();
        }

        public void Print()
        {
            Console.WriteLine(ToString());
        }
    }
}
