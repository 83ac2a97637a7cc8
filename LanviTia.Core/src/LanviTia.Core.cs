/*
 * Defines immutable types for a service client: an exception that carries an error code and an
 * optional HTTP status, plus account, session and node values whose properties are set once by
 * their constructors. A session holds its account. Each value type overrides ToString to return a
 * fixed label, so string interpolation or logging of these objects shows no IDs, emails, tokens or
 * keys.
 */
using System;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviTia.Core;

public sealed class ServiceException : Exception {
  /// <summary>
  /// The code also becomes the exception message, so Message equals Code; HttpStatus stays null
  /// unless the caller passes it.
  /// </summary>
  public ServiceException(string code, int? httpStatus = null) : base(code) {
    Code = code; HttpStatus = httpStatus;
  }
  public string Code { get; }
  public int? HttpStatus { get; }
}

public sealed class ServiceAccount {
  public ServiceAccount(string id, string email, bool admin, string status, int deviceLimit, DateTimeOffset? expiresAt) {
    Id=id; Email=email; Admin=admin; Status=status; DeviceLimit=deviceLimit; ExpiresAt=expiresAt;
  }
  public string Id { get; } public string Email { get; } public bool Admin { get; }
  public string Status { get; } public int DeviceLimit { get; } public DateTimeOffset? ExpiresAt { get; }
  public override string ToString() => "ServiceAccount([redacted])";
}

public sealed class ServiceSession {
  public ServiceSession(string token, DateTimeOffset expiresAt, ServiceAccount account) {
    Token=token; ExpiresAt=expiresAt; Account=account;
  }
  public string Token { get; } public DateTimeOffset ExpiresAt { get; } public ServiceAccount Account { get; }
  /// <summary>
  /// The constant text keeps both the token and the nested account out of any printed output.
  /// </summary>
  public override string ToString() => "ServiceSession([redacted])";
}

public sealed class ServiceNode {
  public ServiceNode(string id, string country, string name, string? endpoint, string serverPublicKey, string status, long revision, bool available, DateTimeOffset? lastAckAt) {
    Id=id; Country=country; Name=name; Endpoint=endpoint; ServerPublicKey=serverPublicKey; Status=status; Revision=revision; Available=available; LastAckAt=lastAckAt;
  }
  public string Id { get; } public string Country { get; } public string Name { get; } public string? Endpoint { get; }
  public string ServerPublicKey { get; } public string Status { get; } public long Revision { get; } public bool Available { get; } public DateTimeOffset? LastAckAt { get; }
  /// <summary>
  /// Endpoint and LastAckAt may be null, so callers must check them before use.
  /// </summary>
  public override string ToString() => "ServiceNode([redacted])";
}
