using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Messages
{
    /// <summary>
    /// A status text for the user.
    /// </summary>
    public class InformationMessage
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// An error to show to the user.
    /// </summary>
    public class ErrorMessage
    {
        public string Message { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>
    /// Sent when the start-up load has ended; Error is set when it failed.
    /// </summary>
    public class FrameworkInitialized
    {
        public string Message { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>
    /// Sent when loading the data failed three times in a row.
    /// </summary>
    public class FrameworkInitializeFailed
    {
        public string Message { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>
    /// Asks the application to restart.
    /// </summary>
    public class RestartApplicationMessage
    {
    }

    /// <summary>
    /// Asks the data manager to save the model.
    /// </summary>
    public class SaveModelMessage
    {
    }

    /// <summary>
    /// Asks the data manager to load the model again.
    /// </summary>
    public class FrameworkReloadMessage
    {
    }

    /// <summary>
    /// Tells the pages that items of the model changed.
    /// </summary>
    public class MessageBase
    {
        public IRSProxyItem[] Items { get; set; }
    }

    public class ModelItemAdded : MessageBase
    {
    }

    public class ModelItemRemoved : MessageBase
    {
    }

    /// <summary>
    /// Asks the data manager to save new items; the callback gets the items and the error.
    /// </summary>
    public class SaveNewItemMessage
    {
        public IEnumerable<IRSProxyItem> Items { get; set; }
        public Action<IEnumerable<IRSProxyItem>, Exception> Callback { get; set; }
    }
}
