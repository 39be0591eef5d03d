/*
 * Builds the XML request envelope for the registrar's OPS protocol and returns it as a string.
 * Build writes a header with version 0.9, then a body whose top-level dt_assoc always carries
 * protocol XCP, the action and the object. It adds an optional nested attributes dt_assoc holding
 * one item per dictionary entry. WriteItem emits each pair as an item element with a key
 * attribute, and XmlWriter escapes the text.
 */
using System.Text;
using System.Xml;

namespace AlreLio.DomainRegistration.OpenSrs;

internal static class OpenSrsOpsEnvelopeBuilder
{
    public static string Build(
        string action,
        string objectName,
        IReadOnlyDictionary<string, string>? attributes = null)
    {
        // Blank action or object names are rejected before any XML is written.
        if (string.IsNullOrWhiteSpace(action))
        {
            throw new ArgumentException("action is required.", nameof(action));
        }

        if (string.IsNullOrWhiteSpace(objectName))
        {
            throw new ArgumentException("objectName is required.", nameof(objectName));
        }

        var settings = new XmlWriterSettings
        {
            OmitXmlDeclaration = false,
            Encoding = Encoding.UTF8,
            Indent = false
        };

        using var stream = new MemoryStream();
        // The writer has its own using block, so it is disposed and has flushed all output before
        // the stream bytes are read at the end.
        using (var writer = XmlWriter.Create(stream, settings))
        {
            writer.WriteDocType("OPS_envelope", null, "ops.dtd", null);
            writer.WriteStartElement("OPS_envelope");
            writer.WriteStartElement("header");
            writer.WriteElementString("version", "0.9");
            writer.WriteEndElement();
            writer.WriteStartElement("body");
            writer.WriteStartElement("data_block");
            writer.WriteStartElement("dt_assoc");
            WriteItem(writer, "protocol", "XCP");
            WriteItem(writer, "action", action);
            WriteItem(writer, "object", objectName);

            // A null or empty dictionary leaves out the attributes item entirely instead of
            // writing an empty dt_assoc.
            if (attributes is not null && attributes.Count > 0)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("key", "attributes");
                writer.WriteStartElement("dt_assoc");
                foreach (var (key, value) in attributes)
                {
                    WriteItem(writer, key, value);
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // These four closes end dt_assoc, data_block, body and OPS_envelope, in that order.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteItem(XmlWriter writer, string key, string value)
    {
        writer.WriteStartElement("item");
        writer.WriteAttributeString("key", key);
        writer.WriteString(value);
        writer.WriteEndElement();
    }
}
