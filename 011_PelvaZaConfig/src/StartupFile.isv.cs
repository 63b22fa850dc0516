/*
 * Describes one program entry point: its full path in the layers' virtual filesystems, a tag, a
 * command line, a default flag, version data, a target architecture and the shortcuts that refer
 * to it. Each setter marks the owning configuration changed only when the value really differs.
 * Setting FullPath also splits the path into the Name and Dir kept alongside it. The file node and
 * its source path are looked up across the configuration's layers on each request instead of being
 * stored.
 */
using System;
using System.Configuration;
using System.Text;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PelvaZa.Config {
    public class StartupFile : IComparable<StartupFile>{
        private Configuration _config;
	    private string _sTag;
	    private string _sCommandLine;
        private bool _fDefault;

        //Redundant fields:
        private string _sFullPath;
        private string _sName;
        private string _sDir;

        private List<Shortcut> _alShortcuts;

        private System.Version _productVersion;
        private System.Version _fileVersion;
        private string _sFileVersionString;

        private TargetArchitecture _eArchitecture = TargetArchitecture.AnyCpu;

        protected Configuration Config
        {
            get { return _config; }
        }

        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public string Tag
        {
            get
            {
            	// A null tag reads as an empty string, so callers never get null here, though the
            	// setter still stores null as given.
            	if(_sTag == null)
					return String.Empty;
				
				return _sTag;
            }
            set
            {
            	if(_sTag != value)
				{
					_config.MarkChanged();
					
            		_sTag = value;
            	}
            }
        }

        [Xenocode.Client.Attributes.RenameSymbol(false)]
	    public string CommandLine
	    {
		    get
		    {
				if(_sCommandLine == null)
					return String.Empty;
				
		        return _sCommandLine;
		    }
		    set
		    {
				if(_sCommandLine != value)
				{
					_config.MarkChanged();
					
		        	_sCommandLine = value;
				}
		    }
	    }

        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public bool Default
        {
            get
            {
            	return _fDefault;
            }
            set
            {
            	if(_fDefault != value)
				{
					_config.MarkChanged();
					
            		_fDefault = value;
            	}
            }
        }

        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public string FullPath
        {
            get
            {
            	return _sFullPath;
            }
            set
            {
                // Splits on backslashes: C:\App\run.exe gives Name run.exe and Dir C:\App\ with
                // the trailing backslash kept, and C:\App\ gives an empty Name. A path with no
                // backslash, or a null or empty one, becomes the Name with an empty Dir.
                if (value != _sFullPath)
                {
                    _config.MarkChanged();
                    _sFullPath = value;

                    bool fSplit = false;

                    if (!String.IsNullOrEmpty(_sFullPath))
                    {
                        string[] rgs = _sFullPath.Split('\\');
                        if (rgs.Length >= 2)
                        {
                            fSplit = true;

                            _sName = rgs[rgs.Length - 1];

                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < rgs.Length - 1; i++)
                            {
                                sb.Append(rgs[i]);
                                sb.Append('\\');
                            }
                            _sDir = sb.ToString();
                        }
                    }

                    if (!fSplit)
                    {
                        _sName = _sFullPath;
                        _sDir = String.Empty;
                    }

                }
            }
        }

        /// <summary>
        /// Null when no layer holds a file at FullPath.
        /// </summary>
        public virtual string SourcePath
        {
            get
            {
                VirtualFileNode fileNode = GetVirtualFilesystemNode();
	            if (fileNode != null)
                    return fileNode.SourcePath;
                return null;
            }
        }

        public string Name
        {
            get
            {
                return _sName;
            }
        }

        public string Dir
        {
            get
            {
                return _sDir;
            }
        }

        public List<Shortcut> Shortcuts
        {
            get
            {
                return _alShortcuts;
            }
        }

        public Version ProductVersion
        {
            get
            {
                return _productVersion;
            }
            set
            {
                // System.Version overloads != to compare by value, so assigning an equal but
                // separate Version does not mark a change.
                if (_productVersion != value)
                {
                    _config.MarkChanged();
                    _productVersion = value;
                }
            }
        }

        public Version FileVersion
        {
            get
            {
                return _fileVersion;
            }
            set
            {
                if (_fileVersion != value)
                {
                    _config.MarkChanged();
                    _fileVersion = value;
                }
            }
        }

        public string FileVersionString
        {
            get
            {
                return _sFileVersionString;
            }
            set
            {
                if (value != _sFileVersionString)
                {
                    _config.MarkChanged();
                    _sFileVersionString = value;
                }
            }
        }



        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public TargetArchitecture Architecture
        {
            get
            {
            	return _eArchitecture;
            }
            set
            {
            	if(_eArchitecture != value)
				{
					_config.MarkChanged();
					
            		_eArchitecture = value;
            	}
            }
        }

        public bool HasReferences
        {
            get
            {
                return _alShortcuts.Count > 0;
            }
        }



        /// <summary>
        /// Creating a startup file marks the configuration changed at once, even before any
        /// property is set.
        /// </summary>
        public StartupFile(Configuration config)
        {
            _alShortcuts = new List<Shortcut>();
            _config = config;
            _config.MarkChanged();
        }

        /// <summary>
        /// FullPath goes through its setter so that Name and Dir are filled. The other fields are
        /// written directly, and the change is already marked by the chained constructor.
        /// </summary>
        public StartupFile(Configuration config, string sFullPath, string sTag, string sCommandLine, bool fDefault, TargetArchitecture architecture = TargetArchitecture.AnyCpu)
            : this(config)
        {
            FullPath = sFullPath;
            _sTag = sTag;
            _sCommandLine = sCommandLine;
            _fDefault = fDefault;
            _eArchitecture = architecture;
        }

        /// <summary>
        /// Each Delete must take its shortcut out of this list, since the loop ends only when the
        /// list is empty.
        /// </summary>
        public void ClearReferences()
        {
            while (_alShortcuts.Count > 0)
                _alShortcuts[0].Delete();
        }

        /// <summary>
        /// Layers are searched in the configuration's order, and the first layer holding the path
        /// wins.
        /// </summary>
        public VirtualFileNode GetVirtualFilesystemNode()
        {
            foreach (Layer layer in _config.Layers)
            {
                VirtualFileNode fileNode = layer.Filesystem.GetFile(_sFullPath, false);
                if (fileNode != null)
                    return fileNode;
            }
            return null;
        }

        public override string ToString()
        {
            return _sName;
        }

        #region IComparable<StartupFile> Members

        /// <summary>
        /// Compares the argument against this instance, the reverse of the usual order, so an
        /// ascending sort with it puts later-sorting paths first. Paths are compared
        /// case-sensitively first, then tags, where tags that differ only in case count as equal,
        /// then command lines. A differing Default flag returns -1 whichever side is set.
        /// </summary>
        public int CompareTo(StartupFile virtualStartupFile)
        {
            if (string.Compare(virtualStartupFile.FullPath, _sFullPath) != 0)
                return string.Compare(virtualStartupFile.FullPath, _sFullPath);
            if (string.Compare(virtualStartupFile.Tag, _sTag, true) != 0)
                return virtualStartupFile.Tag.CompareTo(_sTag);
            if (string.Compare(virtualStartupFile.CommandLine, _sCommandLine) != 0) //Compare command line with case sensitivity.
                return virtualStartupFile.CommandLine.CompareTo(_sCommandLine);
            if (virtualStartupFile.Default != _fDefault)
                return -1;
            return 0;
        }

        #endregion
	}
}
