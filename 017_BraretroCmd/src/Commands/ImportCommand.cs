/*
 * Implements the import command: the first argument picks an import type, and the rest are paths.
 * For imagemeta, each path is parsed as an image reference and its metadata is imported into the
 * local repositories. Any other type takes one file, which is validated and converted in a
 * temporary directory, then stored under a given or derived image name, and the image's usage is
 * recorded. Argument checks run before RunWithOutput and store the paths that it reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;

using Braretro.Common.Utility;
using PelvaZa.Config;

using ManyConsole;

namespace Braretro.Cmd.Commands
{
	public class ImportCommand : OutputCommand
	{
		private string[] _importPaths = null;
		private string _imageName = null;
		private bool _overwrite = false;

		public ImportCommand()
			: base(true)
		{
			IsCommand("import", Properties.Resources.Import_Command_ShortDescription, Properties.Resources.Import_Command_LongDescription);
			HasOption<string>(@"n|name=", Properties.Resources.Command_Name_Help, v => _imageName = v);
			HasOption(@"overwrite", Properties.Resources.Command_Overwrite_Help, v => _overwrite = true);
			AllowsAnyAdditionalArguments(Properties.Resources.Import_Command_AdditionalArguments);
		}

		public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
		{
			// A type and at least one path are needed; only imagemeta accepts more than one path.
			if (remainingArguments.Length < 2)
				return new ConsoleHelpError(Properties.Resources.Command_NoParams);
			// An unrecognized type becomes the enum's zero value here; RunWithOutput rejects it
			// later by parsing the type again.
			var type = ParseImportType(remainingArguments[0]).GetValueOrDefault();
			if (remainingArguments.Length > 2 && type != ImportType.imagemeta)
				return new ConsoleHelpError(Properties.Resources.Command_NoParams);
			// For the arguments "imagemeta a b", this stores ["a", "b"].
			_importPaths = remainingArguments.Skip(1).ToArray();
			return null;
		}

		public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
		{
			var localRepo = factory.GetLocalRepositories();

			var importType = ParseImportType(remainingArguments.First());
			if (!importType.HasValue)
				return Result.Failed(Properties.Resources.Import_Command_NotSupportedType);

			switch (importType)
			{
				case ImportType.imagemeta:
					return ImageMeta(localRepo);
				default:
					return ImportFile(factory, lineOutput, importType.Value, localRepo);
			}
		}

		private Result ImageMeta(LocalRepositories localRepo)
		{
			// Stops at the first name that fails to parse, after the metadata of earlier names has
			// already been imported.
			foreach (var i in _importPaths)
			{
				var imageR = Image.Parse(i);
				if (imageR.IsFailure)
					return imageR.ToResult();
				localRepo.ImportMeta(imageR.Value);
			}
			return new Result();
		}

		private Result ImportFile(ApplicationFactory factory, LineOutput lineOutput, ImportType importType, LocalRepositories localRepo)
		{
			string path = _importPaths.First();
			if (!LongFile.FileExists(path))
				return Result.Failed(Properties.Resources.Error_File_NotExistsFormat1, path);

			Importer i = new Importer(importType);
			var validateResult = i.Validate(path);
			if (validateResult.IsFailure)
				return validateResult.ToResult();


			// try to determine image name
			if (string.IsNullOrEmpty(_imageName))
			{
				// For "C:\x\app.svm" the base name is "app", which then goes through
				// Util.MakeVersionedName; an explicit --name skips this step.
				_imageName = Path.GetFileNameWithoutExtension(path);
				if (!string.IsNullOrEmpty(_imageName))
					_imageName = Util.MakeVersionedName(_imageName);
			}

			Return<Image> imageR = Image.Parse(_imageName);
			if (imageR.IsFailure)
				return imageR.ToResult();

			// Without --overwrite, an existing image of that name stops the import before any
			// conversion work.
			if (!_overwrite && localRepo.Exists(imageR))
				return Result.Failed(Properties.Resources.Error_Image_Exists);

			// Reading and storing the converted file both happen inside this block, while the
			// temporary directory given to DoImport still exists.
			using (lineOutput.OutputMarquee())
			using (TempDir temp = new TempDir())
			{
				var result = i.DoImport(temp.Path, path);
				if (result.IsFailure)
					return result.ToResult();

				string svm = result.Value;
				var meta = new LocalRepositoryMeta();
				// A configuration that fails to load leaves the title unset instead of failing the
				// import.
				using (var c = ConfigurationLoader.GetNoThrow(svm))
				{
					if (null != c)
						meta.Title = c.StandardMetadata.Title;
				}

				// One hash value keys the stored file and the image passed to usage tracking.
				var snapshotHashString = Util.GetHash(svm);
				localRepo.ImportSvm(svm, new Hash(snapshotHashString), imageR, meta);

				Image imageWithHash = imageR
					.Value
					.Update(hash: new Hash(snapshotHashString));

				ImageUsageTracking.TouchImages(new[] { imageWithHash });
			}

			lineOutput.OutputLine(Properties.Resources.OutputImageFormat1, imageR.Value.PrintIdentifierFull);
			return new Result()
			{
				Image = ImageResult.FromImage(imageR)
			};
		}

		private ImportType? ParseImportType(string type)
		{
			if (Enum.TryParse(type, true, out ImportType lang))
				return lang;
			return null;
		}
	}
}
