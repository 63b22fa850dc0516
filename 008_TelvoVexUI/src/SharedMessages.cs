using PelvaZa.Core.Properties;

namespace TelvoVex.UI {
    //This is an example of accessing resource strings from another assembly
    public class SharedMessages {

        public SharedMessages() {
        }

        /// <summary>
        /// Read once when the type initializes, so later culture changes don't update it.
        /// </summary>
        public static readonly string SavedChanges = PelvaZa.Core.Properties.Messages.SaveChanges;

    }
}
