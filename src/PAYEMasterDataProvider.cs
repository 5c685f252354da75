/*
 * Opens the payemaster product's Access database, Central.dat in the program's folder.
 */
using System.Data.OleDb;

namespace BRAROZO.Updates.Client
{
    class PAYEMasterDataProvider
    {
        private const string DatabaseFile = "Central.dat";

        /// <summary>
        /// Opens the connection to Central.dat, creating it when connection is null.
        /// Errors are logged by AccessDataProvider and thrown to the caller.
        /// </summary>
        public static bool OpenConnection(ref OleDbConnection connection)
        {
            string databaseFile = Functions.GetCurrentFolder(false) + "\\" + DatabaseFile;

            return AccessDataProvider.OpenConnection(ref connection,
                "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + databaseFile);
        }
    }
}
