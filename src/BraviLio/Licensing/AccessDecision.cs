/*
 * Declares the value sets for an access level and for the states of a license and a trial.
 */
namespace BraviLio.Licensing
{
    public enum AccessLevel { Licensed, Trial, Locked }

    public enum LicenseState
    {
        Unlicensed,
        Active,
        Expired,
        Revoked,
        WrongMachine,
        Invalid
    }

    public enum TrialState
    {
        None,
        Active,
        Expired,
        WrongMachine,
        Invalid
    }
}
