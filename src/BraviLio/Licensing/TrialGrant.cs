/*
 * Holds the decoded fields of a signed trial grant and the outcome of checking it on this machine:
 * TrialVerifier fills TrialGrant, and TrialManager.Evaluate builds TrialResult.
 */
using System;

namespace BraviLio.Licensing
{
    /// <summary>
    /// NumProof — Free Trial model.
    ///
    /// A free trial is NOT a licence. It is a separate ECDSA P-256-signed grant,
    /// verified with its OWN baked-in public key, stored in its own file.
    /// </summary>
    public sealed class TrialGrant
    {
        /// <summary>
        /// Carried verbatim as the first field of the signed payload.
        /// </summary>
        public string GrantId;
        /// <summary>Machine fingerprint this grant is bound to (hex string).</summary>
        public string FpHash;
        /// <summary>
        /// Only the date part is signed; TrialVerifier parses it as UTC midnight.
        /// </summary>
        public DateTime Issued;
        /// <summary>
        /// Evaluate compares only the date part, so the trial stays active through this whole day.
        /// </summary>
        public DateTime Expiry;
    }

    public sealed class TrialResult
    {
        public TrialState  State;
        public TrialGrant  Grant;
        /// <summary>Whole days left on the trial. Only meaningful when IsActive.</summary>
        public int         DaysLeft;
        public string      Message;
        public bool IsActive { get { return State == TrialState.Active; } }
    }
}
