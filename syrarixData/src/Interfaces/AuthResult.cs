/*
 * Carries the outcome of a sign-in attempt, built by four factories: success with an optional user
 * name, plain failure, failure that needs a one-time password, and failure blocked by a seat that
 * can be claimed.
 */
namespace syrarix.Data.Interfaces;

public class AuthResult
{
    public bool Success { get; set; }
    public bool RequiresOtp { get; set; }
    public string ErrorMessage { get; set; }
    public string UserName { get; set; }
    /// <summary>True when sign-in was blocked by seat enforcement; the caller may offer a claim.</summary>
    public bool SeatClaimAvailable { get; set; }

    /// <summary>
    /// ErrorMessage stays null on success, and the flags stay false.
    /// </summary>
    public static AuthResult Ok(string name = null) => new() { Success = true, UserName = name };
    public static AuthResult Fail(string msg) => new() { Success = false, ErrorMessage = msg };
    public static AuthResult OtpNeeded(string msg) => new() { Success = false, RequiresOtp = true, ErrorMessage = msg };
    public static AuthResult SeatBusy(string msg) => new() { Success = false, SeatClaimAvailable = true, ErrorMessage = msg };
}
