/*
 * Wraps a DRMResult in an exception whose message is the result's ErrorMessage, while keeping the
 * whole result in DRMError for code that catches it.
 */
using System;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Properties;
using Braretro.Common.Authentication;
using Braretro.Common.Net;
using Braretro.Common.Shared;

namespace Braretro.Cmd.DRM
{
    public class DRMException : ErrorMsgException
    {
        public DRMResult DRMError { get; private set; }

        public DRMException(DRMResult drmError, Exception baseException = null) :
            base(drmError.ErrorMessage, baseException)
        {
             DRMError = drmError;
        }
    }
}
