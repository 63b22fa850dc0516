/*
 * Exception that signals a cancellation; its message always comes from Messages.Cancelled.
 */
using System;

namespace Braretro.Common.Utility;

public class UserCancelledException : Exception
{
    public UserCancelledException()
    {
    }

    public override string Message
    {
        get { return Messages.Cancelled; }
    }
}
