/*
 * Exceptions for invalid configuration and package data. InvalidConfigException falls back to
 * Messages.InvalidConfig when no message is given, and InvalidPackageException always reports
 * Messages.InvalidPackage through its overridden Message.
 */
using System;

namespace PelvaZa.Config
{
  public class InvalidConfigException : Exception
  {
    public InvalidConfigException()
      : this(Messages.InvalidConfig, null)
    {
    }

    public InvalidConfigException(string message)
      : this(message, null)
    {
    }

    public InvalidConfigException(Exception innerException)
      : this(Messages.InvalidConfig, innerException)
    {
    }

    public InvalidConfigException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  public class InvalidPackageException : Exception
  {
    public InvalidPackageException()
      : base()
    {
    }

    public override string Message
    {
      get
      {
        return Messages.InvalidPackage;
      }
    }
  }
}
