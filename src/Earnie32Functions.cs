/*
 * Reads and writes licence data in the Licensee table of a local Access database through OleDb,
 * and reports expiry and warning dates computed from the current clock. Each database method opens
 * a connection with the shared config, runs one statement and closes the connection in a finally
 * block, so no call order is required. SaveLicenseDetails splits a pipe-delimited string into
 * eighteen fields and turns them into SQL literals through the private SQLText, SQLNumber, SQLBool
 * and SQLDate helpers.
 */
using System;
using System.Data.OleDb;
using System.Globalization;

namespace BRAROZO.Updates.Client {
    public class Earnie32Functions : ApplicationFunctions {
        /// <summary>
        /// Kept so each connection open can pass the same config by reference again.
        /// </summary>
        private UpdateConfig _config;
        #region Constructor

        public Earnie32Functions(ref UpdateConfig config)
            : base(ref config)
        {
            _config = config;
        }

        #endregion

        public override string ReadSerialNo() {
            string sSerialNo = "";
            OleDbConnection dbConn = null;
            try {
                // When the connection does not open, no query runs and the empty string is
                // returned.
                if (BRAROZOPayrollBusinessDataProvider.OpenConnection(ref dbConn, ref _config)) {
                    // With several licence rows, the one with the latest ExpiryDate supplies the
                    // code.
                    string sSql = "SELECT TOP 1 LicenceCode FROM Licensee ORDER BY ExpiryDate DESC";
                    sSerialNo = AccessDataProvider.SelectString(ref dbConn, sSql);
                }
            } catch (Exception ex) {
                Log.LogEvent("Error ReadSerialNo: " + ex.Message);
            } finally {
                AccessDataProvider.CloseConnection(ref dbConn);
            }
            return sSerialNo;
        }

        public override void SaveSerialNo(String serialNo) {
            OleDbConnection dbConn = null;
            try {
                if (BRAROZOPayrollBusinessDataProvider.OpenConnection(ref dbConn, ref _config)) {
                    // The statement has no WHERE clause, so every Licensee row gets the new code.
                    String sSql = "UPDATE Licensee SET LicenceCode='" + SQLText(serialNo) + "'";
                    AccessDataProvider.Update(ref dbConn, sSql);
                }
            } catch (Exception) {
            } finally {
                AccessDataProvider.CloseConnection(ref dbConn);
            }
        }

        public override DateTime ReadExpiryDate() {
            // Not read from the database: always one year after the moment of the call.
            return DateTime.Now.AddYears(1);
        }

        public override void SaveLicenseDetails(String licenseDetails) {
            // Expected order: expiry date, name, code, four limits, then eleven module flags.
            // Fewer than eighteen fields throws IndexOutOfRangeException here, before any
            // connection is opened.
            String[] details = licenseDetails.Split('|');
            String sExpiryDate = details[0].Trim();
            String sName = details[1].Trim();
            String sCode = details[2].Trim();
            String sMaxParticipants = details[3].Trim();
            String sMaxCompanies = details[4].Trim();
            String sMaxSchools = details[5].Trim();
            String sMaxEmployees = details[6].Trim();
            String sExecutiveModule = details[7].Trim();
            String sEducationModule = details[8].Trim();
            String sAbsenceModule = details[9].Trim();
            String sHistoryModule = details[10].Trim();
            String sCostingModule = details[11].Trim();
            String sP11dModule = details[12].Trim();
            String sPersonalInformationModule = details[13].Trim();
            String sPriceListModule = details[14].Trim();
            String sBureauModule = details[15].Trim();
            String sIASIntegrationModule = details[16].Trim();
            String AModule = details[17].Trim();
            OleDbConnection dbConn = null;
            try {
                if (BRAROZOPayrollBusinessDataProvider.OpenConnection(ref dbConn, ref _config)) {
                    // A FormatException from SQLDate or SQLNumber is caught by the catch below, so
                    // the update is not run.
                    String sDate = SQLDate(sExpiryDate);
                    // ExpiryDate and WarningDate get the same date inside Access # delimiters;
                    // note the column mapping, e.g. participants go to MaxOperators and schools to
                    // MaxAdjustments.
                    String sSql = "UPDATE Licensee SET LicenceCode='" + SQLText(sCode) + "',UserFullName='" + SQLText(sName) + "',MaxOperators=" + SQLNumber(sMaxParticipants) + ",MaxCompanies=" + SQLNumber(sMaxCompanies) + ",MaxAdjustments=" + SQLNumber(sMaxSchools) + ",MaxEmployees=" + SQLNumber(sMaxEmployees) + ",ExecutiveModule=" + SQLBool(sExecutiveModule) + ",EducationModule=" + SQLBool(sEducationModule) + ",AbsenceModule=" + SQLBool(sAbsenceModule) + ",HistoryModule=" + SQLBool(sHistoryModule) + ",CostingModule=" + SQLBool(sCostingModule) + ",P11dModule=" + SQLBool(sP11dModule) + ",PersModule=" + SQLBool(sPersonalInformationModule) + ",PIModule=" + SQLBool(sPriceListModule) + ",BureauModule=" + SQLBool(sBureauModule) + ",IASIntegrationModule=" + SQLBool(sIASIntegrationModule) + ",AEModule=" + SQLBool(AModule) + ",ExpiryDate=#" + sDate + "#,WarningDate=#" + sDate + "#";
                    Log.LogEvent("Updating E32-sys.mdb, sql= " + sSql);
                    AccessDataProvider.Update(ref dbConn, sSql);
                }
            } catch (Exception) {
            } finally {
                AccessDataProvider.CloseConnection(ref dbConn);
            }
        }

        public override DateTime ExpiryWarningDate() {
            DateTime dt = DateTime.Now;
            // Time of day is dropped, e.g. a call at 14:30 on 15 March gives midnight on 15 May.
            return new DateTime(dt.Year, DateTime.Now.Month, DateTime.Now.Day).AddMonths(2);
        }

        /// <summary>
        /// Only "0" gives FALSE; "1", "Y" or an empty string all give TRUE.
        /// </summary>
        private string SQLBool(string value) {
            if (value.Trim() == "0")
                return "FALSE";
            else
                return "TRUE";
        }

        /// <summary>
        /// Doubling quotes keeps the value inside its quoted literal, e.g. O'Neil becomes O''Neil.
        /// </summary>
        private string SQLText(string value) {
            if (value == null)
                return value;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Parsed and reprinted in invariant culture, e.g. "1e3" becomes "1000"; non-numeric text
        /// throws FormatException.
        /// </summary>
        private string SQLNumber(string value) {
            decimal number = decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rejects characters that could end the # or quote delimiters; otherwise the text is
        /// returned unchanged, not checked as a date.
        /// </summary>
        private string SQLDate(string value) {
            if (value.IndexOf('#') >= 0 || value.IndexOf('\'') >= 0)
                throw new FormatException("Invalid date value");
            return value;
        }

    }
}
