using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;

namespace LanviTia.Core;

/// <summary>
/// Machine-bindable V-LOOK credential bundle.
/// </summary>
public sealed record VLookBinding(
    string? State,
    string? Username,
    string? Generation,
    string? Code,
    DateTimeOffset? ExpiresAt,
    bool? Eligible)
{
    /// <summary>
    /// The fixed text keeps Username, Code and the other binding values out of logs and string
    /// interpolation. The default record ToString would print them all.
    /// </summary>
    public override string ToString() => "VLookBinding([redacted])";
}

/// <summary>
/// Ownership slot returned by GET /service/devices.
/// </summary>
public sealed record ServiceDeviceSlot(
    bool Used,
    string? DeviceId,
    string? PublicKey);

/// <summary>
/// Complete ownership posture returned by GET /service/devices.
/// </summary>
public sealed record ServiceDevices(
    long Revision,
    int Status,
    int DeviceLimit,
    DateTimeOffset? ExpiresAt,
    IReadOnlyList<ServiceDeviceSlot> Slots,
    DateTimeOffset? NextReplacementAt,
    DateTimeOffset? LastMutationAt);

/// <summary>
/// Receipt returned by POST or DELETE /service/devices/{deviceId}.
/// </summary>
public sealed record ServiceDeviceReceipt(long Revision, string DeviceId);

/// <summary>
/// Active connection profile of a device.
/// </summary>
public sealed record ServiceConnectionProfile(
    string Protocol,
    string Endpoint,
    string ServerPublicKey,
    string DevicePublicKey,
    string Address,
    IReadOnlyList<string> Dns,
    IReadOnlyList<string> AllowedIps,
    string Ipv6,
    int Mtu,
    string HeaderProtectionKey,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Replaces the record's default ToString, which would list every property, so the keys,
    /// endpoint and address never reach logs or interpolated strings. Equality, with-copies and
    /// deconstruction still expose all values.
    /// </summary>
    public override string ToString() => "ServiceConnectionProfile([redacted])";
}
