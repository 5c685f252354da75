/*
 * Picks the product-specific licensing helper for an update configuration and supplies the
 * fallback behaviour used when no product matches. GetApplicationFunctions switches on the
 * configured product name and returns a subclass typed as ApplicationFunctions, so callers read
 * and save serial numbers and licence expiry through the virtual methods without knowing the
 * product.
 */
namespace BRAROZO.Updates.Client
{
    public static class ApplicationFunctionManager
    {
        public static ApplicationFunctions GetApplicationFunctions(ref UpdateConfig config)
        {
            // Matching is exact and case-sensitive, so "GPPayroll" falls to the default; three
            // names share BRAROZOPayrollBusinessFunctions.
            switch (config.ProductName)
            {
                case "gppayroll":
                    {
                        return new GPPayrollFunctions(ref config);
                    }
                case "payemaster":
                    {
                        return new PAYEMasterFunctions(ref config);
                    }
                case "earnie32":
                    {
                        return new Earnie32Functions(ref config);
                    }
                case "payrollbusiness":
                    {
                        return new BRAROZOPayrollBusinessFunctions(ref config);
                    }
                case "payrollprofessional":
                    {
                        return new BRAROZOPayrollProfessionalFunctions(ref config);
                    }
                case "bureaupayroll":
                    {
                        return new BRAROZOPayrollBusinessFunctions(ref config);
                    }
                case "payrollaccountants":
                    {
                        return new BRAROZOPayrollBusinessFunctions(ref config);
                    }
                default:
                    {
                        // The base class gives an empty serial number and an expiry date already
                        // past.
                        return new ApplicationFunctions(ref config);
                    }
            }
        }
    }

    public class ApplicationFunctions
    {
        public ApplicationFunctions(ref UpdateConfig config)
        {
        }

        #region Serial No methods

        /// <summary>
        /// An empty string means no serial number is known.
        /// </summary>
        public virtual string ReadSerialNo()
        {
            return "";
        }

        public virtual void SaveSerialNo(string serialNo)
        {
        }
        #endregion Serial No methods

        #region Expiry Date methods

        /// <summary>
        /// A moment exactly one day before now, so this default expiry is always in the past.
        /// </summary>
        public virtual System.DateTime ReadExpiryDate()
        {
            return System.DateTime.Now.AddDays(-1);
        }

        public virtual void SaveLicenseDetails(string licenseDetails)
        {
        }

        /// <summary>
        /// Today's date at midnight moved two months ahead; for example 31 December gives 28 or 29
        /// February, because AddMonths clamps to the last day of the month.
        /// </summary>
        public virtual System.DateTime ExpiryWarningDate()
        {
            System.DateTime date = System.DateTime.Now;
            return new System.DateTime(date.Year, System.DateTime.Now.Month, System.DateTime.Now.Day).AddMonths(2);
        }

        #endregion Expiry Date methods
    }
}
