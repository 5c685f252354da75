/*
 * The progress window: a small MessageForm with no buttons, shown while the program works
 * ("Loading ...", "Updating software ..."). It is shown modeless on the program's own thread,
 * which runs no message loop of its own, so every change is painted at once (MessageForm's
 * Message does Refresh and Application.DoEvents). Only one window is open at a time.
 */
using System;
using System.Windows.Forms;

namespace BRAROZO.Updates.Client
{
    public static class Progress
    {
        private static MessageForm _form = null;

        /// <summary>
        /// Shows the progress window with this title and text, or when it is already open, gives
        /// it this title and text.
        /// </summary>
        public static void ShowMessage(string title, string text)
        {
            try
            {
                if (_form == null)
                {
                    _form = new MessageForm(title, MessageBoxIcon.Information);
                    _form.Show();
                }
                _form.Text = title;
                _form.Message = text;
            }
            catch (Exception ex)
            {
                Log.LogError("Error showing progress message, Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Changes the text of the open progress window; does nothing when none is open.
        /// </summary>
        public static string Message
        {
            set
            {
                try
                {
                    if (_form != null)
                    {
                        _form.Message = value;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("Error showing progress message, Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Closes the progress window when one is open.
        /// </summary>
        public static void CloseMessage()
        {
            try
            {
                if (_form != null)
                {
                    _form.Close();
                    _form.Dispose();
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error closing progress message, Exception: " + ex.Message);
            }
            finally
            {
                _form = null;
            }
        }
    }
}
