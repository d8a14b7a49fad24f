/*
 * Three desktop automation choices; Auto is value 0, so it is the default.
 */
namespace Galnenex.Agent.Core.Interfaces;

public enum DesktopTechnology
{
    Auto,
    Uia3,
    Uia2
}
