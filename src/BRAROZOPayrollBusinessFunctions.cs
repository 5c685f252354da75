/*
 * Reads and writes licence details held in the Licensee table of an Access database reached over
 * OleDb, through the ApplicationFunctions base class. Each public method opens its own connection
 * through BRAROZOPayrollBusinessDataProvider with the stored config, runs its statements through
 * AccessDataProvider and closes the connection in a finally block, so no connection outlives a
 * call. Reads take the row with the latest ExpiryDate, while updates carry no WHERE clause and so
 * set every row. SaveLicenseDetails splits a pipe-separated string and formats each field with the
 * private SQLText, SQLNumber and SQLBool helpers before building one UPDATE.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Data.OleDb;

namespace BRAROZO.Updates.Client
{
    public class BRAROZOPayrollBusinessFunctions : ApplicationFunctions
    {
        /// <summary>
        /// Kept from the constructor and passed by reference to OpenConnection on every call, so
        /// each method connects with the same settings.
        /// </summary>
        UpdateConfig _config;

        public BRAROZOPayrollBusinessFunctions(ref UpdateConfig config) :
                                                base(ref config)
        {
            _config = config;
        }

        /// <summary>
        /// Gives the licence code of the row with the latest expiry date; if the connection does
        /// not open or the query throws, the empty string set below is returned, and only the
        /// thrown case is logged.
        /// </summary>
        public override string ReadSerialNo()
        {
            string serialNo = "";
            OleDbConnection connection = null;

            try
            {
                if (BRAROZOPayrollBusinessDataProvider.OpenConnection(ref connection, ref _config))
                {
                    string query = "SELECT TOP 1 LicenceCode FROM Licensee ORDER BY ExpiryDate DESC";
                    serialNo = AccessDataProvider.SelectString(ref connection,
                                                               query);
                }
            }
            catch(Exception ex)
            {
                Log.LogEvent("Error ReadSerialNo: " + ex.Message);
            }
            finally
            {
                AccessDataProvider.CloseConnection(ref connection);
            }

            return serialNo;
        }

        public override void SaveSerialNo(string serialNo)
        {
            OleDbConnection connection = null;

            try
            {
                if (BRAROZOPayrollBusinessDataProvider.OpenConnection(ref connection, ref _config))
                {
                    // Any single quote in the code is doubled so it stays inside the quoted
                    // literal, and with no WHERE clause every Licensee row receives the same code.
                    string query = "UPDATE Licensee SET LicenceCode='" + SQLText(serialNo) + "'";
                    AccessDataProvider.Update(ref connection,
                                              query);
                }
            }
            catch (Exception ex) { }
            finally
            {
                AccessDataProvider.CloseConnection(ref connection);
            }
        }
        

        #region IApplicationDataAccess Members

        public override DateTime ReadExpiryDate()
        {
            // This default is returned when the connection does not open or anything throws, so a
            // failed read gives a date already in the past.
            DateTime expiryDate = DateTime.Now.AddDays(-1);
            OleDbConnection connection = null;

            try
            {
                if (BRAROZOPayrollBusinessDataProvider.OpenConnection(ref connection, ref _config))
                {
                    string query = "SELECT TOP 1 ExpiryDate FROM Licensee ORDER BY ExpiryDate DESC";
                    expiryDate = Convert.ToDateTime(AccessDataProvider.SelectObject(ref connection,
                                                                                    query));
                }
            }
            catch (Exception ex){}
            finally
            {
                AccessDataProvider.CloseConnection(ref connection);
            }
            return expiryDate;
        }

        public override void SaveLicenseDetails(string licenseDetails)
        {
            // At least 18 pipe-separated fields are expected in the fixed order read below, expiry
            // date first; these lines run before the try, so a null string or one with fewer
            // fields throws to the caller, while extra fields are ignored.
            string[] values = licenseDetails.Split('|');

            string expiryDate = values[0].Trim();
            string userFullName = values[1].Trim();
            string licenceCode = values[2].Trim();
            string maxOperators = values[3].Trim();
            string maxCompanies = values[4].Trim();
            string maxAdjustments = values[5].Trim();
            string maxEmployees = values[6].Trim();
            string executiveModule = values[7].Trim();
            string educationModule = values[8].Trim();
            string absenceModule = values[9].Trim();
            string historyModule = values[10].Trim();
            string costingModule = values[11].Trim();
            string p11dModule = values[12].Trim();
            string persModule = values[13].Trim();
            string piModule = values[14].Trim();
            string bureauModule = values[15].Trim();
            string iasModule = values[16].Trim();
            string aeModule = values[17].Trim();
            OleDbConnection connection = null;

            try
            {
                if (BRAROZOPayrollBusinessDataProvider.OpenConnection(ref connection, ref _config))
                {
                    // Parsed with the current culture only for the comparison below; text that
                    // does not read as a date throws here and the catch leaves the table
                    // untouched.
                    DateTime exprDate = Convert.ToDateTime(expiryDate);
                    string query;

                    // get the current expiry date and the current warning date
                    query = "SELECT TOP 1 WarningDate FROM Licensee ORDER BY ExpiryDate DESC";
                    DateTime warningDate = AccessDataProvider.SelectDateTime(ref connection, query);
                    query = "SELECT TOP 1 ExpiryDate FROM Licensee ORDER BY ExpiryDate DESC";
                    DateTime currentExpiryDate = AccessDataProvider.SelectDateTime(ref connection,
                                                                                      query);

                    // if the current expiry date the same as the new expiry date, leave the
                    // warning date alone otherwise set it to be 1 month before the new expiry
                    // date
                    if (currentExpiryDate.Date != exprDate.Date)
                    {
                        // AddMonths keeps the day where it can and otherwise takes the last day of
                        // the earlier month, so a new expiry on the 31st of a month that follows a
                        // 30-day month gives a warning on the 30th.
                        warningDate = exprDate.AddMonths(-1);
                    }

                    // The expiry date goes in as the raw trimmed string between Access #
                    // delimiters, while the warning date is written as day, abbreviated month name
                    // and four-digit year; a number field that SQLNumber cannot parse throws while
                    // this string is built, before anything is written.
                    query = "UPDATE Licensee " +
                            " SET LicenceCode='" + SQLText(licenceCode) +
                            "',UserFullName='" + SQLText(userFullName) +
                            "',MaxOperators=" + SQLNumber(maxOperators) +
                            ",MaxCompanies=" + SQLNumber(maxCompanies) +
                            ",MaxAdjustments=" + SQLNumber(maxAdjustments) +
                            ",MaxEmployees=" + SQLNumber(maxEmployees) +
                            ",ExecutiveModule=" + SQLBool(executiveModule) +
                            ",EducationModule=" + SQLBool(educationModule) +
                            ",AbsenceModule=" + SQLBool(absenceModule) +
                            ",HistoryModule=" + SQLBool(historyModule) +
                            ",CostingModule=" + SQLBool(costingModule) +
                            ",P11dModule=" + SQLBool(p11dModule) +
                            ",PersModule=" + SQLBool(persModule) +
                            ",PIModule=" + SQLBool(piModule) +
                            ",BureauModule=" + SQLBool(bureauModule) +
                            ",IASIntegrationModule=" + SQLBool(iasModule) +
                            ",AEModule=" + SQLBool(aeModule) +
                            ",ExpiryDate=#" + expiryDate + "#" +
                            ",WarningDate=#" + warningDate.ToString("dd MMM yyyy") + "#";
                    // The licence code is masked in the logged text; the search string uses the
                    // same SQLText escaping as the query so it matches what was inserted.
                    Log.LogEvent("Updating E32-sys.mdb, sql= " +
                                 query.Replace("LicenceCode='" + SQLText(licenceCode) + "'", "LicenceCode='********'"));
                    AccessDataProvider.Update(ref connection,
                                              query);
                }
            }
            catch (Exception ex) { }
            finally
            {
                AccessDataProvider.CloseConnection(ref connection);
            }
        }

        public override DateTime ExpiryWarningDate()
        {
            DateTime dtCurrent = System.DateTime.Now;
            // Today's date with the time cut off, moved forward two months; no database value is
            // read.
            return new DateTime(dtCurrent.Year, DateTime.Now.Month, DateTime.Now.Day).AddMonths(2);
        }
        #endregion


        /// <summary>
        /// Only "0", after trimming, gives FALSE; "1", an empty field or any other text gives TRUE.
        /// </summary>
        private string SQLBool(string value)
        {
            if (value.Trim() == "0") return "FALSE";
            return "TRUE";
        }

        /// <summary>
        /// Doubling single quotes lets the value sit inside a quoted Access literal, so O'Neil is
        /// written as O''Neil; null becomes the empty string.
        /// </summary>
        private string SQLText(string value)
        {
            if (value == null) return "";
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Parsing and writing back with the invariant culture makes the SQL use a dot as the
        /// decimal point whatever the machine's culture; "12.50" stays "12.50", while "1,000" or
        /// "abc" throws FormatException because NumberStyles.Float allows no group separators.
        /// </summary>
        private string SQLNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
    }
}
