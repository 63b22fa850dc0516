/*
 * Fingerprints an install's inputs by concatenating them into one string and hashing it with
 * Util.GetHashFromString. Matches compares that fingerprint with the StateHash stored on an
 * installed item to tell whether the install is still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Braretro.Cmd.Images.Resolver;


namespace Braretro.Cmd.Install
{
	public class InstallState
	{
		private string _stateHash;
		public string Hash {  get { return _stateHash; } }

		public InstallState(string name, string productName, RunTarget target, Subscriptions.DeviceKeyId key, List<string> flags, bool offline, IEnumerable<ResolvedImage> images, string workspaceIconData)
		{
			// Appending order is part of the fingerprint: reordering or adding inputs changes
			// every hash, so no existing item matches afterwards.
			string data = name;
			data += productName;
			data += target.GetHash();
			if (key != null)
				data += key.ToString();

			if (flags != null)
				data += String.Join(",", flags);

			data += offline.ToString();

			if (images != null)
				foreach (var image in images)
					data += image.Hash.ToString();

			if (workspaceIconData != null)
			{
				// The icon's base64 data is decoded and replaced by its 64-character SHA-256 hex
				// digest; invalid base64 makes the constructor throw.
				using (SHA256 hash = SHA256.Create())
				{
					StringBuilder sb = new StringBuilder();
					// Convert byte array to a string
					foreach (byte b in hash.ComputeHash(Convert.FromBase64String(workspaceIconData)))
						sb.Append(b.ToString("x2"));

					data += sb.ToString();
				}
			}

			_stateHash = Util.GetHashFromString(data);
		}

		public bool Matches(InstalledItem item)
		{
			// A null item never matches.
			if (item == null)
				return false;

			return String.Equals(item.StateHash, _stateHash);
		}

		public override string ToString()
		{
			return _stateHash;
		}
	}
}
