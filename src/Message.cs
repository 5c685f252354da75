/*
 * Holds one message for the user: its identifying and display text, a link with its text, an icon
 * and button text, plus read, deleted and hidden flags. Each string property is trimmed when set,
 * and each field starts empty or false except AllowHide, which starts true.
 */
using System;

namespace BRAROZO.Updates.Client
{
    public class Message
    {
        private bool _read = false;
        private bool _deleted = false;
        private bool _hidden = false;
        private string _id = string.Empty;
        /// <summary>
        /// The timestamp is kept as text and never parsed, so its format is whatever the source
        /// supplied.
        /// </summary>
        private string _timeStamp = string.Empty;
        private string _type = string.Empty;
        private string _title = string.Empty;
        private string _text = string.Empty;
        private string _urlText = string.Empty;
        private string _url = string.Empty;
        private string _icon = string.Empty;
        private bool _allowHide = true;
        private string _buttonText = string.Empty;

        public Message()
        {
        }

        public string Id
        {
            get { return _id; }
            // Setters call Trim on the value, so assigning null throws NullReferenceException; "
            // 42 " is stored as "42".
            set { _id = value.Trim(); }
        }

        public string TimeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value.Trim(); }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value.Trim(); }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value.Trim(); }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value.Trim(); }
        }

        public string Url
        {
            get { return _url; }
            set { _url = value.Trim(); }
        }

        public string UrlText
        {
            get { return _urlText; }
            set { _urlText = value.Trim(); }
        }

        public string Icon
        {
            get { return _icon; }
            set { _icon = value.Trim(); }
        }

        public bool AllowHide
        {
            get { return _allowHide; }
            set { _allowHide = value; }
        }

        public string ButtonText
        {
            get { return _buttonText; }
            set { _buttonText = value.Trim(); }
        }

        /// <summary>
        /// Read, Deleted and Hidden are plain flags with no checks between them, so a message can
        /// be both Deleted and Hidden at once.
        /// </summary>
        public bool Read
        {
            get { return _read; }
            set { _read = value; }
        }

        public bool Deleted
        {
            get { return _deleted; }
            set { _deleted = value; }
        }

        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }
    }
}
