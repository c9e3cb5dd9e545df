/*
 * Lets the user pick an image file and writes it into a named property of a given object through
 * reflection. The constructor resolves the PropertyInfo once, using "Image" when no name is given.
 * Execute opens a file dialog in the "Image" folder under AceFile.Instance.AceAppData, loads the
 * chosen file with ImageLoader.Load and assigns the result. UnExecute does nothing.
 */
using System.Reflection;
using System.Windows.Forms;
using Lanralin;

namespace Solvelin.Ace.UI
{
  public class ChangeImageCommand : BasicCommand
  {
    private object m_AceObject;
    private PropertyInfo m_PropInfo;
    private string m_MesgBoxHeader;

    public ChangeImageCommand(object aceObject, string propName)
    {
      if (aceObject == null)
      {
        AceLogger.WriteError("ChangeImageCommand received empty aceObject");
        // Returning here leaves m_AceObject and m_PropInfo null, so a later Execute only logs and
        // returns.
        return;
      }
      m_AceObject = aceObject;
      Caption = "שנה תמונה";
      m_MesgBoxHeader = aceObject.ToString();
      string p = propName;
      if (string.IsNullOrEmpty(p))
      {
        p = "Image";
      }
      // GetProperty returns null when there is no public property of that name; Execute checks for
      // that before showing the dialog.
      m_PropInfo = aceObject.GetType().GetProperty(p);
    }

    public override void Execute()
    {
      if (m_AceObject == null || m_PropInfo==null)
      {
        AceLogger.WriteError("ChangeImageCommand received empty aceObject");
        return;
      }
      string pictureFolder = System.IO.Path.Combine (AceFile.Instance.AceAppData, "Image");
      OpenFileDialog openFileDialog1 = new OpenFileDialog();
      openFileDialog1.InitialDirectory = pictureFolder;
      openFileDialog1.Title = "בחר תמונה";
      openFileDialog1.Filter = "תמונות|*.BMP;*.JPG;*.GIF;*.png;*.jpeg;*.tiff|All files (*.*)|*.*";

      if (openFileDialog1.ShowDialog() != DialogResult.OK)
        return;

      System.Drawing.Image imageFromFile = Util.ImageLoader.Load(openFileDialog1.FileName, true);
      // A null result from the loader leaves the property's current value unchanged.
      if (imageFromFile != null)
        m_PropInfo.SetValue(m_AceObject, imageFromFile, null);
    }

    public override void UnExecute()
    {
    }
  }
}
