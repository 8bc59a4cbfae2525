/*
 * Wraps one private MVVM Light Messenger instance, so messages only reach recipients registered on
 * the same Messenger object.
 */
using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// The messenger of the program, delegating to MVVM Light's messenger.
    /// </summary>
    public class Messenger : IMessenger
    {
        private readonly GalaSoft.MvvmLight.Messaging.Messenger _messenger = new GalaSoft.MvvmLight.Messaging.Messenger();

        public void Send<T>(T message)
        {
            _messenger.Send(message);
        }

        public void Register<T>(object recipient, Action<T> action)
        {
            // The first true makes the recipient also receive messages of types derived from T;
            // the last true keeps the action alive until Unregister.
            _messenger.Register(recipient, true, action, true);
        }

        public void Unregister(object recipient)
        {
            _messenger.Unregister(recipient);
        }
    }
}
