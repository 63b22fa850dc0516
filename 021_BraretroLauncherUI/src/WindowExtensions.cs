/*
 * Loads a compiled markup resource into an existing window through non-public WPF members reached
 * by reflection. The resource part is found from the relative URI and its stream is opened. That
 * stream is then parsed with the window as root, against a base URI built from the application's
 * pack base.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;

namespace Braretro.Launcher.UI
{ 
    public static class WindowExtensions
    {
        public static void InitializeComponentFromUri(this Window window, string baseUri)
        {
            Uri uri = new Uri(baseUri, UriKind.Relative);

            PackagePart part = (PackagePart)typeof(Application).GetMethod("GetResourceOrContentPart", 
                                BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { uri });
        
            Stream stream = part.GetStream();

             // The relative URI is resolved against this base so that relative references inside
             // the markup resolve to the application's resources.
             Uri packAppBaseUri = (Uri)typeof(BaseUriHelper).GetProperty("PackAppBaseUri", 
                                BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);

             Uri resourceLocater = new Uri(packAppBaseUri, uri);

             ParserContext parserContext = new ParserContext();
             parserContext.BaseUri = resourceLocater;

             // Passing the window as the root object fills that existing instance instead of
             // creating a new one.
             typeof(XamlReader).GetMethod("LoadBaml", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { stream, parserContext, window, true });
                            
        }
    }
}
