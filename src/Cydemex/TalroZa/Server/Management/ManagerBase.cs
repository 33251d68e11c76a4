using System;
using System.IO;
using Cydemex.TalroZa.Server.CommonClasses;

namespace Cydemex.TalroZa.Server.Management
{
    /// <summary>
    /// A manager whose settings file lies beside the service; the file is watched, so a change made
    /// by hand is read again.
    /// </summary>
    public abstract class ManagerBase : ReleasableMarshalByRefObject
    {
        private readonly string settingsFilename;
        private readonly FileSystemWatcher watcher;

        protected ManagerBase(string configFileName)
        {
            this.settingsFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFileName);
            this.watcher = new FileSystemWatcher(Path.GetDirectoryName(this.settingsFilename), configFileName);
            this.watcher.Changed += (sender, e) => this.ConfigFileChanged();
            this.watcher.Created += (sender, e) => this.ConfigFileChanged();
            this.watcher.EnableRaisingEvents = true;
        }

        public string GetSettingsFilename()
        {
            return this.settingsFilename;
        }

        public abstract void ConfigFileChanged();
    }
}
