/*
 * Plain data carried between the server commands, the session ends and the windows: the signed-in
 * account and permission sessions, the listed devices, remote monitors, participants and folder
 * listings, and the gate that keeps one connection attempt per target.
 */
using System;
using System.Collections.Generic;

namespace CalveLor
{
    internal sealed class AdminSession
    {
        public AdminSession(string token, string username, string password) { Token = token; Username = username; Password = password; }
        public string Token { get; }
        public string Username { get; }
        public string Password { get; }
        /// <summary>The primary account is the one named "admin"; every other account is independent.</summary>
        public bool IsPrimaryAdmin => string.Equals(Username, "admin", StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class PermissionSession
    {
        public PermissionSession(string token, string actorDeviceId, string role) { Token = token; Role = role; }
        public string Token { get; }
        public string Role { get; }
        /// <summary>Ignores case: one AdminApi path keeps the server's case and the other lowercases it.</summary>
        public bool IsOwner => string.Equals(Role, "owner", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Derives from UnauthorizedAccessException: the login view catches it first and keeps it as one.</summary>
    internal sealed class AccountNotFoundException : UnauthorizedAccessException
    {
        public AccountNotFoundException(string message) : base(message) { }
    }

    internal sealed class ManagedDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string EncryptedAccessKey { get; set; }
        public string AccessKey { get; set; }
        public long LastSeen { get; set; }
        public bool Enabled { get; set; }
        public bool Online { get; set; }
        public bool Hidden { get; set; }
        public string Role { get; set; }
        public bool DirectEnabled { get; set; }
        public bool DirectUsesShared { get; set; }
        public string Version { get; set; }
    }

    /// <summary>One device as the server lists it in JSON; the names follow the server's fields.</summary>
    internal sealed class DeviceDto
    {
        public string id { get; set; }
        public string name { get; set; }
        public string key { get; set; }
        public long last_seen { get; set; }
        public bool enabled { get; set; }
        public bool online { get; set; }
        public bool hidden { get; set; }
        public string role { get; set; }
        public bool direct_enabled { get; set; }
        public bool direct_uses_shared { get; set; }
        public string version { get; set; }
    }

    internal sealed class RecentDirectTarget
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public bool Online { get; set; }
        public bool DirectEnabled { get; set; }
        public string Version { get; set; }
    }

    internal sealed class RemoteMonitor
    {
        public RemoteMonitor(int width, int height, bool primary) { Width = width; Height = height; Primary = primary; }
        public int Width { get; }
        public int Height { get; }
        public bool Primary { get; }
    }

    internal sealed class SessionParticipant
    {
        public SessionParticipant(int order, string name, bool canControl, bool isSelf) { Order = order; Name = name; CanControl = canControl; IsSelf = isSelf; }
        public int Order { get; }
        public string Name { get; }
        public bool CanControl { get; }
        public bool IsSelf { get; }
    }

    /// <summary>A folder listing; Path "::DRIVES" is the drive list, and an empty Error means success.</summary>
    internal sealed class RemoteDirectoryResult
    {
        public string Path { get; set; }
        public string Error { get; set; }
        public List<RemoteFileEntry> Entries { get; } = new List<RemoteFileEntry>();
    }

    internal sealed class RemoteFileEntry
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsDirectory { get; set; }
        /// <summary>Below zero when unknown.</summary>
        public long Size { get; set; }
        /// <summary>UTC ticks; zero or less when unknown.</summary>
        public long ModifiedTicks { get; set; }
    }

    internal enum NameConflict { Fail, KeepBoth, Overwrite, Replace, ReviewNew }

    /// <summary>Allows one connection attempt or window per target id at a time.</summary>
    internal sealed class RemoteTargetConnectionGate
    {
        readonly HashSet<string> _busy = new HashSet<string>(StringComparer.Ordinal);

        public bool TryBegin(string id) { lock (_busy) return _busy.Add(id ?? ""); }
        public bool IsBusy(string id) { lock (_busy) return _busy.Contains(id ?? ""); }
        public void End(string id) { lock (_busy) _busy.Remove(id ?? ""); }
    }
}
