using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataRepositoryShared.Data;

namespace Library.DataRepositoryShared.Xml
{
    /// <summary>
    /// Writes records and definitions as XML elements and reads the records back from an XML
    /// document, whatever its root.
    /// </summary>
    public class XmlSerializer
    {
        /// <summary>
        /// The elements of the items, one after the other, for a root of the given format version.
        /// </summary>
        public string ToXml(List<IXmlSerializable> items, long version)
        {
            return string.Concat(items.Select(i => i.ToXml().ToString(SaveOptions.DisableFormatting)));
        }

        public List<RSEntity> DataFromXml(string xml)
        {
            return XDocument.Parse(xml).Descendants("RSEntity").Select(e =>
            {
                var entity = new RSEntity();
                entity.FromXml(e);
                return entity;
            }).ToList();
        }
    }
}
