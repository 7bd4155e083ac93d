using System.Collections;
using System.Collections.Generic;
using MqUtilsNET;

namespace MqCenCore
{
    public enum AttachmentSource
    {
        Stored = 0,
        FilePath = 1
    }

    /// <summary>
    /// A file attached to a record field. Stored files are kept under the server folder:
    /// Import/(project GID)/(field GID)/(record ID).
    /// </summary>
    public class VNAttachment
    {
        private readonly VNProject _project;

        public VNAttachment(VNProject project)
        {
            _project = project;
        }

        public int ID { get; set; }

        public string Name { get; set; }

        public AttachmentSource Source { get; set; }

        public string BasePath(string fieldGID)
        {
            return System.IO.Path.Combine(VIZORInstallationPaths.ServerFolder(), "Import", _project.GID, fieldGID, ID.ToString());
        }

        /// <summary>
        /// The full path of the file: Name itself for a FilePath source.
        /// </summary>
        public string Path(string fieldGID)
        {
            if (Source == AttachmentSource.FilePath)
            {
                return Name;
            }
            return System.IO.Path.Combine(BasePath(fieldGID), Name);
        }
    }

    public class VNAttachmentCollection : IEnumerable<VNAttachment>
    {
        private readonly List<VNAttachment> _list = new List<VNAttachment>();

        public VNAttachmentCollection(VNProject project)
        {
        }

        public void Add(VNAttachment attachment)
        {
            _list.Add(attachment);
        }

        public IEnumerator<VNAttachment> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
