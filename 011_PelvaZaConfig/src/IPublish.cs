/*
 * Defines the members a publishing target exposes: descriptive text, a settings control, display
 * and validity checks, a state-change handler, lifecycle methods, and publishing to a stream.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PelvaZa.Config.Properties;

namespace PelvaZa.Config
{
    public interface IPublish : IConfigHandler
    {
        string PublishToName { get; }
        string PublisherTitle { get; }
        string PublisherDescription { get; }
        string PublishFilename { get; set; }
        UserControl Control { get; }
        bool CanDisplay { get; }
        string CantDisplayErrorMessage { get; }
        EventHandler StateChanged { get; set; }
        bool ValidToPublish { get; }        
        void Initialize();
        void Reset();
        void Refresh();
        void Publish(Stream stmXLayer);
    }
}
