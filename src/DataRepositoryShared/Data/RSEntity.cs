/*
 * Converts a record to and from one XML element: ToXml writes the ids, date and flags as
 * attributes and each field as a Field child, and FromXml reads that same layout back and rebuilds
 * FieldData from scratch. The two methods must stay in step, because every attribute that ToXml
 * writes, FromXml expects to find.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Library.DataRepositoryShared.Xml;

namespace DataRepositoryShared.Data
{
    /// <summary>
    /// A record as the hub stores and sends it: its ids and its fields by field definition id.
    /// </summary>
    public class RSEntity : IXmlSerializable
    {
        public Guid Id { get; set; }
        public Guid EntityTypeId { get; set; }
        public Guid BaseTypeId { get; set; }
        public DateTime CreateDate { get; set; }
        public bool Disabled { get; set; }
        public string Source { get; set; }
        public Dictionary<Guid, RSField> FieldData { get; set; } = new Dictionary<Guid, RSField>();

        public XElement ToXml()
        {
            // A field is written as a reference when IsReference is set or its value is a
            // List<Guid>, and then its ids become Ref children. Any other value is written as
            // invariant-culture text, so 1.5 stays "1.5" in any locale. A null value gets
            // Null="true" and no text.
            return new XElement("RSEntity",
                new XAttribute("Id", Id),
                new XAttribute("EntityTypeId", EntityTypeId),
                new XAttribute("BaseTypeId", BaseTypeId),
                new XAttribute("CreateDate", CreateDate.ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("Disabled", Disabled),
                new XAttribute("Source", Source ?? ""),
                FieldData.Values.Select(f => new XElement("Field",
                    new XAttribute("Id", f.FieldDefinitionId),
                    new XAttribute("IsReference", f.IsReference || f.DataValue is List<Guid>),
                    new XAttribute("Source", f.Source ?? ""),
                    f.DataValue == null ? new XAttribute("Null", true) : null,
                    f.DataValue is List<Guid> ids
                        ? (object)ids.Select(id => new XElement("Ref", id))
                        : Convert.ToString(f.DataValue, CultureInfo.InvariantCulture))));
        }

        public void FromXml(XElement element)
        {
            // Every attribute must be present, since a missing one makes .Value throw a
            // NullReferenceException; a malformed Guid or bool throws FormatException.
            Id = Guid.Parse(element.Attribute("Id").Value);
            EntityTypeId = Guid.Parse(element.Attribute("EntityTypeId").Value);
            BaseTypeId = Guid.Parse(element.Attribute("BaseTypeId").Value);
            // The round-trip "o" format together with RoundtripKind keeps the DateTimeKind, so a
            // UTC time written with a trailing Z reads back as UTC and not as local time.
            CreateDate = DateTime.Parse(element.Attribute("CreateDate").Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            Disabled = bool.Parse(element.Attribute("Disabled").Value);
            Source = element.Attribute("Source").Value;
            FieldData = new Dictionary<Guid, RSField>();
            foreach (var field in element.Elements("Field"))
            {
                var rsField = new RSField
                {
                    FieldDefinitionId = Guid.Parse(field.Attribute("Id").Value),
                    IsReference = bool.Parse(field.Attribute("IsReference").Value),
                    Source = field.Attribute("Source").Value
                };
                // Without a Null attribute, a reference field becomes a List<Guid> of its Ref
                // children and any other field becomes its text as a string, so a value written as
                // 42 comes back as "42", not as a number. With Null present, DataValue stays null.
                if (field.Attribute("Null") == null)
                    rsField.DataValue = rsField.IsReference
                        ? (object)field.Elements("Ref").Select(r => Guid.Parse(r.Value)).ToList()
                        : field.Value;
                // Indexer assignment means a repeated field id keeps the last Field element
                // instead of throwing.
                FieldData[rsField.FieldDefinitionId] = rsField;
            }
        }
    }
}
