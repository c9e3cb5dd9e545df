// Stand-in for Windows Script Host's shell object (Interop.IWshRuntimeLibrary): CreateShortcut reads a
// shortcut (.lnk) file in the Shell Link binary format and gives its target path.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }
        string TargetPath { get; set; }
    }

    public class WshShellClass
    {
        public object CreateShortcut(string PathLink)
        {
            var link = new WshShortcut(PathLink);
            if (File.Exists(PathLink))
                link.TargetPath = ReadTarget(File.ReadAllBytes(PathLink), Path.GetDirectoryName(PathLink));
            return link;
        }

        const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, IsUnicode = 0x80;

        // Header (76 bytes, flags at 0x14), the optional item id list, then LinkInfo, whose local base
        // path or network share name joined with the common path suffix is the target; without
        // LinkInfo, the relative path of the string data is taken from the shortcut's folder.
        static string ReadTarget(byte[] b, string dir)
        {
            if (b.Length < 76 || BitConverter.ToInt32(b, 0) != 0x4C)
                throw new ArgumentException("not a shortcut file");
            int flags = BitConverter.ToInt32(b, 0x14);
            int pos = 76;
            if ((flags & HasLinkTargetIDList) != 0)
                pos += 2 + BitConverter.ToUInt16(b, pos);
            if ((flags & HasLinkInfo) != 0)
            {
                int info = pos;
                int infoFlags = BitConverter.ToInt32(b, info + 8);
                string suffix = Ansi(b, info + BitConverter.ToInt32(b, info + 24));
                if ((infoFlags & 1) != 0)
                    return Ansi(b, info + BitConverter.ToInt32(b, info + 16)) + suffix;
                if ((infoFlags & 2) != 0)
                {
                    int net = info + BitConverter.ToInt32(b, info + 20);
                    string share = Ansi(b, net + BitConverter.ToInt32(b, net + 8));
                    return string.IsNullOrEmpty(suffix) ? share : share + "\\" + suffix;
                }
                pos += BitConverter.ToInt32(b, info);
            }
            bool unicode = (flags & IsUnicode) != 0;
            foreach (int f in new[] { HasName, HasRelativePath })
            {
                if ((flags & f) == 0)
                    continue;
                int count = BitConverter.ToUInt16(b, pos);
                pos += 2;
                int len = unicode ? count * 2 : count;
                string s = unicode ? Encoding.Unicode.GetString(b, pos, len) : Encoding.Default.GetString(b, pos, len);
                pos += len;
                if (f == HasRelativePath)
                    return Path.GetFullPath(Path.Combine(dir, s));
            }
            return "";
        }

        static string Ansi(byte[] b, int pos)
        {
            int end = Array.IndexOf(b, (byte)0, pos);
            return Encoding.Default.GetString(b, pos, (end < 0 ? b.Length : end) - pos);
        }
    }

    class WshShortcut : IWshShortcut
    {
        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; private set; }
        public string TargetPath { get; set; }
    }
}
