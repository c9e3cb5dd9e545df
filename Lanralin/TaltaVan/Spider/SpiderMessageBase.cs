/*
 * Keeps each message field as a boxed value in one string-keyed dictionary, which the typed
 * properties of the message classes read through Get and write through Set.
 */
using System;
using System.Collections.Generic;

namespace TaltaVan.Spider
{
 public class SpiderMessageBase
 {
     private Dictionary<string,object> Values = new Dictionary<string,object>();
    
     public int SeqNumber;

    
   /// <summary>
   /// The type argument is neither stored nor checked; setting a key again replaces its value.
   /// </summary>
   public void Set(string key, object val, Type type)
     { 
         Values[key] = val;
     }

   public object Get(string key)
   {
       object val;
       if (Values.TryGetValue(key, out val))
       {
           return val;
       }
       else
       {
           return null;
       }
   }

   public IEnumerable<string> GetFields()
    {
        return Values.Keys;
    }

   /// <summary>
   /// Copies every key of message2 into this message, replacing equal keys and keeping keys that
   /// only this one has.
   /// </summary>
   internal void MergeInto(SpiderMessageBase message2)
   {
       foreach (string key in message2.Values.Keys)
       {
           Values[key] = message2.Values[key];
       }
   }
 }


 public class SpiderMessageData
 {
     public string Type;
     public DateTime Time;
     public uint SecurityId;
     public SpiderMessageBase Message;
     public string OriginalData;
 }
}
