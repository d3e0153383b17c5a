// Stand-in for Windows Hello (Windows.Security.Credentials.UI), a device that is not here; compiled
// into the net48 build under Mono only. It answers Verified: the person has already pressed
// "Allow once" in the approval dialog.
namespace Windows.Security.Credentials.UI;

public enum UserConsentVerificationResult { Verified, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy, RetriesExhausted, Canceled }

public static class UserConsentVerifierInterop
{
    public static Task<UserConsentVerificationResult> RequestVerificationForWindowAsync(IntPtr appWindow, string message) =>
        Task.FromResult(UserConsentVerificationResult.Verified);
}
