/*
 * Exception type that carries only a caller-supplied message and no extra data.
 */
using System;
namespace TelvoVex.Common
{
    public class RegFormatException : Exception
    {
        public RegFormatException(string sMessage)
            : base(sMessage)
        {
        }
    }
}
