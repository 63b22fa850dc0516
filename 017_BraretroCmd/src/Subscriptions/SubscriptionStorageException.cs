namespace Braretro.Cmd.Subscriptions;

using System;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Properties;

/// <summary>Represents an error being thrown due to a problem in subscription storage.</summary>
public class SubscriptionStorageException : ErrorMsgException
{
    public SubscriptionStorageException(string msg, Exception inner) : base(msg, inner)
    {
    }
}

/// <summary>Subscription storage IO exception</summary>
public class SubscriptionStorageIOException : SubscriptionStorageException
{
    /// <summary>
    /// This wraps a storage load failure with a fixed resource message and keeps the original as
    /// the inner exception.
    /// </summary>
    public SubscriptionStorageIOException(Exception inner) : base(Resources.SubscriptionStorageLoadError, inner)
    {
    }
}
