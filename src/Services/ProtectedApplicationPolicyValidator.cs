/*
 * Checks a collection of protected application records and normalizes them in place, or rejects
 * the whole collection with an InvalidDataException whose message starts with the caller's
 * context. One pass stops at the first bad record: null, an empty or repeated Id, a bad name, an
 * undefined policy, a schedule that fails IsRepresentableSchedule, a bad executable identity, or a
 * bad or repeated path. A record that passes gets a trimmed Name and a normalized Path. Records
 * handled before a failure keep those changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FreeAppLock.App.Models;

namespace FreeAppLock.App.Services;

public static class ProtectedApplicationPolicyValidator
{
    public const int MaximumApplications = 500;

    public static void ValidateCollection(IEnumerable<ProtectedApplication> applications, bool requireExistingTargets, string context)
    {
        // The sequence is materialized once, so the size limit is enforced before any record is
        // examined or changed.
        var values = applications.ToArray();
        if (values.Length > MaximumApplications) throw new InvalidDataException(context + " exceeds the supported 500-application limit.");
        // Names and paths compare case-insensitively, so "Notepad" and "notepad" count as
        // duplicates.
        var ids = new HashSet<Guid>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var application in values)
        {
            if (application is null) throw new InvalidDataException(context + " contains a null application record.");
            if (application.Id == Guid.Empty || !ids.Add(application.Id)) throw new InvalidDataException(context + " contains an empty or duplicate application identifier.");
            // The length limit applies to the untrimmed name, but uniqueness uses the trimmed one,
            // so " App" and "App" collide.
            if (string.IsNullOrWhiteSpace(application.Name) || application.Name.Length > 256 || !names.Add(application.Name.Trim())) throw new InvalidDataException(context + " contains an empty, overlong, or duplicate application name.");
            if (!Enum.IsDefined(application.Policy)) throw new InvalidDataException(context + " contains an unsupported launch policy.");
            if (!IsRepresentableSchedule(application.ScheduleEnabled, application.ScheduleStartMinutes, application.ScheduleEndMinutes, application.ScheduleDaysMask)) throw new InvalidDataException(context + " contains an invalid weekly schedule.");
            // The identity needs a positive length and exactly 64 hex characters, in either case.
            if (application.FileLength <= 0 || string.IsNullOrWhiteSpace(application.Sha256) || application.Sha256.Length != 64 || !application.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException(context + " contains an invalid executable identity.");
            string normalized;
            if (requireExistingTargets)
            {
                // When targets must exist, PathSafety both accepts the path and supplies its
                // normalized form.
                if (!PathSafety.TryNormalizeTarget(application.Path, out normalized!, out _)) throw new InvalidDataException(context + " contains an unsafe or missing target.");
            }
            else
            {
                // Otherwise only an absolute path is required. GetFullPath then collapses
                // segments, so C:\Apps\..\Tools\a.exe becomes C:\Tools\a.exe before the duplicate
                // check.
                if (string.IsNullOrWhiteSpace(application.Path) || !Path.IsPathFullyQualified(application.Path)) throw new InvalidDataException(context + " contains an invalid target path.");
                normalized = Path.GetFullPath(application.Path);
            }
            if (!paths.Add(normalized)) throw new InvalidDataException(context + " contains duplicate target paths.");
            // Write-back happens only after every check for this record has passed.
            application.Name = application.Name.Trim(); application.Path = normalized;
        }
    }

    public static bool IsRepresentableSchedule(bool enabled, int startMinutes, int endMinutes, int daysMask)
    {
        // Start must be 0–1439 and end 0–1440, so 1440 can only be an end. The mask is limited to
        // seven bits (0–127).
        if (startMinutes is < 0 or >= 1440 || endMinutes is < 0 or > 1440 || daysMask is < 0 or > 127) return false;
        // A disabled schedule only needs in-range values. An enabled one needs at least one mask
        // bit and unequal times, so 540 to 540 is rejected. A start later than its end is not
        // rejected.
        return !enabled || (daysMask != 0 && startMinutes != endMinutes);
    }
}
