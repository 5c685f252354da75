/*
 * Keeps a table of Message objects keyed by their id and syncs it with an XML file whose root
 * element carries an isEnabled flag and holds one message element per entry. Load(string) resolves
 * and remembers the file path, reads the flag, then hands the document to Load(XmlDocument), which
 * builds each Message with LoadMessage and stores it through AddMessage. Save merges the table
 * back into the file by id: it updates matching elements, appends new ones, and then rewrites the
 * whole file. Deleting only sets a flag, so entries stay in the table. Every load and save failure
 * is logged instead of thrown.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Windows.Forms;

namespace BRAROZO.Updates.Client 
{
    /// <summary>
    /// Values are Message objects stored under their Id string; the loops over Values cast each
    /// entry to Message, so a value of another type added through the inherited Hashtable methods
    /// would make those loops throw.
    /// </summary>
    public class MessageCollection : Hashtable
    {
        /// <summary>
        /// Starts as true, is replaced by the root attribute on Load, and is written back to the
        /// root on Save.
        /// </summary>
        private bool _isEnabled = true;
        /// <summary>
        /// Set by Load(string) and used by the parameterless Save; it stays empty until
        /// Load(string) has run.
        /// </summary>
        private string _messageFile = "";

        /// <summary>
        /// Starts with no messages and with the enabled flag on.
        /// </summary>
        public MessageCollection()
        {
        }

        /// <summary>
        /// Load logs its own errors, so construction succeeds even when the file cannot be read.
        /// </summary>
        public MessageCollection(string messageFile) 
        {
            Load(messageFile);
        }

        /// <summary>
        /// Loads Message Collection
        /// </summary>
        public void Load(string messageFile) 
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try 
            {
                // The resolved path is stored before the document is read, so Save() targets this
                // file even if the load fails.
                _messageFile = Functions.ReplaceFolderWildcards(messageFile);
                Log.LogEvent("Loading message file " + _messageFile);
                doc.Load(_messageFile);
                // The comparison is exact, so a value such as "True" disables the collection.
                _isEnabled = Functions.ReadAttribute(doc.DocumentElement,"isEnabled","true") == "true";
                Load(doc);
            } 
            catch(Exception e) 
            {
                // Messages added before the failure remain in the table.
                Log.LogError("Error loading messages, Error: " + e.Message);
            }
            finally
            {
                doc = null;
            }
        }

        /// <summary>
        /// Loads Message Collection
        /// </summary>
        public void Load(XmlDocument messages) 
        {
            try
            {
                Message message;
                // Only message elements that are direct children of the root are read.
                foreach(XmlNode messageNode in messages.DocumentElement.SelectNodes("message")) 
                {
                    message = LoadMessage(messageNode);
                    AddMessage(message);
                    message = null;
                }
            }
            catch(Exception e) 
            {
                // An exception here ends the loop, so later message nodes are skipped while
                // earlier ones stay added.
                Log.LogError("Error loading messages, Error: " + e.Message);
            }
        }

        /// <summary>
        /// Loads Single Message
        /// </summary>
        public Message LoadMessage(XmlNode messageNode) 
        {
            // If an attribute read throws, the message created so far is still returned, with its
            // later fields left at their defaults.
            Message message = null;
            try
            {

                message = new Message();
                message.Id           = Functions.ReadAttribute(messageNode,"id","",true);
                // Each boolean flag is true only for the exact string "true"; missing or other
                // values give false.
                message.Read         = Functions.ReadAttribute(messageNode,"isRead","",true) == "true";
                message.Deleted      = Functions.ReadAttribute(messageNode,"isDeleted","",true) == "true";
                message.Hidden       = Functions.ReadAttribute(messageNode,"isHidden","",true) == "true";
                message.TimeStamp    = Functions.ReadAttribute(messageNode,"timeStamp","",true);
                message.Title        = Functions.ReadAttribute(messageNode,"title","",true);
                message.Type         = Functions.ReadAttribute(messageNode,"type","",true);
                message.Icon         = Functions.ReadAttribute(messageNode,"icon","",true);
                message.Text         = Functions.ReadAttribute(messageNode,"text","",true);
                message.Url          = Functions.ReadAttribute(messageNode,"url","",true);
                message.UrlText      = Functions.ReadAttribute(messageNode,"urlText","",true);
                message.AllowHide    = Functions.ReadAttribute(messageNode,"allowHide","",true) == "true";
                message.ButtonText   = Functions.ReadAttribute(messageNode,"buttonText","",true);
            }
            catch(Exception e)
            {
                Log.LogError("Error loading message, Error: " + e.Message);
            }
            return message;
        }

        /// <summary>
        /// Saves Messages
        /// </summary>
        public void Save() 
        {
            // Writes to the path remembered by the last Load(string) call.
            Save(_messageFile);
        }

        /// <summary>
        /// Saves messages to file
        /// </summary>
        public void Save(string fileName) 
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            bool isNewMessage = false;
            try
            {
                // The name is trimmed before the existence check and is used again later for the
                // delete and the save.
                fileName = fileName.Trim();
                if (!File.Exists(fileName)) 
                {
                    // With no file on disk, the document starts from an empty root that carries
                    // the current enabled flag.
                    doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><messages isEnabled=\"" + (_isEnabled ? "true" : "false") + "\"></messages>");
                }
                else
                {
                    doc.Load(fileName);
                    doc.DocumentElement.Attributes["isEnabled"].Value = _isEnabled ? "true" : "false";
                }
                XmlNode messageNode;
                foreach(Message message in this.Values)
                {
                    messageNode = null;
                    // Linear search by id attribute for each message, so saving n messages against
                    // m elements costs n times m. Elements whose ids are no longer in the table
                    // are left in place, so saving never removes entries from the file.
                    foreach(XmlNode existingNode in doc.DocumentElement.SelectNodes("message"))
                    {
                        if (existingNode is XmlElement && ((XmlElement)existingNode).GetAttribute("id") == message.Id)
                        {
                            messageNode = existingNode;
                            break;
                        }
                    }
                    if (messageNode == null) 
                    {
                        Log.LogEvent("Message Id: " + message.Id + " not found, creating");
                        isNewMessage = true;
                    }
                    else
                    {
                        Log.LogEvent("Message Id: " + message.Id + " found, updating");
                        isNewMessage = false;
                    }
                    // isNewMessage is reset for every message, so it reflects only the current
                    // one.
                    if (isNewMessage) 
                    {
                        messageNode = doc.CreateElement("message");
                    }
                    // The same calls fill a new element or overwrite the attributes of an existing
                    // one.
                    Functions.UpdateAttribute(ref doc, ref messageNode, "id",          message.Id);
                    Functions.UpdateAttribute(ref doc, ref messageNode, "isRead",      message.Read ? "true" : "false");
                    Functions.UpdateAttribute(ref doc, ref messageNode, "isDeleted",   message.Deleted ? "true" : "false");
                    Functions.UpdateAttribute(ref doc, ref messageNode, "isHidden",    message.Hidden ? "true" : "false");
                    Functions.UpdateAttribute(ref doc, ref messageNode, "timeStamp",   message.TimeStamp);
                    // Free-text fields go through EscapeXML; the id, timestamp and boolean flags
                    // are written as they are.
                    Functions.UpdateAttribute(ref doc, ref messageNode, "title",       Functions.EscapeXML(message.Title));
                    Functions.UpdateAttribute(ref doc, ref messageNode, "type",        Functions.EscapeXML(message.Type));
                    Functions.UpdateAttribute(ref doc, ref messageNode, "icon",        Functions.EscapeXML(message.Icon));
                    Functions.UpdateAttribute(ref doc, ref messageNode, "text",        Functions.EscapeXML(message.Text));
                    Functions.UpdateAttribute(ref doc, ref messageNode, "url",         Functions.EscapeXML(message.Url));
                    Functions.UpdateAttribute(ref doc, ref messageNode, "urlText",     Functions.EscapeXML(message.UrlText));
                    Functions.UpdateAttribute(ref doc, ref messageNode, "allowHide",   message.AllowHide ? "true" : "false");
                    Functions.UpdateAttribute(ref doc, ref messageNode, "buttonText",  Functions.EscapeXML(message.ButtonText));

                    if (isNewMessage) 
                    {
                        // Only new elements need appending; matched elements are already part of
                        // the document.
                        doc.DocumentElement.AppendChild(messageNode);
                    }
                    messageNode = null;
                }
                if (File.Exists(fileName)) 
                {
                    Log.LogEvent("Deleting: " + fileName);
                    // The old file is removed first, and the merged document is then written as a
                    // whole new file.
                    File.Delete(fileName);
                    Log.LogEvent("Deleted: " + fileName);
                }
                Log.LogEvent("Saving: " + fileName);
                doc.Save(fileName);
                Log.LogEvent("Saved: " + fileName);
            }
            catch(Exception e)
            {
                Log.LogError("Error saving message file, Error: " + e.Message);
            }
            finally
            {
                doc = null;
            }
        }

        /// <summary>
        /// Adds a message to the Messages Collection
        /// </summary>
        public void AddMessage(Message message) 
        {
            // When the id is already present, the new object replaces the old one but keeps the
            // old Hidden value, so reloading a file does not unhide a message. Read, Deleted and
            // every other field come from the new object.
            if (ContainsKey(message.Id))
            {
                Message oldMessage = (Message)this[message.Id];
                // Keep prior message hidden state
                message.Hidden = oldMessage.Hidden;
                oldMessage = null;
                this[message.Id] = message;
            } 
            else
            {
                Add(message.Id,message);
            }
        }

        /// <summary>
        /// Deletes a single message.
        /// </summary>
        public void DeleteMessage(string Id)
        {
            // An unknown id is ignored. A deleted message stays in the table and is saved with
            // isDeleted set to true.
            if (ContainsKey(Id))
            {
                Message message = (Message)this[Id];
                message.Deleted = true;
                message = null;
            }
        }

        /// <summary>
        /// Deletes all messages.
        /// </summary>
        public void DeleteAllMessages()
        {
            // Flags every entry as deleted; nothing is removed from the table or from the file.
            foreach(Message message in this.Values) 
            {
                if (!message.Deleted) 
                {
                    message.Deleted = true;
                }
            }
        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                // A change reaches the file only on the next Save.
                _isEnabled = value;
            }
        }

        public int UnreadMessages
        {
            get
            {
                // Counts messages that are neither read nor deleted. For example, one read
                // message, one deleted unread message and one plain unread message give 1.
                int newMessages = 0;
                foreach(Message message in this.Values) 
                {
                    if (!message.Read && !message.Deleted) newMessages++;
                }
                return newMessages;
            }
        }

    }
}
