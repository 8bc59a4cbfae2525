using System.Runtime.Serialization;

namespace DataRepositoryShared
{
    /// <summary>
    /// The value of a field that holds XAML, such as a workflow's activity or a page's content.
    /// </summary>
    [DataContract]
    public class RSXAMLString
    {
        [DataMember]
        public string Value { get; set; }
    }
}
