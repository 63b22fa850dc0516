/*
 * Signals an invalid package; its message is always the shared Messages.InvalidPackage text.
 */
using System;

namespace Braretro.Common.Config
{
	public class InvalidPackageException : Exception
	{
		public InvalidPackageException()
			: base()
		{ }

		public override string Message
		{
			get
			{
				return Messages.InvalidPackage;
			}
		}
	}
}
