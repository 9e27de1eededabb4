/*
 * Two connection modes; SCRAM is first, so it is the zero default.
 */
namespace MelvaRex.Enums;

public enum ConnectionType
{
    SCRAM,
    X509
}
