using System;
using System.Threading.Tasks;

namespace syrarix.Data.Interfaces;

/// <summary>
/// Represents a service for authenticating users and handling EULA consent.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Gets a binding that indicates whether the user is currently logged in.
    /// </summary>
    BooleanBinding IsLoggedIn { get; }

    /// <summary>
    /// Gets a binding that indicates whether the user's license is invalid.
    /// </summary>
    BooleanBinding IsLicenseInvalid { get; }

    /// <summary>
    /// Gets a binding that indicates whether the license check is pending.
    /// </summary>
    BooleanBinding IsLicenseCheckPending { get; }

    /// <summary>
    /// Gets a binding that indicates whether the EULA has been accepted.
    /// </summary>
    BooleanBinding HasAcceptedEula { get; }

    /// <summary>
    /// Gets a binding that indicates whether EULA acceptance is required.
    /// </summary>
    BooleanBinding RequiresEulaAcceptance { get; }

    /// <summary>
    /// Gets the binding holding the user's email address.
    /// </summary>
    StringBinding UserEmail { get; }

    /// <summary>
    /// Gets the binding holding the license type.
    /// </summary>
    StringBinding LicenseType { get; }

    /// <summary>
    /// Gets the binding holding the expiry date of the current license.
    /// </summary>
    StringBinding LicenseValidUntil { get; }

    /// <summary>
    /// Gets the date and time at which the daily limit resets, if known.
    /// </summary>
    DateTime? DailyLimitETADate { get; }

    /// <summary>
    /// Returns true when the user's organization has blocked the given feature.
    /// </summary>
    bool IsFeatureBlockedByOrganization(FeatureName feature);

    /// <summary>
    /// Returns true when the user's organization has blocked the given capability.
    /// </summary>
    bool IsCapabilityBlockedByOrganization(OrganizationCapability capability);

    /// <summary>
    /// Raised when the organization's feature access changes.
    /// </summary>
    event Action OrganizationFeatureAccessChanged;

    /// <summary>
    /// Gets the current seat state.
    /// </summary>
    SeatState Seat { get; }

    /// <summary>
    /// Raised when the seat state changes.
    /// </summary>
    event Action? SeatChanged;

    /// <summary>
    /// Gets the user-facing status of the last seat request.
    /// </summary>
    StringBinding SeatRequestStatus { get; }

    /// <summary>
    /// Gets whether a seat request is active.
    /// </summary>
    BooleanBinding IsSeatRequestActive { get; }

    /// <summary>
    /// Starts a seat request.
    /// </summary>
    Task StartSeatRequestAsync();

    /// <summary>
    /// Cancels an active seat request.
    /// </summary>
    Task CancelSeatRequestAsync();

    /// <summary>
    /// Re-checks the seat state on demand.
    /// </summary>
    Task RecheckSeatAsync();

    /// <summary>
    /// Raised when a seat claim needs the user's confirmation.
    /// </summary>
    event Action<SeatClaimRequest>? SeatClaimRequested;

    /// <summary>
    /// Sends the user's response to a seat claim request.
    /// </summary>
    Task<SeatClaimResult> RespondToSeatClaimAsync(bool approve);

    /// <summary>
    /// Requests the user to be authenticated via email.
    /// </summary>
    /// <param name="email">The email address of the user.</param>
    Task<AuthResult> AuthAsync(string email);

    /// <summary>
    /// Verifies the authentication with a one-time password.
    /// </summary>
    /// <param name="otpPassword">The one-time password.</param>
    Task<AuthResult> AuthWithOTPAsync(string otpPassword);

    /// <summary>
    /// Starts the single sign-on flow.
    /// </summary>
    /// <param name="provider">The identity provider.</param>
    /// <param name="email">The email of the user.</param>
    Task<AuthResult> AuthWithSSOAsync(string provider, string email);

    /// <summary>
    /// Accepts the EULA.
    /// </summary>
    Task<AuthResult> AcceptEulaAsync();

    /// <summary>
    /// Opens the usage analytics dashboard.
    /// </summary>
    Task OpenAnalyticsDashboardAsync();

    /// <summary>
    /// Logs out the current user.
    /// </summary>
    void Logout();
}
