using System;

namespace Library.DataProxy.Helpers
{
    /// <summary>
    /// Turns field values into the text that records carry, and back.
    /// </summary>
    public interface ISerializeHelper
    {
        string SerializeObject(object value);
        object DeserializeObject(string text, Type type);
    }
}
