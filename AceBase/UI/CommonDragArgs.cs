/*
 * Packages items, and an optional context, into a Windows Forms drag-and-drop data object offering
 * several formats. The list goes in under its own type. An ace url listing each item's full symbol
 * goes in as a URL stream. The first item goes in under its type, with its symbol as plain text.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Lanralin.Core;
using Lanralin.CoreClient;
using System.IO;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Both overloads end in the list version, so every drag carries the same set of formats.
    /// </summary>
    public class CommonDragArgs
    {
        public static System.Windows.Forms.DataObject MakeData(ItemList items,Context context=null)
        {
            System.Windows.Forms.DataObject data = new System.Windows.Forms.DataObject();
  
            data.SetData(typeof(ItemList), items);
        
            // Add ace url
            StringBuilder sb = new StringBuilder();
            int maxch = 2000;
            string truncwarn = "trunctedWarning;";;
            sb.Append("ace://url/");
     
            if (context != null)
            {
                sb.Append("context=");
                sb.Append("{");
                sb.Append(context.ToString());
                sb.Append("}");
                sb.Append("&");
            
            }
            sb.Append("itemlist=");
            foreach (Item item in items)
            {
                // Stops before the url would reach maxch, leaving room for the warning. With 1980
                // chars built, a 10-char symbol gives 1980+10+16 ≥ 2000, so the warning is added
                // instead.
                if (sb.Length + item.FullSymbol.Length + truncwarn.Length >= maxch)
                {
                    sb.Append(truncwarn);
                    break;
                }
                sb.Append(item.FullSymbol);
                sb.Append(";");
            }
            string url = sb.ToString();
            // Drops the trailing separator, including the one ending the warning.
            url = url.TrimEnd(';');
            byte[] urlData = Encoding.ASCII.GetBytes(url);
            // The stream wraps a fixed-size buffer of maxch bytes, and the url is written at its
            // start.
            MemoryStream ms = new MemoryStream(new byte[maxch]);
            ms.Write(urlData, 0, urlData.Length);
            data.SetData("UniformResourceLocator", ms);
            Item item1 = null;
            if (items.Count > 0)
            {
                item1 = items[0];
            }
            // This is set even when the list is empty, storing null.
            data.SetData(typeof(Item), item1);
            if (item1 != null)
            {
                data.SetData(DataFormats.Text, item1.Symbol);
            }

            if (context != null)
            {
                data.SetData(typeof(Context), context);
            }

            return data;
        
       }

        /// <summary>
        /// Wraps one item in a new list.
        /// </summary>
        public static System.Windows.Forms.DataObject MakeData(Item item, Context context = null)
        {
            ItemList list = new ItemList();
            list.Add(item);
            return MakeData(list, context);
        }

    }
}
