/*
 * Capabilities an organization can block; MiroExport shares Miro's value.
 */
namespace syrarix.Data;

public enum OrganizationCapability
{
    Assistant,
    Miro,
    MiroExport = Miro,
}
