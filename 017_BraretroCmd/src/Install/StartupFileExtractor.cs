/*
 * Builds a Startup from the startup entry that StartupUtil reads from an image path, returning
 * null when none is found, and passing the first shortcut's filename or null.
 */
using Braretro.Cmd.Images.Resolver;
using PelvaZa.Config;
using PelvaZa.Core;

namespace Braretro.Cmd.Install
{
  public class StartupFileExtractor
  {
    private readonly ImageResolver _resolver;

    public StartupFileExtractor( ImageResolver resolver )
    {
      _resolver = resolver;
    }

    public Startup ExtractImageStartupFile( string imgPath )
    {
      var startupFile = StartupUtil.GetSingleStartupFromImage( imgPath );
      if ( startupFile == null )
        return null;

      // Only the first shortcut is kept, so an entry with several shortcuts loses the rest.
      return new Startup( startupFile.FullPath, startupFile.CommandLine, null, null,
                          startupFile.Shortcuts.Count > 0 ? startupFile.Shortcuts[ 0 ].Filename : null );
    }
  }
}
