/*
 * Looks up the updates offered for one unit, given the installed version of each part number.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Networking.Omt.Dto.SoftwareUpdateService;

namespace Networking.Omt;

public interface ISoftwareUpdateService
{
    Task<IReadOnlyList<SoftwareUpdate>> GetSoftwareUpdatesAsync(uint unitId, IReadOnlyDictionary<string, Version> installedVersions);
}
