/*
 * Reads and writes the service's own settings as XML through a shared XmlSerializer: the listening
 * port and address, plus one VersionSettings per hosted instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Cydemex.TalroZa.Server.Configuration.TalroZaServicesSettings
{
    /// <summary>
    /// The service's own settings, stored as XML in TalroZaService.config.
    /// </summary>
    public class TalroZaServicesSettings
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(TalroZaServicesSettings));

        public List<VersionSettings> VersionSettingsList { get; set; } = new List<VersionSettings>();

        public int ServiceTcpPort { get; set; }

        /// <summary>
        /// Stays null when the XML has no ServiceBindToIP element.
        /// </summary>
        public string ServiceBindToIP { get; set; }

        public static TalroZaServicesSettings LoadSettings(string path)
        {
            // The file is opened read-only and closed after deserializing; a missing file throws.
            using (FileStream stream = File.OpenRead(path))
            {
                return (TalroZaServicesSettings)serializer.Deserialize(stream);
            }
        }

        public void SaveSettings(string path)
        {
            // File.Create truncates, so afterwards the file holds only this object.
            using (FileStream stream = File.Create(path))
            {
                serializer.Serialize(stream, this);
            }
        }
    }

    /// <summary>
    /// One hosted server instance: where its files are and where it listens.
    /// </summary>
    [Serializable]
    public class VersionSettings
    {
        public const int DefaultTcpPort = 8085;

        public Guid Guid { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Stays 8085 when the XML has no TcpPort element, as the serializer sets only the
        /// properties it finds.
        /// </summary>
        public int TcpPort { get; set; } = DefaultTcpPort;

        public string BaseDirectory { get; set; }

        public string BindToIP { get; set; }
    }
}
