namespace PelvaZa.Config.Config
{
	using System;
	using System.Xml;
	using PelvaZa.Config.Extensions;

	/// <summary>
	/// Holds code-signing certificate settings. Each setter marks the handler changed only when the
	/// value actually differs.
	/// </summary>
	public class Certificate : IConfigHandler
	{
		public const string XmlName = "Certificate";

		private const string c_FileAttribute = "file";
		private const string c_PasswordAttribute = "password";
		private const string c_TimestampServerAttribute = "timestamp";

		private string _filePath;
		private string _password;
		private string _timestampServer;
		private bool _fChanged;

		public string FilePath
		{
			get
			{
				return _filePath;
			}
			set
			{
				if (value != this._filePath)
				{
					this._filePath = value;
					this.MarkChanged();
				}
			}
		}

		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				if (value != this._password)
				{
					this._password = value;
					this.MarkChanged();
				}
			}
		}

		public string TimestampServer
		{
			get
			{
				return this._timestampServer;
			}
			set
			{
				if (value != this._timestampServer)
				{
					this._timestampServer = value;
					this.MarkChanged();
				}
			}
		}

		public Certificate()
		{
		}

		#region IConfigHandler Members
		public string Name
		{
			get
			{
				return XmlName;
			}
		}
		public bool Changed
		{
			get
			{
				return _fChanged;
			}
		}
		public void MarkChanged()
		{
			_fChanged = true;
		}

		public void Save(XmlTextWriter writer)
		{
			// Null or empty values write no attribute, so after Save and Load they come back as
			// null.
			if (!String.IsNullOrEmpty(_filePath))
			{
				writer.WriteAttribute(c_FileAttribute, _filePath);
			}

			if (!String.IsNullOrEmpty(_password))
			{
				writer.WriteAttribute(c_PasswordAttribute, _password);
			}

			if (!String.IsNullOrEmpty(_timestampServer))
			{
				writer.WriteAttribute(c_TimestampServerAttribute, _timestampServer);
			}
		}
		/// <summary>
		/// Missing attributes become null. Load does not set Changed, because it assigns the fields
		/// directly rather than through the setters.
		/// </summary>
		public void Load(XmlTextReader reader)
		{
			_filePath = reader.GetAttribute(c_FileAttribute);
			_password = reader.GetAttribute(c_PasswordAttribute);
			_timestampServer = reader.GetAttribute(c_TimestampServerAttribute);
		}

		public void ResetChanged()
		{
			_fChanged = false;
		}
		#endregion
	}
}
