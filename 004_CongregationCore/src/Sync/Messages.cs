/*
 * Presence records: one holds a device's raw payload bytes with a last-seen time, the other a
 * person's name, page and editing flag.
 */
using System.IO.Compression;

namespace Congregation.Core.Sync;

public sealed record PresenceWireEntry(Guid DeviceId, byte[] Payload, long LastSeenUnixMs);

public sealed record PresentPerson(Guid DeviceId, string Name, string Page, bool Editing,
                                   long LastSeenUnixMs);
