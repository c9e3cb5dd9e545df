/*
 * Declares the contract of the application that the window framework serves, and the handler type
 * of its application events. Layout objects reach it through MziGui.Application, and calls flow
 * one way, from the framework into the application. For example, a layout object's menu click is
 * handed to MenuCommand, and the drawn panels strip takes its colours from GetDrawStyle. The
 * application in turn reports its own happenings and skin switches through its two events.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Handler type of AceApplicationEvent.
    /// </summary>
    public delegate void AceApplicationEventHandler(object sender, AceApplicationEventArgs e);

    /// <summary>
    /// The application the window framework works for (the client's AceApplication): its layout
    /// (zones, windows, pages), managers, options, skin and the commands of its menus.
    /// MziGui.Application holds it.
    /// </summary>
    public interface IApplication
    {
        string Name { get; }
        string Caption { get; }
        Icon Icon { get; }
        XMziBar AceBar { get; }
        bool Dirty { get; set; }
        bool IsLoading { get; }
        bool LazyLoading { get; }
        bool AllowSplitters { get; }
        int MaxAllowedNotebooks { get; }
        int MaxAllowedZones { get; }
        MaximizeType MaximizeMode { get; }
        bool SuspendDesktopAlerts { get; set; }
        /// <summary>
        /// No desktop alerts are shown (by DesktopAlertManager).
        /// </summary>
        bool SilentMode { get; set; }
        XmlElement BarTickerXml { get; }

        MziZoneCollection ZoneCollection { get; }
        MziNotebookCollection WindowCollection { get; }
        MziPageCollection PageCollection { get; }
        ExtraWindowCollection ExtraWindowCollection { get; }
        AceControlsManager AceControlsManager { get; }
        AceCommandManager AceCommandManager { get; }
        MziApplicationOptions Options { get; }
        ObjectBrowser ObjectBrowser { get; }

        event AceApplicationEventHandler AceApplicationEvent;
        event SkinEventHandler CurrentSkinChanged;
        /// <summary>
        /// Raises an application event carrying two free data objects whose meaning depends on the
        /// event type.
        /// </summary>
        void OnAceApplicationEvent(AceApplicationEventType eventType, object data, object data1);

        DrawStyle GetDrawStyle(object componentToStyle);
        /// <summary>
        /// Looks a style up by its path. The drawn panels strip asks for "DrawnPanels" and copies
        /// the style's back and fore colours, plus its font only when the style sets one.
        /// </summary>
        DrawStyle GetDrawStyle(string elementsPath);
        DrawStyle GetMenuDrawStyle(string elementsPath);
        void ShowPropertiesForObject(object aceObject);
        void ShowStyleDialog(object obj);
        void ShowColorRefDialog(object obj);
        LanralinAttribsList GetSkinsMenuInfo();
        LanralinAttribsList GetSkinImagesMenuInfo();
        void SwitchSkin(int idx);
        void SwitchSkinImages(int idx);

        bool MenuClick(string component, string cmd, string parm);
        /// <summary>
        /// MziGuiObject.MenuClick forwards here with itself as sender. It passes on the command and
        /// parameter but drops the component name it received.
        /// </summary>
        void MenuCommand(object sender, string cmd, string parm);
        LanralinAttribsList GetMenu(string parm);
        object GetProperty(string prop);
        void ProviderCommand(object s);
        bool AllowPermission(string p);
        /// <summary>
        /// The message is passed by reference, so an implementation may change it before it goes
        /// on.
        /// </summary>
        bool ProcessMziKey(object sender, ref Message msg, Keys keyData);
        bool ProcessMouseWheel(object sender, MouseEventArgs e);

        void NewZone();
        void SaveCurrentZone();
        void LoadSingleZone(string filename);
        void LoadEmptyLayout();
        void LoadLayoutFromFile();
        void SaveLayout(bool cleanOrphans, string layoutFilePath);
        void SaveLayoutAs(bool cleanOrphans);
        void SendLayout();
        void AdjustLayoutToScreen(bool onInit);

        void ShowAboutForm();
        void ShowMaintenanceForm();
        void ProvideHelp();
        void OpenProgramFolder();
        void OpenApplicationDataFolder();
        void OpenConnectionStringDialog(string dbName);
        void InstallExcelAddin();
        void AnnoyingWindows();
        void FreeMemory();
        void ErrorMessage(string message);
        void Exit();
    }
}
