using System;

namespace PelvaZa.Config
{
	/// <summary>
	/// Describes a file provided by a semantic definition from user configuration.
	/// </summary>
	public sealed class SemanticFileContribution
	{
		public SemanticFileContribution(string path, string definition)
		{
			// Both fields must contain non-whitespace text; this is checked once here since the
			// setters are private.
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new ArgumentNullException("path");
			}

			if (string.IsNullOrWhiteSpace(definition))
			{
				throw new ArgumentNullException("definition");
			}

			this.Path = path;
			this.Definition = definition;
		}

		public string Path
		{
			get;
			private set;
		}

		public string Definition
		{
			get;
			private set;
		}
	}
}
