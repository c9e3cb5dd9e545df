/*
 * Hosts an HTML chat page and acts as its native side: the page asks for the stored user and room
 * list, sends them back to be saved, and reports its connection status. The user and the rooms are
 * kept as two JSON files in a per-user chat folder. ReadData loads them once in the constructor,
 * and SaveData rewrites both whenever either changes. A GUI timer set to 10000 polls the page for
 * chat status. Every outgoing message takes a number from a counter shared by all instances.
 */
using Lanralin;
using Lanralin.Core;
using Janus.Windows.GridEX;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
  [MziControlAttribute("Chat", "Chat", "__Chat.png", MziControlUsage.All, "Chat")]
  [TypeConverter(typeof(MziControlTypeConverter))]
  public class AceChatControl : HtmlCtrlBase
  {
    /// <summary>
    /// Static, so message ids rise across every chat control in the process, not per instance; each
    /// Send takes the current value and then increments it.
    /// </summary>
    static int m_MsgId;
    ChatUserJs m_User;
    ChatRoomsDataJs m_Rooms;
    /// <summary>
    /// ReadData and SaveData use the same pair of file names inside the chat folder, so renaming
    /// one stops previously saved data from loading.
    /// </summary>
    string m_usersFname = "chatusers.ace";
    string m_roomsFname = "chatrooms.ace";
    string m_ChatFolder = "chat";

    public AceChatControl()
      : base(AceBase.ApplicationOptions.ChatControlPage)
    {
      m_SupportAccount = false;
      m_SupportItems = false;
      m_HtmlPage = "app.ace.chat.htm";
      TimerInterval = 10000;
      
      // A failure to create the folder is only logged, and construction goes on to ReadData
      // regardless.
      if (AceFile.Instance.CreateUserFolder("", m_ChatFolder) == null)
      {
        AceLogger.WriteError("fail to create Chat folder");
      }

      ReadData();
    }

    /// <summary>
    /// Rewrites both files on every save, even when only one object changed; a null object is
    /// written as "{}" so each file holds a JSON object.
    /// </summary>
    void SaveData()
    {
      {
        var p = AceFile.Instance.GetFilePathForWrite("", m_ChatFolder, m_usersFname);
        var s = "{}";
        if(m_User != null)
        {
          s = ToJson(m_User, true);
        }
        FensaVio.Misc.WriteTextFile(p, s);
      }
      {
        var p = AceFile.Instance.GetFilePathForWrite("", m_ChatFolder, m_roomsFname);
        var s = "{}";
        if (m_Rooms != null)
        {
          s = ToJson(m_Rooms, true);
        }
        FensaVio.Misc.WriteTextFile(p, s);
      }
    }

    /// <summary>
    /// A file path that comes back empty leaves the field as it was (null on first load);
    /// unparsable content sets it to null, so a corrupt file behaves like no saved data.
    /// </summary>
    void ReadData()
    {
      {
        var p = AceFile.Instance.GetFile("", m_ChatFolder, m_usersFname);
        if (!string.IsNullOrEmpty(p))
        {
          var jsons = FensaVio.Misc.ReadTextFile(p);
          try
          {
            m_User = fastJSON.json.ToObject<ChatUserJs>(jsons);
          }
          catch
          {
            m_User = null;
          }
        }
      }
      {
        var p = AceFile.Instance.GetFile("", m_ChatFolder, m_roomsFname);
        if (!string.IsNullOrEmpty(p))
        {
          var jsons = FensaVio.Misc.ReadTextFile(p);
          try
          {
            m_Rooms = fastJSON.json.ToObject<ChatRoomsDataJs>(jsons);
          }
          catch(Exception)
          {
            m_Rooms = null;
          }
        }
      }
    }

    protected override string GetServerIp()
    {
      var s = CoreClient.GetChatUrl();
      if(string.IsNullOrEmpty(s))
      {
        return null;
      }
      s = s.Replace("http://", "");
      return s;
    }

    protected override void DoItemNavigate(Item it)
    {
      // Falls back first to the active item and then to a placeholder "chatitem" item, so the base
      // navigation gets a non-null item.
      if (it == null)
      {
        it = GetActiveItem();
      }
      if (it == null)
      {
        it = new Item("chatitem");
      }
      base.DoItemNavigate(it);
    }

    public void StartNavigate()
    {
      Item it = GetActiveItem();
      if (it == null)
      {
        it = new Item("chatitem");
      }
      DoItemNavigate(it);
    }

    protected override void browser__HTMLNotify(Solvelin.AIEBrowser.aieBrowserEventArgs e)
    {
      Logger.WriteLine("browser__HTMLNotify: {0}", e.Url);
      // For a data request the reply goes under a matching name with a fresh message id; "{}" is
      // sent when nothing is loaded.
      if (e.Url == "getchatuser")
      {
        var s = "{}";
        if (m_User != null)
        {
          s = ToJson(m_User);
        }
        Send("chatuser", m_MsgId++.ToString(), s);
        return;
      }

      if(e.Url == "getchatrooms")
      {
        var s = "{}";
        if (m_Rooms != null)
        {
          // Only the rooms array is sent, not the wrapper with its type field.
          s = ToJson(m_Rooms.data);
        }
        Send("chatrooms", m_MsgId++.ToString(), s);
        return;
      }

      if (e.Url == (rx_i)"saveuser")
      {
        // The notification text itself is deserialized as a ChatUserDataJs envelope; only its data
        // part is kept, and then both files are written.
        var d = fastJSON.json.ToObject<ChatUserDataJs>(e.Url);
        m_User = d.data;
        SaveData();
        return;
      }

      if(e.Url == (rx_i)"saverooms")
      {
        var d = fastJSON.json.ToObject<ChatRoomsDataJs>(e.Url);
        // The whole envelope, including type, is stored, so the rooms file keeps the shape that
        // ReadData deserializes.
        m_Rooms = d;
        SaveData();
        return;
      }

      if (e.Url == (rx_i)"^chatstatus\\.")
      {
        var st = rx.Post;
        // A disconnected or connecting status makes the control ask the page to reconnect; other
        // statuses are ignored.
        if (st == "disconnected" || st == "connecting")
        {
          Send("chatreconnect", m_MsgId++.ToString(), null);
        }
        return;
      }

      // Lines prefixed log: come from the page's script and are only copied to the native log.
      if (e.Url.StartsWith("log:"))
      {
        Logger.WriteLine("JS {0}", e.Url);
        return;
      }

      base.browser__HTMLNotify(e);
    }

    protected override void OnHtmlReady()
    {
      base.OnHtmlReady();
      TrySendTemplate("chat");
    }

    protected override void HandleGuiTimer(object sender, EventArgs e)
    {
      base.HandleGuiTimer(sender, e);
      // Each GUI timer tick asks the page for its chat status, which feeds the chatstatus handling
      // above.
      Send("chatstatus", m_MsgId++.ToString(), null);
    }

    /// <summary>
    /// Serializes without null members and without fastJSON type extensions, so the page gets plain
    /// JSON. With save2File the text goes unchanged to disk; otherwise a suffix is appended before
    /// sending. It logs and returns null if serialization throws.
    /// </summary>
    public static string ToJson(object o, bool save2File = false)
    {
      var jp = new fastJSON.JSONParameters();
      jp.SerializeNullValues = false;
      jp.UseExtensions = false;
      try
      {
        var s = fastJSON.JSON.ToJSON(o, jp);
        if(!save2File)
        {
          s += (rx)"\\\\n" / "\\\\n";
        }
        return s;
      }
      catch(Exception ec)
      {
        AceLogger.WriteException(ec, "ChatControl: Fail to parse JSon object");
        return null;
      }
    }
  }

  /// <summary>
  /// Envelope for saveuser: a type tag plus the user record.
  /// </summary>
  public class ChatUserDataJs
  {
    public string type;
    public ChatUserJs data;
  }

  public class ChatUserJs
  {
    public string name;
    public string nick;
    public string publicKey;
    public string privateKey;
    public string email;
    public string online;
  }

  /// <summary>
  /// Envelope for the rooms: the same shape is saved to disk and accepted from saverooms, while
  /// getchatrooms replies with data only.
  /// </summary>
  public class ChatRoomsDataJs
  {
    public string type;
    public ChatRoomsJs[] data;
  }

  public class ChatRoomsJs
  {
    public string key;
    public string name;
    public string isPublic;
    public string isUser;
    public string[] onlineUsers;
  }
}
