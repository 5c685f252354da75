/*
 * Base class that gives updater components a shared error list. Subclasses record failures with
 * AddError, which stores and logs each one, and callers read them back as the list or as one
 * joined string.
 */
using System;
using System.Text;
using System.Collections;

namespace BRAROZO.Updates.Client
{
    class UpdateBase
    {
        #region Error methods

        protected void AddError(string error)
        {
            // Errors are kept in the order added, duplicates included.
            _errors.Add(error);
            Log.LogError(error);
        }

        public string GetErrorString()
        {
            StringBuilder errors = new StringBuilder();

            foreach (string error in _errors)
            {
                if (errors.Length > 0)
                {
                    // A blank line separates errors: "A" and "B" become A, two line breaks, then
                    // B; an empty list gives an empty string.
                    errors.Append(Environment.NewLine + Environment.NewLine);
                }

                errors.Append(error);
            }

            return errors.ToString();
        }

        public ArrayList Errors
        {
            // Returns the live list, so changes made through it show up in GetErrorString.
            get { return _errors; }
        }

        #endregion Error methods

        #region Protected fields

        protected ArrayList _errors = new ArrayList();

        #endregion
    }
}
