/*
 * Decides whether the add-in may be used by trying an installed license first, then a trial, then
 * falling back to a locked state. An active signed license counts as Licensed only while its
 * latest trusted time, the issue date or a newer check-in, lies within 72 hours of utcNow.
 * Otherwise it locks. When the license is not active, an active trial wins. Failing that, the
 * locked message comes from the license state first and then from the trial state.
 */
using System;

namespace BraviLio.Licensing
{
    /// <summary>
    /// Outcome handed to callers: Unlocked is true for both Trial and Licensed, and TrialDaysLeft
    /// is only filled on the trial path.
    /// </summary>
    public sealed class AccessResult
    {
        public AccessLevel Level;
        public string Message;
        public int TrialDaysLeft;
        public bool Unlocked { get { return Level != AccessLevel.Locked; } }
    }

    public static class AccessManager
    {
        // How long a license stays trusted without contacting the backend.
        private const double OfflineGraceHours = 72.0;

        public static AccessResult Evaluate(DateTime utcNow)
        {
            LicenseResult lic = LicenseManager.EvaluateInstalled(utcNow);
            if (lic.State == LicenseState.Active)
            {
                // The grace clock starts at the issue date and moves forward to a newer check-in.
                // Example: check-in at hour 100 and utcNow at hour 150 gives 50 hours, so
                // Licensed; utcNow at hour 180 gives 80 hours, so Locked.
                DateTime basis = lic.Info != null ? lic.Info.Issued : DateTime.MinValue;
                var checkin = LicenseManager.LastCheckinUtc();
                if (checkin.HasValue && checkin.Value > basis)
                    basis = checkin.Value;

                // basis stays MinValue only when there is neither an issue date nor a check-in,
                // and then the grace check is skipped.
                if (basis != DateTime.MinValue && (utcNow - basis).TotalHours > OfflineGraceHours)
                    return new AccessResult { Level = AccessLevel.Locked,
                        Message = "BelreTro hasn't verified your subscription in over 72 hours. " +
                                  "Connect to the internet and reopen Excel, or open the Control Panel." };
                return new AccessResult { Level = AccessLevel.Licensed, Message = lic.Message };
            }

            TrialResult trial = TrialManager.Evaluate(utcNow);
            if (trial.State == TrialState.Active)
                return new AccessResult { Level = AccessLevel.Trial, Message = trial.Message, TrialDaysLeft = trial.DaysLeft };

            string why;
            // Expired and Revoked report their own reason even when the trial has also ended;
            // other license states fall through to the trial-based message.
            switch (lic.State)
            {
                case LicenseState.Expired: why = "License expired — please renew."; break;
                case LicenseState.Revoked: why = "License revoked."; break;
                default:
                    why = trial.State == TrialState.Expired
                        ? "Free trial ended — buy a license to continue."
                        : "Start your free 15-day trial, or enter a license key.";
                    break;
            }
            return new AccessResult { Level = AccessLevel.Locked, Message = why };
        }
    }
}
