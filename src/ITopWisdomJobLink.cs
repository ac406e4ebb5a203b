/*
 * Declares a controller link with four status reads and one raw byte write.
 */
using System;

namespace BribeTor;

interface ITopWisdomJobLink
{
    MachineInfoResult ReadMachineInfo();
    StoredJobsResult ReadStoredJobs();
    TravelLimitsResult ReadTravelLimits();
    RunStateResult ReadRunState();
    void Write(ReadOnlySpan<byte> bytes);
}
