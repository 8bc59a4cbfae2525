using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// Sends messages between parts of the program that do not know each other. A recipient
    /// registered for a type also receives messages of derived types.
    /// </summary>
    public interface IMessenger
    {
        void Send<T>(T message);
        void Register<T>(object recipient, Action<T> action);
        void Unregister(object recipient);
    }
}
