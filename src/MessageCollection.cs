/*
 * Keeps messages in memory keyed by id and mirrors them to an XML file whose root holds an
 * isEnabled flag and whose message elements hold one attribute per field. Load expands folder
 * wildcards in the path, reads the file and turns each element into a Message through LoadMessage
 * and AddMessage. Save writes every held message back into the existing file, updating elements
 * with a matching id and appending the rest, so elements for ids not held in memory are kept.
 * Load, LoadMessage and Save log errors instead of throwing, so a missing or malformed file leaves
 * the collection empty or partly filled.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;


namespace BRAROZO.Updates.Client
{
	#region "Message"
	
	/// <summary>
	/// Plain data holder: strings start empty, the flags start false except AllowHide, and every
	/// string setter trims, so assigning null throws.
	/// </summary>
	public class Message
	{
		private string _id="";
		private string _timeStamp="";
		private string _type = "";
		private string _title="";
		private string _text="";
		private string _urlText="";
		private string _url="";
		private string _icon="";
		private bool _read = false;
		private bool _deleted = false;
		private bool _hidden = false;
		private bool _allowHide = true;
		private string _yesButtonText="";
		private string _noButtonText="";
		private string _askMeLaterButtonText="";
		
		public Message()
		{		
		}
		
		public string Id
		{
			get{return _id;}
			set{_id = value.Trim();}
		}
		public string TimeStamp
		{
			get {return _timeStamp;}
			set {_timeStamp = value.Trim();}
		}
		public string Type
		{
			get{return _type;}
			set{_type = value.Trim();}
		}
		public string Title
		{
			get{return _title;}
			set{_title = value.Trim();}
		}
		public string Text
		{
			get{return _text;}
			set{_text=value.Trim();}
		}
		public string Url
		{
			get{return _url;}
			set{_url = value.Trim();}
		}
		public string UrlText
		{
			get{return _urlText;}
			set{_urlText = value.Trim();}
		}
		public string Icon
		{
			get{return _icon;}
			set{_icon = value.Trim();}
		}
		public bool AllowHide{
			get{return _allowHide;}
			set{_allowHide = value;}
		}
		public string YesButtonText
		{
			get{return _yesButtonText;}
			set{_yesButtonText = value.Trim();}
		}
		public string NoButtonText
		{
			get{return _noButtonText;}
			set{_noButtonText = value.Trim();}
		}
		public string AskMeLaterButtonText
		{
			get{return _askMeLaterButtonText;}
			set{_askMeLaterButtonText = value.Trim();}
		}
		public bool Read
		{
			get {return _read;}
			set{_read = value;}
		}
		public bool Deleted
		{
			get{return _deleted;}
			set{_deleted = value;}
		}
		public bool Hidden
		{
			get{return _hidden;}
			set{_hidden = value;}
		}
	}
	#endregion
	
	#region "MessageCollection"
	/// <summary>
	/// A Hashtable keyed by message Id whose values are Message objects, so reading Values needs a
	/// cast.
	/// </summary>
	public class MessageCollection : Hashtable
	{
		#region "Member Variables"
		bool _isEnabled = true;
		/// <summary>
		/// The expanded path from the last Load(string); Save() with no earlier Load passes an
		/// empty path, which fails and is only logged.
		/// </summary>
		string _messageFile = "";
		#endregion
		
		#region "Constructors"

		public MessageCollection()
		{
		}
		
		public MessageCollection(string messageFile)
		{
			Load(messageFile);
		}
		#endregion
		
		#region "Load functions"

		public void Load(string messageFile)
		{
			XmlDocument doc = new XmlDocument();
			
			try
			{
                _messageFile = Functions.ReplaceFolderWildcards(messageFile);
				Log.LogEvent("Loading message file " + _messageFile);
				doc.Load(_messageFile);
				// The root isEnabled flag is on only when the read gives exactly "true", since the
				// comparison is case-sensitive.
				_isEnabled = Functions.ReadAttribute(doc.DocumentElement,"isEnabled","true") == "true";
				Load(doc);
			}
			catch (Exception ex)
			{
				Log.LogError("Error loading messages, Error: " + ex.Message);
			}
			finally
			{
				doc = null;
			}
		}
		
		public void Load(XmlDocument messages)
		{
			try
			{
				Message m;
				
				// Only direct message children of the root are read, and a repeated id replaces
				// the earlier entry through AddMessage.
				foreach (XmlNode messageNode in messages.DocumentElement.SelectNodes("message"))
				{
					m = LoadMessage(messageNode);
					AddMessage(m);
					m = null;
				}
			}
			catch (Exception ex)
			{
				Log.LogError("Error loading messages, Error: " + ex.Message);
			}
		}
		
		public Message LoadMessage(XmlNode messageNode)
		{
			Message m = null;
			
			try
			{
				m = new Message();
				m.Id = Functions.ReadAttribute(messageNode,"id","",true);
				// A flag is true only when the read gives exactly "true", so AllowHide, which is
				// true on a fresh Message, ends up false here for any other value.
				m.Read = Functions.ReadAttribute(messageNode,"isRead","",true) == "true";
				m.Deleted = Functions.ReadAttribute(messageNode,"isDeleted","",true) == "true";
				m.Hidden = Functions.ReadAttribute(messageNode,"isHidden","",true) == "true";
				m.TimeStamp = Functions.ReadAttribute(messageNode,"timeStamp","",true);
				m.Title = Functions.ReadAttribute(messageNode,"title","",true);
				m.Type = Functions.ReadAttribute(messageNode,"type","",true);
				m.Icon = Functions.ReadAttribute(messageNode,"icon","",true);
				m.Text = Functions.ReadAttribute(messageNode,"text","",true);
				m.Url = Functions.ReadAttribute(messageNode,"url","",true);
				m.UrlText = Functions.ReadAttribute(messageNode,"urlText","",true);
				m.AllowHide = Functions.ReadAttribute(messageNode,"allowHide","",true) == "true";

				// Only YesButtonText is mapped to the file, through buttonText; NoButtonText and
				// AskMeLaterButtonText are neither read nor saved here.
				m.YesButtonText = Functions.ReadAttribute(messageNode,"buttonText","",true);
				
			}
			catch (Exception ex)
			{
				Log.LogError("Error loading message, Error: " + ex.Message);
			}
			
			return m;
		}
		#endregion
		
		#region "Save functions"
		public void Save()
		{
			Save(_messageFile);
		}
		
		public void Save(string fileName)
		{
			XmlDocument doc = new XmlDocument();
			bool isNew = false;
			
			try
			{
				fileName = fileName.Trim();
				
				// if the file does not exist create an initial shell
				if (System.IO.File.Exists(fileName) == false)
					doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><messages isEnabled=\"" + (_isEnabled?"true":"false") + "\"></messages>");
				else
				{
					// load the file and save to preserve existing messages
					doc.Load(fileName);
					// An existing file's root must already carry isEnabled; otherwise this line
					// throws and the whole save is abandoned and only logged.
					doc.DocumentElement.Attributes["isEnabled"].Value = _isEnabled?"true":"false";
				}
				
				XmlNode msgNode;
				
				foreach(Message msg in this.Values)
				{
					msgNode = null;
					// This is a linear search for each message, so 20 held messages against 50
					// file elements make up to 1000 id checks; the first element with a matching
					// id wins.
					foreach (XmlNode node in doc.DocumentElement.SelectNodes("message"))
					{
						if (node.Attributes["id"] != null && node.Attributes["id"].Value == msg.Id)
						{
							msgNode = node;
							break;
						}
					}
					
					// if we did not find the message node create a new one and add to the document
					// otherwise update the values
					if (msgNode == null)
					{
						Log.LogEvent("Message Id: " + msg.Id + " not found, creating");
						isNew = true;
					}
					else
					{
						Log.LogEvent("Message Id: " + msg.Id + " found, updating");
						isNew = false;
					}
					
					if (isNew)
					{
						msgNode = doc.CreateElement("message");
					}
					
					
					Functions.UpdateAttribute(ref doc,ref msgNode,"id",msg.Id);
					Functions.UpdateAttribute(ref doc,ref msgNode,"isRead",msg.Read?"true":"false");
					Functions.UpdateAttribute(ref doc,ref msgNode,"isDeleted",msg.Deleted?"true":"false");
					Functions.UpdateAttribute(ref doc,ref msgNode,"isHidden",msg.Hidden?"true":"false");
					Functions.UpdateAttribute(ref doc,ref msgNode,"timeStamp",msg.TimeStamp);
					Functions.UpdateAttribute(ref doc,ref msgNode,"title",Functions.EscapeXML(msg.Title));
					Functions.UpdateAttribute(ref doc,ref msgNode,"type",Functions.EscapeXML(msg.Type));
					Functions.UpdateAttribute(ref doc,ref msgNode,"icon",Functions.EscapeXML(msg.Icon));
					Functions.UpdateAttribute(ref doc,ref msgNode,"text",Functions.EscapeXML(msg.Text));
					Functions.UpdateAttribute(ref doc,ref msgNode,"url",Functions.EscapeXML(msg.Url));
					Functions.UpdateAttribute(ref doc,ref msgNode,"urlText",Functions.EscapeXML(msg.UrlText));
					Functions.UpdateAttribute(ref doc,ref msgNode,"allowHide",msg.AllowHide?"true":"false");

					Functions.UpdateAttribute(ref doc,ref msgNode,"buttonText",Functions.EscapeXML(msg.YesButtonText));
					
					// Only new elements are appended, because calling AppendChild on an element
					// already in the document would move it to the end.
					if (isNew)
						doc.DocumentElement.AppendChild(msgNode);
					msgNode = null;
				}
				
				// delete the existing file before saving
				if (System.IO.File.Exists(fileName))
				{
					Log.LogEvent("Deleting: " + fileName);
					System.IO.File.Delete(fileName);
					Log.LogEvent("Deleted: " + fileName);
				}
				
				Log.LogEvent("Saving: " + fileName);
				doc.Save(fileName);
				Log.LogEvent("Saved: " + fileName);
			}
			catch (Exception ex)
			{
				Log.LogError("Error saving message file, Error: " + ex.Message);
			}
			finally
			{
				doc = null;
			}
		}
		#endregion
		
		#region "Collection related functions"
		public void AddMessage(Message message)
		{
			// For a repeated id the incoming Message replaces the stored one but keeps the stored
			// Hidden flag: stored Hidden true and incoming false gives true, while Read and
			// Deleted come from the incoming message.
			if (ContainsKey(message.Id))
			{
				Message storedMessage = (Message)this[message.Id];
				message.Hidden = storedMessage.Hidden;
				storedMessage = null;
				this[message.Id] = message;
			}
			else
			{
				Add(message.Id, message);
			}
		}
		
		public void DeleteMessage(string Id)
		{
			// Deleting only sets the flag, so the entry stays and is written back with
			// isDeleted="true" on the next Save; unknown ids are ignored.
			if (ContainsKey(Id))
			{
				Message msg = (Message)this[Id];
				msg.Deleted = true;
				msg = null;
			}
		}
		
		public void DeleteAllMessages()
		{
			foreach (Message msg in this.Values)
			{
				if (msg.Deleted == false)
					msg.Deleted = true;
			}
		}
		public bool IsEnabled
		{
			get {return _isEnabled;}
			set {_isEnabled = value;}
		}
		
		public int UnreadMessages
		{
			get
			{
				int unreadMessages = 0;
				foreach (Message msg in this.Values)
				{
					if (!msg.Read && !msg.Deleted)
						unreadMessages += 1;
				}
				return unreadMessages;
			}
		}
		#endregion
	}
	#endregion
}
