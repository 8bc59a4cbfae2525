/*
 * Holds an entity type's definition and copies it in two ways. Clone makes a shallow copy whose
 * column and method tables can change apart from the original's. ToXml and FromXml turn the type
 * and its columns into an XML element and back, leaving Methods out. In both kinds of copy the
 * per-column values are copied over, but Clone keeps sharing the RSMetaField and RSMetaMethod
 * objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Library.DataRepositoryShared.Xml;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// The definition of an entity type: its base type, its fields by id and its methods by id.
    /// </summary>
    public class RSMetaEntity : IXmlSerializable
    {
        public Guid ID { get; set; }
        public Guid BaseTypeID { get; set; }
        public string Caption { get; set; }
        public string DataSource { get; set; }
        public bool Disabled { get; set; }
        public Dictionary<Guid, RSMetaField> Columns { get; set; } = new Dictionary<Guid, RSMetaField>();
        public Dictionary<Guid, RSMetaMethod> Methods { get; set; }

        /// <summary>
        /// A copy with its own column and method tables.
        /// </summary>
        public RSMetaEntity Clone()
        {
            // MemberwiseClone copies the scalar properties and the dictionary references; the next
            // two lines replace those references, so adding or removing a column or method on the
            // clone leaves the original's tables alone. The RSMetaField and RSMetaMethod objects
            // inside are still shared, so editing one field's settings shows in both copies.
            var clone = (RSMetaEntity)MemberwiseClone();
            clone.Columns = new Dictionary<Guid, RSMetaField>(Columns);
            // Methods has no initializer and may be null; the clone then keeps null instead of
            // getting an empty table.
            clone.Methods = Methods == null ? null : new Dictionary<Guid, RSMetaMethod>(Methods);
            return clone;
        }

        public XElement ToXml()
        {
            // Each column becomes a Column child with every flag as an attribute. DefaultValue is
            // written as invariant-culture text and left out when null, so FromXml can tell a null
            // default from an empty string.
            return new XElement("RSMetaEntity",
                new XAttribute("ID", ID),
                new XAttribute("BaseTypeID", BaseTypeID),
                new XAttribute("Caption", Caption ?? ""),
                new XAttribute("DataSource", DataSource ?? ""),
                new XAttribute("Disabled", Disabled),
                Columns.Values.Select(c => new XElement("Column",
                    new XAttribute("ID", c.ID),
                    new XAttribute("Caption", c.Caption ?? ""),
                    new XAttribute("DataType", c.DataType),
                    new XAttribute("IsReference", c.IsReference),
                    new XAttribute("ManyReference", c.ManyReference),
                    new XAttribute("IsCalculated", c.IsCalculated),
                    new XAttribute("IsCaption", c.IsCaption),
                    new XAttribute("IsAction", c.IsAction),
                    new XAttribute("IsWorkFlow", c.IsWorkFlow),
                    new XAttribute("ReferenceEndpointID", c.ReferenceEndpointID),
                    new XAttribute("Source", c.Source ?? ""),
                    c.DefaultValue == null ? null : new XAttribute("DefaultValue", Convert.ToString(c.DefaultValue, CultureInfo.InvariantCulture)))));
        }

        /// <summary>
        /// Columns is replaced as a whole, while Methods is left as it was, because the XML carries
        /// no methods.
        /// </summary>
        public void FromXml(XElement element)
        {
            ID = Guid.Parse(element.Attribute("ID").Value);
            BaseTypeID = Guid.Parse(element.Attribute("BaseTypeID").Value);
            Caption = element.Attribute("Caption").Value;
            DataSource = element.Attribute("DataSource").Value;
            Disabled = bool.Parse(element.Attribute("Disabled").Value);
            // ToDictionary keyed by ID throws ArgumentException when two Column elements share an
            // ID, whereas RSEntity.FromXml keeps the last one. DefaultValue comes back as a string
            // or null whatever its type was before writing, so a default of 3 reads back as "3".
            Columns = element.Elements("Column").Select(c => new RSMetaField
            {
                ID = Guid.Parse(c.Attribute("ID").Value),
                Caption = c.Attribute("Caption").Value,
                DataType = Guid.Parse(c.Attribute("DataType").Value),
                IsReference = bool.Parse(c.Attribute("IsReference").Value),
                ManyReference = bool.Parse(c.Attribute("ManyReference").Value),
                IsCalculated = bool.Parse(c.Attribute("IsCalculated").Value),
                IsCaption = bool.Parse(c.Attribute("IsCaption").Value),
                IsAction = bool.Parse(c.Attribute("IsAction").Value),
                IsWorkFlow = bool.Parse(c.Attribute("IsWorkFlow").Value),
                ReferenceEndpointID = Guid.Parse(c.Attribute("ReferenceEndpointID").Value),
                Source = c.Attribute("Source").Value,
                DefaultValue = c.Attribute("DefaultValue")?.Value
            }).ToDictionary(c => c.ID);
        }
    }
}
