/*
 * Enumerates two installation modes: GameDirectory as 0 and SeparateProfile as 1.
 */
namespace WeldeLor;

internal enum ModInstallationMode
{
    GameDirectory = 0,
    SeparateProfile = 1
}
