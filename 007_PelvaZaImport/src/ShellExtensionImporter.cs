/*
 * Collects context-menu shell extensions from a layer's virtual registry and then adds them to
 * that same layer. Discover must run before Import. It rebuilds the list from three class roots,
 * taking COM handlers first and then command-based menu items, and DiscoveredCount reports the
 * result. No de-duplication is done, so an entry found under more than one root is collected once
 * per root. Import copies the list into the layer's ShellExtensions and reports each entry to the
 * progress object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Braretro.Common.Utility;
using PelvaZa.Config;

namespace PelvaZa.Import
{
  internal class ShellExtensionImporter
  {
    private readonly Progress _progress;
    private Layer _layer;
    /// <summary>
    /// Size of the last Discover result; zero before Discover has run.
    /// </summary>
    public int DiscoveredCount
    {
      get
      {
        return this._shellExts.Count;
      }
    }

    private List<ShellExtension> _shellExts = new List<ShellExtension>();
    public ShellExtensionImporter(Layer layer, Progress progress)
    {
      this._layer = layer;
      this._progress = progress;
    }

    public void Discover()
    {
      // Replacing the list rather than appending means a repeated Discover does not double the
      // entries.
      this._shellExts = new List<ShellExtension>();
      this._shellExts.AddRange(this._GetContextMenuHandlers(this._layer.Registry.GetKey("@HKCR@", false, new VirtualNodeIsolation?())));
      this._shellExts.AddRange(this._GetContextMenuHandlers(this._layer.Registry.GetKey("@HKLM@\\Software\\Classes", false, new VirtualNodeIsolation?())));
      this._shellExts.AddRange(this._GetContextMenuHandlers(this._layer.Registry.GetKey("@HKCU@\\Software\\Classes", false, new VirtualNodeIsolation?())));
      this._shellExts.AddRange(this._GetContextMenuItems(this._layer.Registry.GetKey("@HKCR@", false, new VirtualNodeIsolation?())));
      this._shellExts.AddRange(this._GetContextMenuItems(this._layer.Registry.GetKey("@HKLM@\\Software\\Classes", false, new VirtualNodeIsolation?())));
      this._shellExts.AddRange(this._GetContextMenuItems(this._layer.Registry.GetKey("@HKCU@\\Software\\Classes", false, new VirtualNodeIsolation?())));
    }

    /// <summary>
    /// Each subkey of "*\shellex\ContextMenuHandlers" gives a CLSID as its default value. The
    /// server DLL path is the default value of "CLSID\&lt;clsid&gt;\InProcServer32" under the same
    /// classes root. Handlers without a CLSID or a server key are dropped silently, and a null root
    /// yields an empty list.
    /// </summary>
    private List<ShellExtension> _GetContextMenuHandlers(VirtualKeyNode classesNode)
    {
      List<ShellExtension> handlers = new List<ShellExtension>();
      if(classesNode != null)
      {
        VirtualKeyNode handlersKey = classesNode.GetKey("*\\shellex\\ContextMenuHandlers", false, new VirtualNodeIsolation?());
        if(handlersKey != null)
        {
          foreach(VirtualKeyNode handlerNode in handlersKey.Containers)
          {
            string clsid = handlerNode.GetDefaultValue();
            if(!string.IsNullOrEmpty(clsid))
            {
              VirtualKeyNode serverKey = classesNode.GetKey("CLSID\\" + clsid + "\\InProcServer32", false, new VirtualNodeIsolation?())
                ;
              if(serverKey != null)
              {
                string dllPath = serverKey.GetDefaultValue();
                ShellExtension shellExt = ShellExtension.CreateContextMenuHandler(this._layer, clsid, dllPath, null);
                handlers.Add(shellExt);
              }
            }
          }
        }
      }
      return handlers;
    }

    /// <summary>
    /// A subkey of "*\shell" becomes an item only when it has a non-empty default value, used as
    /// its description, and a non-empty default value under its "command" subkey. The "icon" value
    /// is optional. Skipped items are written to the trace output.
    /// </summary>
    private List<ShellExtension> _GetContextMenuItems(VirtualKeyNode classesNode)
    {
      List<ShellExtension> items = new List<ShellExtension>();
      if(classesNode != null)
      {
        VirtualKeyNode shellKey = classesNode.GetKey("*\\shell", false, new VirtualNodeIsolation?());
        if(shellKey != null)
        {
          foreach(VirtualKeyNode itemNode in shellKey.Containers)
          {
            string description = itemNode.GetDefaultValue();
            if(string.IsNullOrEmpty(description))
            {
              Trace.WriteLine(string.Format("Context menu item '{0}' was skipped because it did not have a description string", itemNode.GetFullPath()));
            }
            else
            {
              string icon = itemNode.GetStringValue("icon");
              VirtualKeyNode commandKey = itemNode.GetKey("command", false, new VirtualNodeIsolation?());
              string command = commandKey != null ? commandKey.GetDefaultValue() : string.Empty;
              if(string.IsNullOrEmpty(command))
              {
                Trace.WriteLine(string.Format("Context menu item '{0}' was skipped because it did not have a command string", itemNode.GetFullPath()));
              }
              else
              {
                ShellExtension shellExt = ShellExtension.CreateContextMenuItem(this._layer, description, command, icon);
                items.Add(shellExt);
              }
            }
          }
        }
      }
      return items;
    }

    /// <summary>
    /// Adds each discovered extension to the layer in discovery order. Calling it twice adds every
    /// entry twice.
    /// </summary>
    public void Import()
    {
      foreach(ShellExtension shellExt in this._shellExts)
      {
        this._progress.StartObject(shellExt.DllPath);
        this._layer.ShellExtensions.Add(shellExt);
      }
    }
  }
}
