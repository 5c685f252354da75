/*
 * Opens the payroll product's Access database, E32-sys.mdb in the product's folder
 * (UpdateConfig.ApplicationPath, which may hold a folder wildcard such as [appDir]).
 * Used by the payrollbusiness, payrollprofessional, bureaupayroll, payrollaccountants and
 * earnie32 licence functions.
 */
using System.Data.OleDb;

namespace BRAROZO.Updates.Client
{
    class BRAROZOPayrollBusinessDataProvider
    {
        private const string DatabaseFile = "E32-sys.mdb";

        /// <summary>
        /// Opens the connection to E32-sys.mdb, creating it when connection is null.
        /// Errors are logged by AccessDataProvider and thrown to the caller.
        /// </summary>
        public static bool OpenConnection(ref OleDbConnection connection, ref UpdateConfig config)
        {
            string databaseFile = Functions.ReplaceFolderWildcards(config.ApplicationPath + DatabaseFile);

            return AccessDataProvider.OpenConnection(ref connection,
                "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + databaseFile);
        }
    }
}
