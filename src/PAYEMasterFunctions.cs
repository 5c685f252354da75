/*
 * Reads and writes the licence record of the product described as PAYE-Master over an OleDb
 * connection that PAYEMasterDataProvider opens, using AccessDataProvider for single-value queries
 * and closing. Each database method opens the connection, works on the LicenceDetails row tied to
 * that Products row, and closes it in a finally block. Exceptions inside the try are swallowed, so
 * callers see an empty serial, a past expiry or an unsaved change instead of an error. The warning
 * date and the Limit1 encoding need no database.
 */
using System;
using System.Data.OleDb;

using BRAROZO.Updates.Client;

namespace BRAROZO.Updates.Client
{
    public class PAYEMasterFunctions : ApplicationFunctions
    {
        public PAYEMasterFunctions(ref UpdateConfig config)
            : base(ref config)
        {
        }

        /// <summary>
        /// Returns an empty string when the connection cannot be opened or the query fails.
        /// </summary>
        public override string ReadSerialNo()
        {
            string serialNo = "";

            OleDbConnection pConnection = null;
            try
            {
                if (PAYEMasterDataProvider.OpenConnection(ref pConnection))
                {
                    string sqlStr =
                        "SELECT " +
                        "   LicenceDetails.ContractNumber " +
                        "FROM " +
                        "   Products " +
                        "INNER JOIN " +
                        "   LicenceDetails " +
                        "ON " +
                        "   Products.ProductID = LicenceDetails.ProductID " +
                        "WHERE " +
                        "   (Products.ProductDescription = 'PAYE-Master')";

                    serialNo = AccessDataProvider.SelectString(ref pConnection, sqlStr);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                AccessDataProvider.CloseConnection(ref pConnection);
            }

            return serialNo;
        }

        public override void SaveSerialNo(string serialNo)
        {
            OleDbConnection pConnection = null;
            try
            {
                if (PAYEMasterDataProvider.OpenConnection(ref pConnection))
                {
                    // The product ID is looked up first and inlined as a number; the contract
                    // number goes through the ? placeholder.
                    int productID = AccessDataProvider.SelectInteger(ref pConnection, "SELECT ProductID FROM Products WHERE ProductDescription = 'PAYE-Master'");

                    string sqlStr;
                    sqlStr = "UPDATE LicenceDetails SET ContractNumber=? WHERE (ProductID=" + productID.ToString("0") + ")";
                    using (OleDbCommand command = new OleDbCommand(sqlStr, pConnection))
                    {
                        // OleDb binds placeholders by position, not by parameter name.
                        command.Parameters.AddWithValue("@ContractNumber", serialNo);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                AccessDataProvider.CloseConnection(ref pConnection);
            }
        }

        public override DateTime ReadExpiryDate()
        {
            // Defaults to this time yesterday, so a failed open or query yields a date already
            // past.
            DateTime expiry = DateTime.Now.AddDays(-1);

            OleDbConnection pConnection = null;
            string sqlStr;
            try
            {
                if (PAYEMasterDataProvider.OpenConnection(ref pConnection))
                {
                    sqlStr =
                       "SELECT " +
                       "   LicenceDetails.ExpiryDate " +
                       "FROM " +
                       "   Products " +
                       "INNER JOIN " +
                       "   LicenceDetails " +
                       "ON " +
                       "   Products.ProductID = LicenceDetails.ProductID " +
                       "WHERE " +
                       "   (Products.ProductDescription = 'PAYE-Master')";
                    // If the query returns DBNull, Convert.ToDateTime throws and the default
                    // stays.
                    expiry = Convert.ToDateTime(AccessDataProvider.SelectObject(ref pConnection, sqlStr));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                AccessDataProvider.CloseConnection(ref pConnection);
            }

            return expiry;
        }

        /// <summary>
        /// Expects a pipe-separated string with at least eight fields, in the order expiry date,
        /// company name, contract number, authorisation code, three limits and key code, each
        /// trimmed. The split runs before the try, so fewer than eight fields throws
        /// IndexOutOfRangeException to the caller.
        /// </summary>
        public override void SaveLicenseDetails(string licenseDetails)
        {
            string[] licenseDetailsArray = licenseDetails.Split('|');
            string expiryDate = licenseDetailsArray[0].Trim();
            string companyName = licenseDetailsArray[1].Trim();
            string contractNumber = licenseDetailsArray[2].Trim();
            string authorisationCode = licenseDetailsArray[3].Trim();

            string limit1 = licenseDetailsArray[4].Trim();
            string limit2 = licenseDetailsArray[5].Trim();
            string limit3 = licenseDetailsArray[6].Trim();
            string keyCode = licenseDetailsArray[7].Trim();	// Key Code

            OleDbConnection pConnection = null;

            try
            {
                if (PAYEMasterDataProvider.OpenConnection(ref pConnection))
                {
                    int productID = AccessDataProvider.SelectInteger(ref pConnection, "SELECT ProductID FROM Products WHERE ProductDescription = 'PAYE-Master'");

                    string sqlStr;
                    // The expiry date is inlined between # delimiters, Access's date literal form,
                    // with any # stripped from the text. Limit1 stores its EncryptCompanyNo
                    // digits, and Limit2 and Limit3 become 0 when the field is exactly 0 and 1
                    // otherwise.
                    sqlStr =
                        "UPDATE LicenceDetails " +
                        "SET ExpiryDate=#" + expiryDate.Replace("#", "") +
                        "#,CompanyName=?" +
                        ",AuthorisationCode=?" +
                        ",ContractNumber=?" +
                        ",Limit1=" + EncryptCompanyNo(limit1) +
                        ",Limit2=" + (limit2 == "0" ? "0" : "1") +
                        ",Limit3=" + (limit3 == "0" ? "0" : "1");

                    // An empty key code leaves the stored KeyCode unchanged.
                    if (!string.IsNullOrEmpty(keyCode))
                    {
                        sqlStr += ", KeyCode=?";
                    }

                    sqlStr += " WHERE (ProductID=" + productID.ToString("0") + ")";

                    Log.LogEvent("Updating Central.dat, sql= " + sqlStr);
                    using (OleDbCommand command = new OleDbCommand(sqlStr, pConnection))
                    {
                        // These must follow the order of the ? marks: company, authorisation,
                        // contract, then key code.
                        command.Parameters.AddWithValue("@CompanyName", companyName);
                        command.Parameters.AddWithValue("@AuthorisationCode", authorisationCode);
                        command.Parameters.AddWithValue("@ContractNumber", contractNumber);
                        if (!string.IsNullOrEmpty(keyCode))
                        {
                            command.Parameters.AddWithValue("@KeyCode", keyCode);
                        }
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                AccessDataProvider.CloseConnection(ref pConnection);
            }
        }

        /// <summary>
        /// Takes today's date without the time and moves it two months ahead. AddMonths clamps the
        /// day, so day 31 landing in a 30-day month becomes day 30.
        /// </summary>
        public override DateTime ExpiryWarningDate()
        {
            // Check 2 months in advance of month
            DateTime now = DateTime.Now;

            DateTime thisMonth = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day);
            return thisMonth.AddMonths(2);
        }

        /// <summary>
        /// Replaces each character with its character code plus 16, written in decimal and
        /// concatenated, so 12 becomes 6566 from 49+16 and 50+16. Empty input gives an empty
        /// string.
        /// </summary>
        private string EncryptCompanyNo(string companyNo)
        {
            string encyptedNo = "";

            if (0 < companyNo.Length)
            {
                for (int loop = 1; loop <= companyNo.Length; loop++)
                {
                    encyptedNo = encyptedNo.Trim() + ((int)Microsoft.VisualBasic.Strings.Asc(Microsoft.VisualBasic.Strings.Mid(companyNo, loop, 1)) + 16).ToString().Trim();
                }
            }

            Log.LogEvent("Excrypted Company Count, " + companyNo + " to " + encyptedNo);

            return encyptedNo.Trim();
        }
    }
}
