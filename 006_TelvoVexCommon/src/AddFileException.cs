/*
 * Exception type that carries a message and the exception that caused it.
 */
namespace TelvoVex.Common
{
   using System;

   public class AddFileException : Exception
   {
      public AddFileException(string sMessage, Exception innerException)
         : base(sMessage, innerException)
      {
      }
   }
}
