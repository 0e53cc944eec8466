/*
 * Describes one file to download, where it comes from and where and under what name it is saved,
 * as a serializable data contract. Its identity is its ID alone, since Equals and GetHashCode both
 * look only at ID.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace BELRABEX.DownloadManager.Lib.FileDownloads
{
    [DataContract]
    public class FileDownload
    {
        [DataMember]
        public Guid ID { get; private set; }

        [DataMember]
        public string SourceURL { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Extension { get; set; }

        [DataMember]
        public long FileSize { get; set; }

        [DataMember]
        public string MD5 { get; set; }


        /// <summary>
        /// Extension is appended straight after the name, so it must carry its own dot. For
        /// example, Path "C:\dl", Name "my file" and Extension ".zip" give C:\dl\my_file.zip.
        /// </summary>
        public string CompletePath
        {
            get { return System.IO.Path.Combine(Path, Name.Replace(' ', '_') + Extension); }
        }


        public FileDownload() { }

        public FileDownload(string sourceURL, string destinationPath, string newName)
        {
            ID = Guid.NewGuid();
            SourceURL = sourceURL;
            Path = destinationPath;
            Name = newName;
        }

        /// <summary>
        /// Runs the other constructor first, so the new Guid it creates is then replaced by the
        /// given id.
        /// </summary>
        public FileDownload(Guid id, string sourceURL, string destinationPath, string newName)
            : this(sourceURL, destinationPath, newName)
        {
            ID = id;
        }


        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is FileDownload)) return false;
            return (object)this == obj || ((FileDownload)obj).ID == ID;
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
    }
}
