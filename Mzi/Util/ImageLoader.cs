using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using Lanralin;

namespace Solvelin.Ace.Util
{
  /// <summary>
  /// Loads images from location strings: "Name.Space.file.png;Assembly" is a resource of that
  /// loaded assembly, a file name is looked up in the Image folder and then as a path of the
  /// application folders, anything else is tried as base64 image data. A loaded image keeps its
  /// location string in Tag, so saving it writes the location back.
  /// </summary>
  public static class ImageLoader
  {
    private static readonly Image m_DefaultImage = new Bitmap(16, 16);

    /// <summary>
    /// When set, every image that cannot be found is logged.
    /// </summary>
    public static bool Debug { get; set; }

    /// <summary>
    /// The empty image given for a location that cannot be loaded.
    /// </summary>
    public static Image DefaultImage
    {
      get { return m_DefaultImage; }
    }

    public static Image Load(string location)
    {
      return Load(location, false);
    }

    /// <summary>
    /// Null for no location; the empty DefaultImage for one that cannot be loaded.
    /// </summary>
    public static Image Load(string location, bool makeTransparent)
    {
      if (string.IsNullOrEmpty(location))
        return null;
      return LoadOrNull(location, makeTransparent) ?? DefaultImage;
    }

    public static Image GetImageFromString(string location)
    {
      return Load(location) ?? DefaultImage;
    }

    /// <summary>
    /// The image, or null when the location names nothing that can be loaded. With
    /// makeTransparent the colour of the bottom-left pixel becomes transparent.
    /// </summary>
    public static Image LoadOrNull(string location, bool makeTransparent)
    {
      if (string.IsNullOrEmpty(location))
        return null;

      Image img = null;
      try
      {
        using (Stream s = OpenStream(location))
        {
          if (s != null)
            img = FromStream(s);
        }
        if (img == null)
          img = FromBase64(location);
      }
      catch (Exception ex)
      {
        Logger.WriteInfo("ImageLoader: cannot load {0}. {1}", location, ex.Message);
        img = null;
      }

      if (img == null)
      {
        if (Debug)
          Logger.WriteInfo("ImageLoader: image {0} not found", location);
        return null;
      }

      if (makeTransparent && img is Bitmap)
        ((Bitmap)img).MakeTransparent();
      img.Tag = location;
      return img;
    }

    /// <summary>
    /// The image mirrored left to right when rotate is set, for right-to-left layouts.
    /// </summary>
    public static Image LoadAndRotate(string location, bool rotate)
    {
      Image img = LoadOrNull(location, false);
      if (img == null)
        return DefaultImage;
      if (rotate)
        img.RotateFlip(RotateFlipType.RotateNoneFlipX);
      return img;
    }

    /// <summary>
    /// The cursor of a .cur file or resource; the default cursor when there is none.
    /// </summary>
    public static Cursor LoadCursor(string location)
    {
      try
      {
        using (Stream s = OpenStream(location))
        {
          if (s != null)
            return new Cursor(s);
        }
      }
      catch (Exception ex)
      {
        Logger.WriteInfo("ImageLoader: cannot load cursor {0}. {1}", location, ex.Message);
      }
      return Cursors.Default;
    }

    /// <summary>
    /// The icon of an .ico file or resource; null when there is none.
    /// </summary>
    public static Icon LoadIcon(string location)
    {
      try
      {
        using (Stream s = OpenStream(location))
        {
          if (s != null)
            return new Icon(s);
        }
      }
      catch (Exception ex)
      {
        Logger.WriteInfo("ImageLoader: cannot load icon {0}. {1}", location, ex.Message);
      }
      return null;
    }

    /// <summary>
    /// The image named by the AceObjectImage attribute of the type or its bases.
    /// </summary>
    public static Image GetImageForType(Type t)
    {
      if (t == null)
        return DefaultImage;
      object[] attrs = t.GetCustomAttributes(typeof(AceObjectImageAttribute), true);
      if (attrs.Length == 0)
        return DefaultImage;
      return Load(((AceObjectImageAttribute)attrs[0]).LocationString) ?? DefaultImage;
    }

    public static Image GetImageForObject(object obj)
    {
      if (obj == null)
        return DefaultImage;
      if (obj is Enum)
        return Reflection.GetEnumValueImage(obj);
      return GetImageForType(obj.GetType());
    }

    public static string ConvertToBase64(Image img)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        img.Save(ms, ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
      }
    }

    /// <summary>
    /// The file extension of the image's format, "png" when the format is not a known one.
    /// </summary>
    public static string GetImageFormatExtension(Image img)
    {
      Guid g = img.RawFormat.Guid;
      if (g == ImageFormat.Jpeg.Guid) return "jpg";
      if (g == ImageFormat.Gif.Guid) return "gif";
      if (g == ImageFormat.Bmp.Guid || g == ImageFormat.MemoryBmp.Guid) return "bmp";
      if (g == ImageFormat.Icon.Guid) return "ico";
      if (g == ImageFormat.Tiff.Guid) return "tif";
      return "png";
    }

    private static Stream OpenStream(string location)
    {
      if (string.IsNullOrEmpty(location))
        return null;

      int sep = location.LastIndexOf(';');
      if (sep > 0 && sep < location.Length - 1)
      {
        string resource = location.Substring(0, sep);
        string assemblyName = location.Substring(sep + 1);
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
          if (string.Compare(asm.GetName().Name, assemblyName, true) == 0 && !asm.IsDynamic)
            return asm.GetManifestResourceStream(resource);
        }
        return null;
      }
      if (sep == location.Length - 1)
        location = location.Substring(0, sep);

      if (location.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        return null;
      string path = AceFile.Instance.GetFile(null, "Image", location) ?? AceFile.Instance.GetFile(null, location);
      if (path == null)
        return null;
      return new MemoryStream(File.ReadAllBytes(path));
    }

    /// <summary>
    /// A copy that does not keep the stream, which is closed after loading.
    /// </summary>
    private static Image FromStream(Stream s)
    {
      using (Image tmp = Image.FromStream(s))
      {
        return new Bitmap(tmp);
      }
    }

    private static Image FromBase64(string s)
    {
      if (s.Length % 4 != 0 || s.IndexOf('.') >= 0)
        return null;
      try
      {
        using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(s)))
        {
          return FromStream(ms);
        }
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}
