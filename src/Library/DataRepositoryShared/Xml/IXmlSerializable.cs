using System.Xml.Linq;

namespace Library.DataRepositoryShared.Xml
{
    /// <summary>
    /// A record or definition that can be written to and read from the model's XML files.
    /// </summary>
    public interface IXmlSerializable
    {
        XElement ToXml();
        void FromXml(XElement element);
    }
}
