/*
 * Signature for an import routine taking a configuration, package path, output folder and
 * progress, and returning a Boolean.
 */
using System;
using Braretro.Common.Utility;
using PelvaZa.Config;

namespace PelvaZa.Import
{
  public delegate Boolean DoImportDelegate(Configuration config,
                                           String sPackagePath,
                                           String sOutputFolder,
                                           Progress status);
}
