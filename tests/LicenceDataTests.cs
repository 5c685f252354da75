/*
 * A product's licence read from, and saved to, its Access data through the Jet stand-in:
 * payemaster's Central.dat (program's folder), E32-sys.mdb (product's folder) for earnie32,
 * payrollbusiness (with bureaupayroll and payrollaccountants) and payrollprofessional; gppayroll
 * and unknown products have none. Licence details that are short of fields or carry a bad date
 * leave the data as it was.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace BRAROZO.Updates.Client.Tests
{
    /// <summary>
    /// Central.dat is created in the shared program folder, so this class is in the same collection
    /// as the other program-folder tests.
    /// </summary>
    [Collection("Program folder")]
    public class LicenceDataTests
    {
        /// <summary>
        /// This is a SQLite copy of the licence table layout. Only LicenceCode, ExpiryDate and
        /// WarningDate are filled or read by these tests.
        /// </summary>
        public const string Licensee =
                    "CREATE TABLE Licensee (LicenceCode TEXT, UserFullName TEXT, MaxOperators INTEGER, MaxCompanies INTEGER," +
                    " MaxAdjustments INTEGER, MaxEmployees INTEGER, ExecutiveModule BOOLEAN, EducationModule BOOLEAN," +
                    " AbsenceModule BOOLEAN, HistoryModule BOOLEAN, CostingModule BOOLEAN, P11dModule BOOLEAN, PersModule BOOLEAN," +
                    " PIModule BOOLEAN, BureauModule BOOLEAN, IASIntegrationModule BOOLEAN, AEModule BOOLEAN," +
                    " ExpiryDate DATETIME, WarningDate DATETIME);";

        /// <summary>
        /// CreateDatabase runs any SQL against the file, and SQLite creates the file when it is
        /// missing. It is also used to run an UPDATE on an existing database.
        /// </summary>
        internal static void CreateDatabase(string file, string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void PayeMasterLicenceIsReadAndSavedInCentralDat()
        {
            string file = Functions.GetCurrentFolder(true) + "Central.dat";
            // The file must not exist beforehand, so the finally block deletes only what this test
            // made.
            Assert.False(File.Exists(file));
            try
            {
                CreateDatabase(file,
                    "CREATE TABLE Products (ProductID INTEGER, ProductDescription TEXT);" +
                    "INSERT INTO Products VALUES (1, 'Other'), (2, 'PAYE-Master');" +
                    "CREATE TABLE LicenceDetails (ProductID INTEGER, ContractNumber TEXT, ExpiryDate DATETIME, CompanyName TEXT," +
                    " AuthorisationCode TEXT, Limit1 TEXT, Limit2 INTEGER, Limit3 INTEGER, KeyCode TEXT);" +
                    "INSERT INTO LicenceDetails (ProductID, ContractNumber, ExpiryDate) VALUES" +
                    " (1, 'OTHER-1', '2040-01-01 00:00:00'), (2, 'PM-12345', '2031-03-31 00:00:00');");
                using (Settings settings = new Settings())
                {
                    UpdateConfig config = settings.Load("productName", "payemaster");
                    Assert.Equal("PM-12345", Functions.ReadSerialNo(ref config));
                    Assert.Equal(new DateTime(2031, 3, 31), Functions.ReadExpiryDate(ref config));

                    // Fields are split on "|": a month/day/year date, then the company, then the
                    // contract number. For example, "04/30/2032" reads as 30 April 2032.
                    Functions.SaveLicenseDetails(ref config, "04/30/2032|Company Ltd|PM-67890|AUTH|12|0|1|KEY");
                    Assert.Equal("PM-67890", Functions.ReadSerialNo(ref config));
                    Assert.Equal(new DateTime(2032, 4, 30), Functions.ReadExpiryDate(ref config));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void Earnie32LicenceIsReadAndSavedInE32Sys()
        {
            using (TempFolder temp = new TempFolder())
            using (Settings settings = new Settings())
            {
                CreateDatabase(temp.Path + "E32-sys.mdb", Licensee +
                    "INSERT INTO Licensee (LicenceCode, ExpiryDate) VALUES ('E32-OLD', '2020-01-01 00:00:00'), ('E32-NEW', '2030-06-30 00:00:00'), ('E32-MID', '2025-01-01 00:00:00');");
                UpdateConfig config = settings.Load("productName", "earnie32", "applicationPath", temp.Path);
                Assert.Equal("E32-NEW", Functions.ReadSerialNo(ref config));
                // For earnie32 the expiry reads as a year from today, not as any row's ExpiryDate.
                Assert.Equal(DateTime.Today.AddYears(1), Functions.ReadExpiryDate(ref config).Date);

                // This detail string has 18 fields, and its company name holds an apostrophe.
                Functions.SaveLicenseDetails(ref config, "06/30/2033|O'Neil Ltd|E32-SAVED|5|2|0|100|1|0|1|0|1|0|1|0|1|0|1");
                Assert.Equal("E32-SAVED", Functions.ReadSerialNo(ref config));
            }
        }

        /// <summary>
        /// The first Licensee row of the database as "code|expiry|warning date".
        /// </summary>
        private static string Licence(string file)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand("SELECT LicenceCode, ExpiryDate, WarningDate FROM Licensee", connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Read is not checked: every database read here holds exactly one Licensee
                    // row.
                    reader.Read();
                    return reader.GetString(0) + "|" + reader.GetDateTime(1).ToString("yyyy-MM-dd") + "|" + reader.GetDateTime(2).ToString("yyyy-MM-dd");
                }
            }
        }

        /// <summary>
        /// A single licence whose warning date is a month before its expiry, so any change by a
        /// save is visible.
        /// </summary>
        private const string OneLicence = "INSERT INTO Licensee (LicenceCode, ExpiryDate, WarningDate) VALUES ('PB-1', '2029-12-31 00:00:00', '2029-11-30 00:00:00');";
        /// <summary>
        /// There are 18 fields: date, name, code, four limits and eleven module flags.
        /// </summary>
        private const string Details = "06/30/2033|Name Ltd|PB-2|5|2|0|100|1|0|1|0|1|0|1|0|1|0|1";

        [Fact]
        public void PayrollBusinessLicenceIsReadAndSavedWithAWarningDateAMonthAhead()
        {
            using (TempFolder temp = new TempFolder())
            using (Settings settings = new Settings())
            {
                CreateDatabase(temp.Path + "E32-sys.mdb", Licensee + OneLicence);
                UpdateConfig config = settings.Load("productName", "payrollbusiness", "applicationPath", temp.Path);
                Assert.Equal("PB-1", Functions.ReadSerialNo(ref config));
                Assert.Equal(new DateTime(2029, 12, 31), Functions.ReadExpiryDate(ref config));
                foreach (string sharing in new[] { "bureaupayroll", "payrollaccountants" })
                {
                    // The two products load without an applicationPath of their own and still read
                    // payrollbusiness's expiry.
                    UpdateConfig shared = settings.Load("productName", sharing);
                    Assert.Equal(new DateTime(2029, 12, 31), Functions.ReadExpiryDate(ref shared));
                }

                Functions.SaveLicenseDetails(ref config, Details);
                // Saving sets the warning date a month before the new expiry: 30 June 2033 gives
                // 30 May 2033.
                Assert.Equal("PB-2|2033-06-30|2033-05-30", Licence(temp.Path + "E32-sys.mdb"));

                // the same expiry again keeps the warning date the product may have moved
                CreateDatabase(temp.Path + "E32-sys.mdb", "UPDATE Licensee SET WarningDate = '2033-06-01 00:00:00';");
                Functions.SaveLicenseDetails(ref config, Details.Replace("PB-2", "PB-3"));
                // The code changes to PB-3 but the warning date stays 1 June, because the expiry
                // did not change.
                Assert.Equal("PB-3|2033-06-30|2033-06-01", Licence(temp.Path + "E32-sys.mdb"));
            }
        }

        [Fact]
        public void PayrollProfessionalLicenceIsSavedWithItsExpiryAsWarningDate()
        {
            using (TempFolder temp = new TempFolder())
            using (Settings settings = new Settings())
            {
                CreateDatabase(temp.Path + "E32-sys.mdb", Licensee + OneLicence);
                UpdateConfig config = settings.Load("productName", "payrollprofessional", "applicationPath", temp.Path);
                Assert.Equal("PB-1", Functions.ReadSerialNo(ref config));
                // payrollprofessional reads the code from the database, but its expiry reads as a
                // year from today.
                Assert.Equal(DateTime.Today.AddYears(1), Functions.ReadExpiryDate(ref config).Date);

                Functions.SaveLicenseDetails(ref config, Details);
                // For this product the warning date saved is the expiry itself, 2033-06-30.
                Assert.Equal("PB-2|2033-06-30|2033-06-30", Licence(temp.Path + "E32-sys.mdb"));
            }
        }

        [Theory]
        [InlineData("earnie32")]
        [InlineData("payrollbusiness")]
        [InlineData("payrollprofessional")]
        public void LicenceDetailsShortOfFieldsOrWithABadDateLeaveTheDataUnchanged(string product)
        {
            using (TempFolder temp = new TempFolder())
            using (Settings settings = new Settings())
            {
                CreateDatabase(temp.Path + "E32-sys.mdb", Licensee + OneLicence);
                UpdateConfig config = settings.Load("productName", product, "applicationPath", temp.Path);

                // This string has 17 fields, one short of the 18 needed. The next call has all 18
                // fields but a date that cannot be parsed.
                Functions.SaveLicenseDetails(ref config, "06/30/2033|Name Ltd|PB-2|5|2|0|100|1|0|1|0|1|0|1|0|1|0");
                Functions.SaveLicenseDetails(ref config, Details.Replace("06/30/2033", "30th of Juny"));
                // The row still holds PB-1 with its original dates, so neither save wrote
                // anything.
                Assert.Equal("PB-1|2029-12-31|2029-11-30", Licence(temp.Path + "E32-sys.mdb"));
            }
        }

        [Theory]
        [InlineData("gppayroll")]
        [InlineData("otherpayroll")]
        public void ProductsWithoutLicenceDataReadNoSerialNumberAndAnExpiredLicence(string product)
        {
            using (TempFolder temp = new TempFolder())
            using (Settings settings = new Settings())
            {
                CreateDatabase(temp.Path + "E32-sys.mdb", Licensee + OneLicence);
                UpdateConfig config = settings.Load("productName", product, "applicationPath", temp.Path);
                // These products have no licence data, so the serial number is empty and the
                // expiry reads as yesterday, which LicenceExpired treats as expired.
                Assert.Equal("", Functions.ReadSerialNo(ref config));
                Assert.Equal(DateTime.Today.AddDays(-1), Functions.ReadExpiryDate(ref config).Date);

                Functions.SaveLicenseDetails(ref config, Details);
                // Saving for these products leaves the E32-sys.mdb in the folder as it was.
                Assert.Equal("PB-1|2029-12-31|2029-11-30", Licence(temp.Path + "E32-sys.mdb"));
            }
        }
    }
}
