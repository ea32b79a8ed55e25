/*
 * Three-state availability; Unknown comes first, so it is the default value.
 */
namespace Eltador.Integration.Utils;

public enum AvailabilityStatus
{
    Unknown,
    Offline,
    Online
}
