namespace syrarix.License;

/// <summary>
/// Token kind discriminator. Determines the token's producer, lifetime, and the
/// struct the JSON body deserializes into. Each kind also implies a specific
/// signer key (see <see cref="KeyTier"/>).
/// </summary>
internal enum TokenKind
{
    /// <summary>
    /// Each kind implies its own signer key and JSON body type, so adding a member also needs a
    /// matching key tier and deserialization target.
    /// </summary>
    JWT,
    APP,
    CFG,
    EULA,
    TIME,
}
