/*
 * Names four startup origins: run entries and startup folders, each either per user or
 * machine-wide.
 */
namespace Optimizador.Core.Models;

public enum StartupSource
{
    UserRun,
    MachineRun,
    UserStartupFolder,
    MachineStartupFolder
}
