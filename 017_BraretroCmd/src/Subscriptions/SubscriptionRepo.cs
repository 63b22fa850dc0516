/*
 * Describes one repo inside a subscription: its app configuration with the main image, an optional
 * resolved image identifier, a status and a cached install name. When no install name is set,
 * ImageInstalledName derives one from the image and the app title. ToStream and ToString dump the
 * entry as JSON through the data contract serializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Subscriptions
{
    [DataContract]
    public enum SubscriptionStatus
    {
        Subscribed,
        Unsubscribed,
    }

    public class SubscriptionRepo
    {
        [DataMember(Name = "resolvedImage")] private string _resolvedImage;

        [DataMember(Name = "installName")] private string _installName;

        [DataMember(Name = "star")] public AppConfig AppConfig = new AppConfig();

        /// <summary>Whether the repo is still subscribed; an entry without one reads as subscribed.</summary>
        [DataMember(Name = "status")] public SubscriptionStatus Status;

        private DateTime _updateTime = DateTime.MinValue;

        public Image Image
        {
            get { return AppConfig.MainImage; }
        }

        public Image ResolvedImage
        {
            get
            {
                // An empty stored identifier means no resolution was recorded, so the main image
                // is returned; the setter stores the full printed identifier, which
                // Image.FromString parses back.
                return string.IsNullOrEmpty(_resolvedImage) ? Image : Image.FromString(_resolvedImage);
            }
            internal set { _resolvedImage = value.PrintIdentifierFull; }
        }

        public DateTime UpdateTime
        {
            // Stored and returned in UTC, whatever kind the assigned value has.
            get { return _updateTime.ToUniversalTime(); }
            set { _updateTime = value.ToUniversalTime(); }
        }

        public string InstallName
        {
            get
            {
                // The derived name is cached on first read, so later changes to the image or title
                // do not alter it.
                if (string.IsNullOrEmpty(_installName))
                {
                    _installName = ImageInstalledName(Image, AppConfig.AppTitle);
                    return _installName;
                }
                else
                    return _installName;
            }
            set
            {
                // Null or empty names are rejected, because an empty value would make the getter
                // derive a name again.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException();
                _installName = value;
            }
        }

        public SubscriptionRepo()
        {
        }

        public SubscriptionRepo(Image image)
        {
            AppConfig = new AppConfig(image.PrintIdentifierFull);
        }


        public SubscriptionRepo(AppConfig appConfig)
        {
            this.AppConfig = appConfig;
        }

        public Stream ToStream()
        {
            var serializer = new DataContractJsonSerializer(typeof(SubscriptionRepo));
            var stream1 = new MemoryStream();
            serializer.WriteObject(stream1, this);
            // Rewinding lets the caller read the JSON from the start; the caller owns and disposes
            // the stream, as ToString does.
            stream1.Position = 0;
            return stream1;
        }

        public override string ToString()
        {
            using (var sr = new StreamReader(ToStream()))
            {
                return sr.ReadToEnd();
            }
        }

        public static string ImageInstalledName(Image image, string displayName, string ownerName = null)
        {
            //trying to prevent starcollisions in Windows Uninstall
            string installName = displayName;
            // Without a display name, the name is built from the image. For image name editor in
            // namespace acme with an empty tag, the owner is prefixed because editor does not
            // start with acme and 4+6 <= 35, giving acme editor Latest. A tag such as 2.1 gives
            // acme editor 2.1 instead.
            if (string.IsNullOrEmpty(displayName))
            {
                installName = image.Name;
                if (string.IsNullOrEmpty(ownerName))
                    ownerName = image.Namespace.ToString();

                if (!installName.StartsWith(ownerName, StringComparison.OrdinalIgnoreCase)
                    && ownerName.Length + installName.Length <= 35)
                    installName = ownerName + " " + installName;

                var tag = image.Root.Tag;
                installName += tag.IsEmpty
                    ? " Latest"
                    : " " + tag;
            }
            //http://stackoverflow.com/a/6442016
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                installName = installName.Replace(c.ToString(), "");
            }

            return installName;
        }
    }
}
