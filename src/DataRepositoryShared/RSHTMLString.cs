using System.Runtime.Serialization;

namespace DataRepositoryShared
{
    /// <summary>
    /// The value of a field that holds HTML text.
    /// </summary>
    [DataContract]
    public class RSHTMLString
    {
        [DataMember]
        public string Value { get; set; }
    }
}
