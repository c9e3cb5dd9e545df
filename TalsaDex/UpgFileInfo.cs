/*
 * Describes one file entry as a path relative to a base directory plus an action (copy or delete),
 * with properties that derive its file name, directory and full path, and a static parser that
 * turns action text into the enum.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalsaDex
{
    public class UpgFileInfo
    {
        public UpgFileInfo(string baseDirectory)
        {
            BaseDirectory = baseDirectory;
            IsBackUp = false;
        }

        public enum FileAction
        {
            None,
            Copy,
            Delete
        }

        public string FileRelativePath { get; set; }
        public FileAction Action { get; set; }
        public string BaseDirectory { get; set; }
        /// <summary>
        /// None is what StringToFileAction returns for unrecognized text, so an entry with such an
        /// action counts as invalid.
        /// </summary>
        public bool IsValid()
        {
            return (!string.IsNullOrEmpty(FileRelativePath) && Action != FileAction.None);
        }
        public string FileSimpleName { get { return Path.GetFileName(FileRelativePath); } }
        public string RelativeDirectoryName { get { return Path.GetDirectoryName(FileRelativePath); } }
        /// <summary>
        /// Path.Combine ignores BaseDirectory when FileRelativePath is rooted.
        /// </summary>
        public string FullFileName { get { return Path.Combine(BaseDirectory, FileRelativePath); } }
        public bool IsBackUp { get; set; }

        public bool Exists()
        {
            return File.Exists(FullFileName);
        }

        static public FileAction StringToFileAction(string saction)
        {
            // Lowercasing makes matching case-insensitive, so "DEL" and "Delete" both give Delete;
            // a null argument throws here.
            saction = saction.ToLower();
            switch (saction)
            {
                case "copy":
                    return FileAction.Copy;
                case "del":
                case "delete":
                    return FileAction.Delete;
            }
            return FileAction.None;
        }
    }

    public class UpgFileInfoList : List<UpgFileInfo>
    {
        public UpgFileInfoList() : base()
        {
        }
    }
}
