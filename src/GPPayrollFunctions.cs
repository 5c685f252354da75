/*
 * Licence data of the gppayroll product. It keeps no licence data of its own for the updater to
 * read or write, so every answer (serial number, expiry date, warning date) comes from the
 * ApplicationFunctions base class.
 */
namespace BRAROZO.Updates.Client
{
    public class GPPayrollFunctions : ApplicationFunctions
    {
        public GPPayrollFunctions(ref UpdateConfig config)
            : base(ref config)
        {
        }
    }
}
